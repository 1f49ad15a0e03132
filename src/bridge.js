// 小壳工作台桥接脚本：注入到每个页面，定义 window.tiny.call(method, ...args) → Promise。
// 请求 {id, method, args} 经 chrome.webview.postMessage 发给壳，壳回 {id, ok, error, result}。
(function () {
  if (window.tiny && window.tiny.__bridge) return; // 防止重复注入
  var wv = window.chrome && window.chrome.webview;
  var seq = 0, pending = {};

  function call(method) {
    var args = Array.prototype.slice.call(arguments, 1);
    if (!wv) return Promise.reject(new Error('不在小壳工作台里运行，桥接不可用'));
    return new Promise(function (resolve, reject) {
      var id = ++seq;
      pending[id] = { resolve: resolve, reject: reject };
      try { wv.postMessage({ id: id, method: method, args: args }); }
      catch (e) { delete pending[id]; reject(e); }
    });
  }

  if (wv) {
    wv.addEventListener('message', function (e) {
      var m = e.data;
      if (typeof m === 'string') { try { m = JSON.parse(m); } catch (_) { return; } }
      if (!m || typeof m !== 'object' || !pending[m.id]) return;
      var p = pending[m.id];
      delete pending[m.id];
      if (m.ok) p.resolve(m.result);
      else p.reject(new Error(m.error || '调用失败'));
    });
  }

  window.tiny = { __bridge: true, available: !!wv, call: call };
})();
