/*
 * A small modal dialog in UrlPrompt's style that asks for one line of text. Ask returns the text
 * as entered (possibly empty) when confirmed, or null when the dialog is cancelled or closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TinyShell;

internal sealed class PromptForm : Form
{
    /// <summary>
    /// Kept as a field rather than a constructor local because Ask reads its Text after ShowDialog
    /// returns.
    /// </summary>
    private readonly TextBox _input;

    private PromptForm(string title, string label, string defaultText)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(468, 156);
        BackColor = Color.FromArgb(18, 21, 27);
        ForeColor = Color.FromArgb(233, 237, 245);
        Font = new Font("Microsoft YaHei UI", 9F);

        var caption = new Label
        {
            Text = label,
            AutoEllipsis = true,
            Location = new Point(22, 20),
            Size = new Size(424, 24),
            ForeColor = Color.FromArgb(154, 164, 181)
        };

        // A null defaultText becomes an empty box, so Ask never returns null for a confirmed
        // dialog.
        _input = new TextBox
        {
            Location = new Point(22, 52),
            Width = 424,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(12, 15, 20),
            ForeColor = Color.FromArgb(233, 237, 245),
            Text = defaultText ?? ""
        };
        // Selecting the whole default lets the first keystroke replace it instead of appending to
        // it.
        _input.SelectAll();

        // Because DialogResult is OK, a click sets the form's DialogResult and ends the modal loop
        // without a Click handler. Ask then checks that value.
        var ok = new Button
        {
            Text = "确定",
            DialogResult = DialogResult.OK,
            Location = new Point(282, 104),
            Size = new Size(78, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(47, 107, 255),
            ForeColor = Color.White
        };
        ok.FlatAppearance.BorderSize = 0;

        // Cancel works the same way with DialogResult.Cancel, which Ask maps to null.
        var cancel = new Button
        {
            Text = "取消",
            DialogResult = DialogResult.Cancel,
            Location = new Point(368, 104),
            Size = new Size(78, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(34, 39, 48),
            ForeColor = Color.FromArgb(200, 208, 220)
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(52, 59, 72);

        Controls.AddRange([caption, _input, ok, cancel]);
        // With AcceptButton and CancelButton set, Enter confirms and Escape cancels, so the dialog
        // can be finished from the keyboard alone.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public static string Ask(IWin32Window owner, string title, string label, string defaultText)
    {
        using var form = new PromptForm(title, label, defaultText);
        // Text is read before the using declaration disposes the form at method exit. Any close
        // other than OK returns null, whether by Cancel, Escape or the title bar. A confirmed
        // empty box returns "", which lets callers tell cancelling apart from an empty answer.
        return form.ShowDialog(owner) == DialogResult.OK ? form._input.Text : null;
    }
}
