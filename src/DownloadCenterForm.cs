/*
 * Shows a live view of downloads that the caller owns: all data and every action come in through
 * the constructor's delegates, and the form only renders them and forwards clicks. A 700 ms timer
 * and the Shown event both call RefreshList. RefreshList pulls a fresh snapshot, rebuilds every
 * row and restores the selection by entry Id. The buttons, double-click and drag all act on the
 * DownloadEntry stored in the selected row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TinyShell
{
    // 下载中心：列出内置浏览器发起的下载。双击打开，把条目拖到资源管理器即可取出文件。
    internal sealed class DownloadCenterForm : Form
    {
        /// <summary>
        /// Called on every refresh; apart from the ListViewItem tags from the last rebuild, the
        /// form keeps no copy of the entries.
        /// </summary>
        private readonly Func<IReadOnlyList<DownloadEntry>> _snapshot;
        private readonly Action<string> _openFile;
        private readonly Action<string> _openFolder;
        private readonly Action<string> _cancel;
        private readonly Action _clear;
        /// <summary>
        /// Read on every refresh for the path label, and used by the open-folder button when no
        /// existing file is selected.
        /// </summary>
        private readonly Func<string> _downloadDir;
        private readonly ListView _list;
        private readonly Label _dirLabel;
        private readonly System.Windows.Forms.Timer _timer;

        public DownloadCenterForm(
            Func<IReadOnlyList<DownloadEntry>> snapshot,
            Func<string> downloadDir,
            Action<string> openFile,
            Action<string> openFolder,
            Action<string> cancel,
            Action clear)
        {
            _snapshot = snapshot;
            _downloadDir = downloadDir;
            _openFile = openFile;
            _openFolder = openFolder;
            _cancel = cancel;
            _clear = clear;

            Text = "下载中心 · 小壳";
            Width = 820;
            Height = 480;
            MinimumSize = new Size(620, 360);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(16, 19, 24);
            ForeColor = Color.FromArgb(222, 230, 236);

            // Five rows: the save path, the column header, the list (which takes all remaining
            // height), the button bar and the hint.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.FromArgb(16, 19, 24) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            Controls.Add(root);

            _dirLabel = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 0), AutoEllipsis = true, ForeColor = Color.FromArgb(138, 151, 160) };
            root.Controls.Add(_dirLabel, 0, 0);

            // The list hides its own header, so this panel draws one instead. Its first three
            // widths match the list's columns so the labels line up, and the last column takes
            // whatever width is left.
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0), Padding = new Padding(6, 0, 0, 0), BackColor = Color.FromArgb(24, 29, 36) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.Controls.Add(HeaderLabel("文件"), 0, 0);
            header.Controls.Add(HeaderLabel("状态"), 1, 0);
            header.Controls.Add(HeaderLabel("大小"), 2, 0);
            header.Controls.Add(HeaderLabel("来源"), 3, 0);
            root.Controls.Add(header, 0, 1);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                HeaderStyle = ColumnHeaderStyle.None,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(20, 24, 30),
                ForeColor = Color.FromArgb(226, 233, 239)
            };
            _list.Columns.Add("文件", 260);
            _list.Columns.Add("状态", 110);
            _list.Columns.Add("大小", 150);
            _list.Columns.Add("来源", 230);
            _list.ItemDrag += (_, e) =>
            {
                // A drag starts only for an entry whose file exists on disk; other rows start
                // nothing. FileDrop takes a string array of paths, here a single one, and Copy
                // makes the drop copy the file rather than move it.
                if ((e.Item as ListViewItem)?.Tag is not DownloadEntry entry || !File.Exists(entry.FilePath)) return;
                var data = new DataObject();
                data.SetData(DataFormats.FileDrop, new[] { entry.FilePath });
                _list.DoDragDrop(data, DragDropEffects.Copy);
            };
            _list.MouseDoubleClick += (_, _) =>
            {
                // Double-click does nothing without a selection, or when the selected file is not
                // on disk.
                if (_list.SelectedItems.Count == 0) return;
                if (_list.SelectedItems[0].Tag is DownloadEntry entry && File.Exists(entry.FilePath)) _openFile(entry.FilePath);
            };
            root.Controls.Add(_list, 0, 2);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 8, 8), FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.FromArgb(16, 19, 24) };
            bar.Controls.Add(MakeButton("打开文件", () => { if (Selected() is { } item && File.Exists(item.FilePath)) _openFile(item.FilePath); }));
            bar.Controls.Add(MakeButton("打开目录", () =>
            {
                var entry = Selected();
                // Falls back to the download directory when nothing is selected or the selected
                // file is missing, so the button always opens some folder.
                var folder = entry != null && File.Exists(entry.FilePath) ? Path.GetDirectoryName(entry.FilePath)! : _downloadDir();
                _openFolder(folder);
            }));
            // Forwarded by Id without checking the file, so this also reaches entries whose file
            // does not exist yet.
            bar.Controls.Add(MakeButton("取消下载", () => { if (Selected() is { } item) _cancel(item.Id); }));
            bar.Controls.Add(MakeButton("清除已完成", _clear));
            root.Controls.Add(bar, 0, 3);

            root.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 12, 8),
                Text = "提示：把条目直接拖到资源管理器，就能把文件拿出来。",
                ForeColor = Color.FromArgb(128, 143, 153)
            }, 0, 4);

            // Polls rather than reacting to download events: every 700 ms the whole list is
            // rebuilt from the snapshot. The timer stops when the form closes.
            _timer = new System.Windows.Forms.Timer { Interval = 700 };
            _timer.Tick += (_, _) => RefreshList();
            _timer.Start();
            // Fills the list at once instead of leaving it empty until the first tick.
            Shown += (_, _) => RefreshList();
            FormClosed += (_, _) => _timer.Stop();
        }

        private static Label HeaderLabel(string text) => new()
        {
            Dock = DockStyle.Fill,
            Text = text,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(150, 164, 174),
            Margin = new Padding(4, 0, 0, 0)
        };

        private Button MakeButton(string text, Action action)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(28, 34, 42),
                ForeColor = Color.FromArgb(226, 233, 239),
                Margin = new Padding(0, 0, 8, 0),
                FlatAppearance = { BorderColor = Color.FromArgb(58, 70, 82) }
            };
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Returns the single selected entry (MultiSelect is off), or null when nothing is selected
        /// or the Tag is not a DownloadEntry.
        /// </summary>
        private DownloadEntry? Selected()
        {
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as DownloadEntry;
        }

        public void RefreshList()
        {
            // Public and also timer-driven, so it returns quietly once the form is disposed
            // instead of touching dead controls.
            if (IsDisposed) return;
            // The Id is captured before Items.Clear drops the selection, then matched against the
            // new entries to reselect the same download. If that entry has vanished, nothing stays
            // selected.
            var selectedId = Selected()?.Id;
            _dirLabel.Text = "保存到：" + _downloadDir();
            var entries = _snapshot();
            // BeginUpdate and EndUpdate hold repainting while all items are rebuilt, so the list
            // does not flicker on every tick. The finally keeps EndUpdate running even if a
            // delegate throws.
            _list.BeginUpdate();
            // The first visible row is kept too, so a scrolled list stays where the user left it.
            var topIndex = _list.TopItem?.Index ?? 0;
            try
            {
                _list.Items.Clear();
                foreach (var entry in entries)
                {
                    var item = new ListViewItem(Path.GetFileName(entry.FilePath));
                    item.SubItems.Add(entry.StateText);
                    item.SubItems.Add(entry.SizeText);
                    // The source column joins the tool name and the URL with a middle dot.
                    item.SubItems.Add(entry.ToolName + " · " + entry.Url);
                    item.Tag = entry;
                    _list.Items.Add(item);
                    if (selectedId != null && entry.Id == selectedId) item.Selected = true;
                }
                if (topIndex > 0 && topIndex < _list.Items.Count) _list.TopItem = _list.Items[topIndex];
            }
            finally
            {
                _list.EndUpdate();
            }
        }
    }
}
