/*
 * Runs one update check for the shell window, either on request or in the background, and uses a
 * shared busy flag so two checks never overlap. It asks UpdateChecker for the newest release
 * across the configured addresses and compares that version with the running one. It then either
 * offers the download page or, when automatic updating is on, downloads a checksum-verified
 * package through UpdateService and offers to restart into it. Manual runs report every outcome by
 * dialog, while background runs report only failures, through a tray balloon.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace TinyShell
{
    internal sealed partial class ShellWindow : Form
    {
        /// <summary>
        /// The manual flag decides whether quiet outcomes get a dialog and whether a progress
        /// window appears; background calls return silently when busy, in dev mode or unconfigured.
        /// </summary>
        private async Task CheckUpdatesAsync(bool manual)
        {
            // The flag is read and set on the UI thread before the first await, so a second call
            // made during a pending download returns here.
            if (_updateBusy)
            {
                if (manual) MessageBox.Show(this, "正在检查或下载更新，请稍候。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_options.Dev)
            {
                if (manual) MessageBox.Show(this, "开发模式已跳过更新检查。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var urls = _config.ResolveUpdateUrls();
            if (urls.Count == 0)
            {
                if (manual) MessageBox.Show(this, "还没有配置更新地址。\n\n在 app.json 里填写 updateUrl，或用 updateUrls 配多个候选地址后再试。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set only after the cheap guards pass; the outer finally clears it on every path,
            // exceptions included.
            _updateBusy = true;
            try
            {
                var check = await UpdateChecker.CheckAsync(urls, Program.VersionText());
                var info = check.Info;
                _lab.RaiseEvent("update", "检查更新", check.SourceUrl ?? "", "本次 " + Program.VersionText() + " / 云端 " + (info?.Version ?? "-"));
                // A null Info and an equal or older version both count as up to date.
                if (info == null || !UpdateChecker.IsNewer(info.Version, Program.VersionText()))
                {
                    Log.Write("update check: latest is " + Program.VersionText() + (check.SourceUrl == null ? "" : " via " + check.SourceUrl));
                    if (manual) MessageBox.Show(this, "当前已是最新版本 v" + Program.VersionText() + "。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Log.Write("update available: " + info.Version + " via " + check.SourceUrl);
                // Two line breaks are added only when notes exist, so empty notes leave the later
                // dialogs unchanged.
                var notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\n" + info.Notes;
                if (!_config.AutoUpdate)
                {
                    var openDownload = MessageBox.Show(this,
                        "发现新版本 v" + info.Version + "（当前 v" + Program.VersionText() + "）。" + notes + "\n\n现在打开下载页吗？",
                        _config.DisplayTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);
                    if (openDownload == DialogResult.Yes) Shell.OpenExternal(info.Url);
                    return;
                }

                // Automatic install needs a checksum; without one the only option is the download
                // page.
                if (string.IsNullOrWhiteSpace(info.Sha256))
                {
                    MessageBox.Show(this, "发现新版本 v" + info.Version + "，但清单没有 sha256 校验值，已停止自动安装。\n\n可以手动打开下载页。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    var openDownload = MessageBox.Show(this, "现在打开下载页吗？", _config.DisplayTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (openDownload == DialogResult.Yes) Shell.OpenExternal(info.Url);
                    return;
                }

                // Write access to the executable's directory is checked before downloading, since
                // the package replaces files there.
                if (!UpdateService.CanWriteExeDir())
                {
                    MessageBox.Show(this, "发现新版本 v" + info.Version + "，但程序目录不可写，无法自动替换。\n\n请把 exe 放到用户目录，或手动下载新版。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    var openDownload = MessageBox.Show(this, "现在打开下载页吗？", _config.DisplayTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (openDownload == DialogResult.Yes) Shell.OpenExternal(info.Url);
                    return;
                }

                UpdateProgressForm progress = null;
                if (manual)
                {
                    progress = new UpdateProgressForm(info.Version);
                    progress.Show(this);
                }

                string zipPath;
                try
                {
                    // The Progress is created on the UI thread so its Report callbacks return
                    // there; with no form the reporter is null.
                    var reporter = progress == null ? null : new Progress<UpdateService.DownloadProgress>(progress.Report);
                    zipPath = await UpdateService.DownloadAsync(info, _dataDir, reporter);
                }
                finally
                {
                    // This inner finally closes the form even when the download throws, before the
                    // outer catch shows its warning.
                    if (progress != null)
                    {
                        progress.Close();
                        progress.Dispose();
                    }
                }

                // In no-restart mode or under a debugger the update is downloaded but never applied.
                if (_options.NoRestart || System.Diagnostics.Debugger.IsAttached)
                {
                    MessageBox.Show(this, "已下载更新 " + Path.GetFileName(zipPath) + "，当前为调试/无重启模式。\n临时EXE：" + zipPath, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var apply = MessageBox.Show(this,
                    "新版本 v" + info.Version + " 已下载并通过 SHA-256 校验。" + notes + "\n\n现在重启并安装吗？当前标签会关闭，网页里未保存的内容请先保存。",
                    "安装更新",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (apply == DialogResult.Yes)
                {
                    // The zip path, the relaunch arguments and the data directory go to
                    // ApplyAndRestart, and _reallyExit is set before Close runs.
                    UpdateService.ApplyAndRestart(zipPath, RelaunchArguments(), _dataDir);
                    // The split partner is kept so RestoreTabsAsync shows it again after the restart.
                    SaveSplitName(true);
                    _reallyExit = true;
                    Close();
                }
                else
                {
                    Log.Write("update downloaded but restart declined: " + zipPath);
                    MessageBox.Show(this, "更新已下载，下次启动时会再次检查。你也可以从托盘菜单手动检查更新。", _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Write("update failed: " + ex);
                // The two known exception types give manual runs the full Message and background
                // runs ShortMessage; any other exception falls back to ex.Message.
                var msg = ex is UpdateChecker.UpdateCheckException checkError
                    ? (manual ? checkError.Message : checkError.ShortMessage)
                    : (ex is UpdateService.UpdateDownloadException downloadError ? (manual ? downloadError.Message : downloadError.ShortMessage) : ex.Message);
                _lab.RaiseEvent("update", "升级失败", "", msg);
                if (manual) MessageBox.Show(this, msg, _config.DisplayTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else _tray?.ShowBalloonTip(2500, _config.DisplayTitle, "更新失败：" + msg, ToolTipIcon.Warning);
            }
            finally
            {
                _updateBusy = false;
            }
        }
    }
}
