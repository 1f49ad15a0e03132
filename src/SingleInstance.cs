/*
 * Keeps one running copy per app id and lets later launches hand a request to it. A copy that wins
 * the named mutex in TryAcquire starts a background thread that serves one text line per pipe
 * connection and raises ShowRequested, OpenRequested or OpenFileRequested. A copy that loses calls
 * NotifyRunning to send that line instead. The three commands are "show", "open <id>" and
 * "openfile <id><tab><path>". Dispose stops the listener, then releases the mutex only if this
 * copy acquired it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace TinyShell
{
    internal sealed class SingleInstance : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly string _mutexName;
        private readonly string _pipeName;
        private Thread _listener;
        private volatile bool _stopping;
        private bool _owned;
        private bool _disposed;
        public event Action ShowRequested;
        public event Action<string> OpenRequested;
        public event Action<string, string> OpenFileRequested;

        public SingleInstance(string appId)
        {
            // The "Local\" prefix puts the mutex in the current session's namespace, so each
            // logged-on session gets its own single copy per app id. Pipe names are machine-wide,
            // so the pipe carries the session id to stay with its session's copy.
            _mutexName = "Local\\TinyShell." + appId;
            _pipeName = "TinyShell." + appId + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
            _mutex = new Mutex(false, _mutexName);
            Log.Write("instance name: " + _mutexName);
        }

        public bool TryAcquire()
        {
            try
            {
                // A zero timeout makes this a non-blocking test: false means another process
                // already holds the mutex.
                _owned = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing the mutex; the wait still succeeded,
                // so this copy now owns it.
                _owned = true;
            }

            if (_owned)
            {
                // Only the owning copy serves the pipe, so at most one listener exists per name.
                StartListener();
            }
            return _owned;
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        public void NotifyRunning(string openToolId = null, string openFile = null)
        {
            try
            {
                // With -1, any process, including the running copy, may take the foreground, so it
                // can bring its window to the front when it handles the request.
                AllowSetForegroundWindow(-1);
            }
            catch (Exception e)
            {
                Log.Write("AllowSetForegroundWindow failed: " + e.Message);
            }
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    // Waits up to 1.5 s for the listener. A timeout or a missing server is caught
                    // below and only logged, so the caller carries on either way.
                    client.Connect(1500);
                    using (var writer = new StreamWriter(client))
                    {
                        string cmd = "show";
                        if (!string.IsNullOrWhiteSpace(openFile))
                        {
                            // A file request takes precedence over a plain open. The tool id is
                            // sent untrimmed, and a tab separates it from the path, e.g. "openfile
                            // notes\tC:\a.txt".
                            cmd = "openfile " + openToolId + "\t" + openFile;
                        }
                        else if (!string.IsNullOrWhiteSpace(openToolId))
                        {
                            cmd = "open " + openToolId.Trim();
                        }
                        writer.WriteLine(cmd);
                        writer.Flush();
                        Log.Write("notified running instance: " + cmd);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("notify running instance failed: " + e.Message);
            }
        }

        private void StartListener()
        {
            _listener = new Thread(Listen)
            {
                IsBackground = true,
                Name = "tiny-shell-ipc"
            };
            _listener.Start();
        }

        private void Listen()
        {
            while (!_stopping)
            {
                try
                {
                    // Allows one server instance, recreated for each connection; a line arriving
                    // between two connections waits in Connect on the client side.
                    using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        server.WaitForConnection();
                        using (var reader = new StreamReader(server))
                        {
                            // Reads just one line per connection; a client that closes without
                            // writing yields "", which matches no command and is ignored.
                            var line = reader.ReadLine() ?? "";
                            if (line == "show")
                            {
                                // Handlers run on this background thread, not the UI thread, so
                                // subscribers must marshal to their form themselves.
                                if (ShowRequested != null) ShowRequested();
                            }
                            else if (line.StartsWith("open ", StringComparison.Ordinal) && line.Length > 5)
                            {
                                // Requires at least one character after "open ", e.g. "open  abc "
                                // gives "abc" after Trim.
                                if (OpenRequested != null) OpenRequested(line.Substring(5).Trim());
                            }
                            else if (line.StartsWith("openfile ", StringComparison.Ordinal) && line.Length > 9)
                            {
                                var body = line.Substring(9);
                                var sep = body.IndexOf('\t');
                                var id = sep >= 0 ? body.Substring(0, sep) : body;
                                // A body without a tab has an empty path and is dropped, so
                                // "openfile abc" raises nothing.
                                var path = sep >= 0 ? body.Substring(sep + 1) : "";
                                if (path.Length > 0)
                                {
                                    if (OpenFileRequested != null) OpenFileRequested(id, path);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_stopping) break;
                    Log.Write("ipc listener error: " + e.Message);
                    // The short pause keeps a repeating pipe failure from spinning the thread at
                    // full speed.
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Set before the wake-up connection so the listener leaves its loop after handling it.
            _stopping = true;

            try
            {
                // WaitForConnection blocks, so a dummy client sending "bye" (which matches no
                // command) unblocks it; failures here are ignored because the thread is a
                // background thread anyway.
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    client.Connect(300);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.WriteLine("bye");
                        writer.Flush();
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Bounded wait so shutdown cannot hang on a stuck listener.
                if (_listener != null) _listener.Join(500);
            }
            catch
            {
            }

            if (_owned)
            {
                try
                {
                    // ReleaseMutex throws if the calling thread is not the one that acquired it;
                    // that error is swallowed so Dispose always reaches the final Dispose of the
                    // handle.
                    _mutex.ReleaseMutex();
                }
                catch
                {
                }
            }
            _mutex.Dispose();
        }
    }
}
