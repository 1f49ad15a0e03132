/*
 * The command line of the shell: --app <web folder>, --config <app.json>, --tools <tools.json>,
 * --dev, --no-restart, --open <tool id> and a file to hand to that tool (--file <path>, or a bare
 * path as an open-with command passes it).
 */
namespace TinyShell
{
    internal sealed class LaunchOptions
    {
        public string AppDir { get; private set; }
        public string ConfigPath { get; private set; }
        public string ToolsPath { get; private set; }
        public bool Dev { get; private set; }
        public bool NoRestart { get; private set; }
        public string OpenToolId { get; private set; }
        public string OpenFile { get; private set; }

        public static LaunchOptions Parse(string[] args)
        {
            var options = new LaunchOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A flag that needs a value and stands last is ignored.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                switch (arg.ToLowerInvariant())
                {
                    case "--app": options.AppDir = Next(); break;
                    case "--config": options.ConfigPath = Next(); break;
                    case "--tools": options.ToolsPath = Next(); break;
                    case "--open": options.OpenToolId = Next(); break;
                    case "--file": options.OpenFile = Next(); break;
                    case "--dev": options.Dev = true; break;
                    case "--no-restart": options.NoRestart = true; break;
                    default:
                        if (!arg.StartsWith("--")) options.OpenFile = arg;
                        else Log.Write("unknown argument: " + arg);
                        break;
                }
            }
            return options;
        }
    }
}
