/*
 * Describes one WebView2 download for display. StateText and SizeText read the live operation on
 * every call. With no operation, or when reading it throws, they fall back to an ended state or an
 * empty string.
 */
using System;
using System.Linq;
using Microsoft.Web.WebView2.Core;

namespace TinyShell
{
    internal sealed class DownloadEntry
    {
        public string Id = "";
        public string FilePath = "";
        public string Url = "";
        public string ToolName = "";
        public DateTime StartedAt = DateTime.Now;
        public CoreWebView2DownloadOperation Operation;

        public string StateText
        {
            get
            {
                if (Operation == null) return "已结束";
                try
                {
                    if (Operation.State == CoreWebView2DownloadState.Completed) return "已完成";
                    if (Operation.State == CoreWebView2DownloadState.Interrupted)
                        return "已中断" + (Operation.InterruptReason == CoreWebView2DownloadInterruptReason.None
                            ? "" : "：" + Operation.InterruptReason);
                    var total = Operation.TotalBytesToReceive.GetValueOrDefault();
                    // With a known total the percent is capped at 99, so 100 appears only as the
                    // completed state; 512 of 1024 bytes gives 50. An unknown total shows no
                    // percent.
                    if (total > 0)
                    {
                        var percent = (int)Math.Min(99, Operation.BytesReceived * 100 / (long)total);
                        return "下载中 " + percent + "%";
                    }
                    return "下载中";
                }
                catch { return "已结束"; }
            }
        }

        public string SizeText
        {
            get
            {
                try
                {
                    if (Operation == null) return "";
                    var total = Operation.TotalBytesToReceive.GetValueOrDefault();
                    var received = Operation.BytesReceived;
                    return FormatBytes(received) + (total > 0 ? " / " + FormatBytes((long)total) : "");
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal below a gigabyte and two decimals from a gigabyte
        /// up: 1536 gives "1.5 KB" and 1023 gives "1023 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
        }
    }
}
