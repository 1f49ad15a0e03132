/*
 * Starts the shell. An exe that carries a single-page payload (an exported card) shows only that
 * page. Otherwise the command line and app.json are read, the app id is taken from the config
 * name, and with SingleInstance on a second launch hands its request to the running copy and
 * exits.
 */
using System;
using System.Windows.Forms;

namespace TinyShell
{
    internal static class Program
    {
        private const string Version = "1.8.0";

        public static string VersionText() => Version;

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                var options = LaunchOptions.Parse(args);
                var config = AppConfig.Load(options.ConfigPath);
                var appId = ShellPaths.Sanitize(config.Name);
                Log.UseAppData(ShellPaths.AppData(appId));

                // 导出的单页 EXE：只显示那一页。
                var single = SinglePageStore.ReadSelf();
                if (single != null)
                {
                    Log.Write("single page start: " + single.Title);
                    Application.Run(new SinglePageWindow(single));
                    return 0;
                }

                SingleInstance instance = null;
                if (config.SingleInstance)
                {
                    instance = new SingleInstance(appId);
                    if (!instance.TryAcquire())
                    {
                        instance.NotifyRunning(options.OpenToolId, options.OpenFile);
                        instance.Dispose();
                        return 0;
                    }
                }
                Log.Write("start " + Version + ": " + string.Join(" ", args));
                using (instance)
                {
                    Application.Run(new ShellWindow(config, options, appId, instance));
                }
                return 0;
            }
            catch (Exception e)
            {
                Log.Write("start failed: " + e);
                MessageBox.Show(e.Message, "小壳启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
