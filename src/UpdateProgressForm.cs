/*
 * Shows update-download progress in a fixed dialog. The constructor lays out fixed-position labels
 * and a custom bar, and Report maps each DownloadProgress snapshot onto them. Report may be called
 * from any thread: it marshals itself onto the UI thread and returns early once the form is
 * disposed. The phase string decides which text and bar value appear, and BarPanel paints the fill
 * itself.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TinyShell
{
    internal sealed class UpdateProgressForm : Form
    {
        /// <summary>
        /// Kept for the title, which Report rebuilds on every update.
        /// </summary>
        private readonly string _version;
        private readonly Label _title;
        private readonly Label _detail;
        private readonly Label _percent;
        private readonly Label _size;
        private readonly BarPanel _bar;

        public UpdateProgressForm(string version)
        {
            _version = version;
            Text = "下载更新";
            ClientSize = new Size(420, 154);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(15, 19, 24);
            ForeColor = Color.FromArgb(215, 225, 234);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9.0f);

            _title = new Label
            {
                Text = "正在下载 v" + _version,
                AutoSize = true,
                Location = new Point(20, 18),
                ForeColor = Color.FromArgb(236, 244, 250),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11.0f, System.Drawing.FontStyle.Bold)
            };
            _detail = new Label
            {
                Text = "正在连接下载源",
                AutoEllipsis = true,
                Location = new Point(20, 52),
                Size = new Size(380, 20),
                ForeColor = Color.FromArgb(139, 152, 165)
            };
            _bar = new BarPanel { Location = new Point(20, 86), Size = new Size(380, 10) };
            _percent = new Label
            {
                Text = "0%",
                AutoSize = true,
                Location = new Point(20, 108),
                ForeColor = Color.FromArgb(61, 224, 192),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9.0f, System.Drawing.FontStyle.Bold)
            };
            // Right-aligned in a fixed box so the size text ends at x=400, the same right edge as
            // the bar (20 + 380).
            _size = new Label
            {
                Text = "",
                AutoSize = false,
                TextAlign = ContentAlignment.TopRight,
                Location = new Point(220, 108),
                Size = new Size(180, 20),
                ForeColor = Color.FromArgb(139, 152, 165)
            };
            Controls.AddRange(new Control[] { _title, _detail, _bar, _percent, _size });
        }

        /// <summary>
        /// Turns on the dark title bar only on Windows 10 or later. Any failure calling into
        /// dwmapi is swallowed, so the dialog still opens with the default frame.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Environment.OSVersion.Version.Major < 10) return;
            int dark = 1;
            try { DwmSetWindowAttribute(Handle, ShellWindow.DwmwaUseImmersiveDarkMode, ref dark, sizeof(int)); }
            catch { }
        }

        /// <summary>
        /// Can be called from a worker thread. BeginInvoke queues the same call on the UI thread
        /// and returns without waiting for it to run.
        /// </summary>
        public void Report(UpdateService.DownloadProgress progress)
        {
            // Progress that arrives after the dialog closes is dropped rather than touching
            // disposed controls.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<UpdateService.DownloadProgress>(Report), progress);
                return;
            }

            _title.Text = progress.Phase == "done" ? "v" + _version + " 下载完成" : "正在下载 v" + _version;
            _detail.Text = progress.Message ?? "正在下载";
            // Source numbering is appended only when there is more than one source.
            if (progress.SourceCount > 1)
                _detail.Text += string.Format("（来源 {0}/{1}）", progress.SourceIndex, progress.SourceCount);

            int percent = progress.Percent;
            // A download snapshot with a negative percent falls through to the last branch and
            // shows the connecting state with an empty bar.
            if (percent >= 0 && progress.Phase == "download")
            {
                _bar.Value = percent;
                _percent.Text = percent + "%";
            }
            else if (progress.Phase == "done")
            {
                _bar.Value = 100;
                _percent.Text = "100%";
            }
            else if (progress.Phase == "verifying")
            {
                _bar.Value = 100;
                _percent.Text = "校验中";
            }
            else
            {
                // Any other phase, including source-failed, empties the bar.
                _bar.Value = 0;
                _percent.Text = progress.Phase == "source-failed" ? "重试" : "连接中";
            }

            // Without a total, only the received count is shown.
            _size.Text = progress.Total.HasValue
                ? FormatBytes(progress.Received) + " / " + FormatBytes(progress.Total.Value)
                : FormatBytes(progress.Received);
        }

        /// <summary>
        /// Uses binary units: 2048 bytes gives 2 KB and 5,242,880 gives 5.0 MB. 1,048,575 still
        /// shows 1024 KB, because it is below the MB threshold and 1023.999 rounds up.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024 * 1024) return string.Format("{0:F1} MB", bytes / 1024.0 / 1024.0);
            if (bytes >= 1024) return string.Format("{0:F0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Progress bar painted by hand in the dialog's colours. Double buffering keeps repaints
        /// from flickering while the value changes.
        /// </summary>
        private sealed class BarPanel : Control
        {
            private int _value;
            public BarPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.FromArgb(26, 34, 43);
            }

            public int Value
            {
                get { return _value; }
                set
                {
                    // The value is clamped to 0–100, and repainting is skipped when the clamped
                    // value is unchanged, for example on repeated reports of the same percent.
                    int next = Math.Max(0, Math.Min(100, value));
                    if (next == _value) return;
                    _value = next;
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Color.FromArgb(26, 34, 43));
                if (_value <= 0) return;
                // Fill width is proportional: at 37% on the 380-pixel bar, 140.6 rounds to 141
                // pixels.
                int width = (int)Math.Round(Width * _value / 100.0);
                using (var brush = new SolidBrush(Color.FromArgb(61, 224, 192)))
                    e.Graphics.FillRectangle(brush, 0, 0, width, Height);
            }
        }
    }
}
