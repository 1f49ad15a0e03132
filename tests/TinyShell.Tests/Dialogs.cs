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

        /// <summary>The text of each message box (or the title of each form) answered, in order.</summary>
        public List<string> Texts { get; } = new List<string>();

        /// <summary>Completes when every answer has been given.</summary>
        public Task Done => _done.Task;

        public Session(TestShell shell, string[] answers)
        {
            _shell = shell;
            _answers = new Queue<string>(answers);
            if (_answers.Count == 0) _done.TrySetResult(true);
            _timer = shell.OnUi(() => new Timer { Interval = 100 });
            _timer.Tick += (_, _) => Tick();
            shell.OnUi(() => _timer.Start());
        }

        private void Tick()
        {
            if (_answers.Count == 0) return;
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired && !_seen.Contains(f));
            if (form == null) return;
            _seen.Add(form);
            string answer = _answers.Dequeue();
            try { Handle(form, answer); }
            finally { if (_answers.Count == 0) _done.TrySetResult(true); }
        }

        private void Handle(Form form, string answer)
        {
            if (form.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
            {
                Texts.Add((string)form.GetType().GetField("msgbox_text", Any).GetValue(form));
                var buttons = ((Button[])form.GetType().GetField("buttons", Any).GetValue(form)).Where(b => b != null).ToList();
                string want = Norm(answer);
                Button button = buttons.FirstOrDefault(b => Norm(b.Text) == want)
                    ?? throw new InvalidOperationException("no button " + answer + " among " + string.Join(",", buttons.Select(b => b.Text)));
                button.PerformClick();
                return;
            }
            Texts.Add(form.Text);
            object dialog = form.GetType().GetField("owner", Any)?.GetValue(form);
            if (dialog is FileDialog)
            {
                if (answer == null) { Field<Button>(dialog, "cancelButton").PerformClick(); return; }
                Field<ComboBox>(dialog, "fileNameComboBox").Text = answer;
                Field<Button>(dialog, "openSaveButton").PerformClick();
                return;
            }
            if (dialog is FolderBrowserDialog folder)
            {
                if (answer != null) folder.GetType().GetField("selectedPath", Any).SetValue(folder, answer);
                form.DialogResult = answer == null ? DialogResult.Cancel : DialogResult.OK;
                return;
            }
            if (answer == null || Norm(answer) == "cancel") { form.DialogResult = DialogResult.Cancel; return; }
            if (Norm(answer) != "ok")
            {
                var box = form.GetType().GetField("_input", Any)?.GetValue(form) as TextBox
                    ?? form.Controls.OfType<TextBox>().First();
                box.Text = answer;
            }
            if (form.AcceptButton is Button accept) accept.PerformClick();
            else form.DialogResult = DialogResult.OK;
        }

        private static T Field<T>(object o, string name) => (T)typeof(FileDialog).GetField(name, Any).GetValue(o);

        private static string Norm(string text)
        {
            string t = (text ?? "").Replace("&", "").Trim().ToLowerInvariant();
            switch (t)
            {
                case "是": case "是(y)": return "yes";
                case "否": case "否(n)": return "no";
                case "确定": return "ok";
                case "取消": return "cancel";
                default: return t;
            }
        }

        public void Dispose()
        {
            try { _shell.OnUi(() => { _timer.Stop(); _timer.Dispose(); }); }
            catch (Exception) { }
        }
    }
}
