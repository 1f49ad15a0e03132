// 页内查找条：壳用 ExecuteScriptAsync 运行本脚本，再运行一次就关闭。脚本的值是状态字符串 opened / closed。
(function () {
  var old = document.getElementById('tinyshell-findbar');
  if (old) { old.remove(); return 'closed'; }
  var bar = document.createElement('div');
  bar.id = 'tinyshell-findbar';
  bar.style.cssText = 'position:fixed;top:10px;right:16px;z-index:2147483647;display:flex;gap:4px;align-items:center;' +
    'padding:6px 8px;background:#14181f;border:1px solid #2a303a;border-radius:8px;box-shadow:0 8px 24px rgba(0,0,0,.45);' +
    'font:13px "Microsoft YaHei UI",sans-serif;color:#e9edf5';
  var input = document.createElement('input');
  input.placeholder = '页内查找';
  input.style.cssText = 'width:180px;padding:4px 6px;background:#0A0C0F;color:#e9edf5;border:1px solid #2f6bff;border-radius:5px;outline:none';
  var info = document.createElement('span');
  info.style.cssText = 'min-width:48px;color:#9aa4b5';
  function button(text, title, fn) {
    var b = document.createElement('button');
    b.textContent = text; b.title = title;
    b.style.cssText = 'padding:2px 8px;background:#1d2330;color:#e9edf5;border:1px solid #2a303a;border-radius:5px;cursor:pointer';
    b.addEventListener('mousedown', function (e) { e.preventDefault(); }); // 不抢走页面里的选中
    b.addEventListener('click', fn);
    return b;
  }
  function go(back) {
    if (!input.value) return;
    var found = window.find(input.value, false, back, true, false, false, false);
    info.textContent = found ? '' : '没有找到';
  }
  function close() { bar.remove(); }
  input.addEventListener('keydown', function (e) {
    if (e.key === 'Enter') { e.preventDefault(); go(e.shiftKey); }
    else if (e.key === 'Escape') close();
  });
  bar.appendChild(input);
  bar.appendChild(info);
  bar.appendChild(button('↑', '上一个', function () { go(true); }));
  bar.appendChild(button('↓', '下一个', function () { go(false); }));
  bar.appendChild(button('×', '关闭', close));
  (document.body || document.documentElement).appendChild(bar);
  input.focus();
  return 'opened';
})();
