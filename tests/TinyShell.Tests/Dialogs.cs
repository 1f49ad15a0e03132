/*
 * Answers the next modal dialogs shown on a shell's UI thread, in order. Under Mono the WinForms
 * dialogs are managed forms and a WinForms Timer keeps ticking inside their modal loops.
 */
using System.Reflection;
using System.Windows.Forms;

internal static class Dialogs
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Message box: the button with this text (Yes/No/OK/Cancel); file or folder dialog: this
    /// path (null cancels); other forms: the text box set to the answer (unless "OK"), then AcceptButton.</summary>
    public static Session Answer(TestShell shell, params string[] answers) => new Session(shell, answers);

    internal sealed class Session : IDisposable
    {
        private readonly TestShell _shell;
        private readonly Queue<string> _answers;
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private readonly Timer _timer;
        private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>();
        private const string MessageBoxForm = "System.Windows.Forms.MessageBox+MessageBoxForm";
        private Form _current;
        private string _currentAnswer;

        /// <summary>The text of each message box (the title of other forms) answered, in order; then
        /// "unexpected: ..." for each dialog beyond the answers, which is cancelled.</summary>
        public List<string> Texts { get; } = new List<string>();

        /// <summary>Completes once every answer has been given.</summary>
        public Task Done => _done.Task;

        public Session(TestShell shell, string[] answers)
        {
            _shell = shell;
            _answers = new Queue<string>(answers);
            if (_answers.Count == 0) _done.TrySetResult(true);
            _timer = shell.OnUi(() => new Timer { Interval = 100, Enabled = true });
            _timer.Tick += (_, _) => Tick();
        }

        private void Tick()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired && !_seen.Contains(f));
            if (form == null)
            {
                // A file dialog is answered here, a tick after it showed; a dialog still open after its
                // answer (Mono's file view may not be ready on the first tick) is answered again.
                if (_current != null && _current.Visible && !_current.IsDisposed && _current.GetType().FullName != MessageBoxForm)
                    try { Handle(_current, _currentAnswer); } catch (Exception) { }
                return;
            }
            _seen.Add(form);
            if (_answers.Count == 0)
            {
                // One more dialog than answers: cancelled, so the test fails instead of hanging.
                Texts.Add("unexpected: " + (Get(form, form.GetType(), "msgbox_text") ?? form.Text));
                form.DialogResult = DialogResult.Cancel;
                return;
            }
            _current = form;
            _currentAnswer = _answers.Dequeue();
            Texts.Add(form.GetType().FullName == MessageBoxForm ? (string)Get(form, form.GetType(), "msgbox_text") : form.Text);
            // Mono's file view makes thumbnails of the folder's images on a thread that holds a lock
            // while it waits for this thread, and closing the dialog meanwhile waits for that lock.
            try { if (!(Get(form, form.GetType(), "owner") is FileDialog)) Handle(form, _currentAnswer); }
            // A message box without that button is cancelled, so the test fails instead of hanging.
            catch (Exception) { if (form.GetType().FullName == MessageBoxForm) form.DialogResult = DialogResult.Cancel; }
            finally { if (_answers.Count == 0) _done.TrySetResult(true); }
        }

        private void Handle(Form form, string answer)
        {
            if (form.GetType().FullName == MessageBoxForm)
            {
                var buttons = ((Button[])Get(form, form.GetType(), "buttons")).Where(b => b != null).ToList();
                (buttons.FirstOrDefault(b => Norm(b.Text) == Norm(answer))
                    ?? throw new InvalidOperationException("no button " + answer + " among " + string.Join(",", buttons.Select(b => b.Text)))).PerformClick();
                return;
            }
            object dialog = form.GetType().GetField("owner", Any)?.GetValue(form);
            if (dialog is FileDialog && answer != null)
            {
                ((ComboBox)Get(dialog, typeof(FileDialog), "fileNameComboBox")).Text = Path.GetFullPath(answer);
                ((Button)Get(dialog, typeof(FileDialog), "openSaveButton")).PerformClick();
            }
            else if (dialog is FolderBrowserDialog)
            {
                if (answer != null) typeof(FolderBrowserDialog).GetField("selectedPath", Any).SetValue(dialog, answer);
                form.DialogResult = answer == null ? DialogResult.Cancel : DialogResult.OK;
            }
            else if (answer == null || Norm(answer) == "cancel") form.DialogResult = DialogResult.Cancel;
            else
            {
                if (Norm(answer) != "ok")
                    (Get(form, form.GetType(), "_input") as TextBox ?? form.Controls.OfType<TextBox>().First()).Text = answer;
                if (form.AcceptButton is Button accept) accept.PerformClick();
                else form.DialogResult = DialogResult.OK;
            }
        }

        private static object Get(object o, Type type, string field) => type.GetField(field, Any)?.GetValue(o);

        private static string Norm(string text)
        {
            string t = (text ?? "").Replace("&", "").Trim().ToLowerInvariant();
            return t == "是" ? "yes" : t == "否" ? "no" : t == "确定" ? "ok" : t == "取消" ? "cancel" : t;
        }

        public void Dispose()
        {
            try { _shell.OnUi(() => _timer.Dispose()); }
            catch (Exception) { }
        }
    }
}
