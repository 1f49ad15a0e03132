/*
 * A fixed-size modal dialog that asks for a web address and returns it through Url once the user
 * confirms. Clicking the open button or pressing Enter runs Accept, which completes the address
 * and checks it. When the text is unusable, Accept sets DialogResult back to None so the dialog
 * stays open. Url stays empty unless Accept succeeds.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TinyShell;

internal sealed class UrlPrompt : Form
{
    private readonly TextBox _input;

    /// <summary>
    /// Set only by a successful Accept, and then always an absolute http or https address.
    /// </summary>
    public string Url { get; private set; } = "";

    public UrlPrompt(string? initialUrl = null)
    {
        Text = "新建网页标签";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(468, 156);
        BackColor = Color.FromArgb(18, 21, 27);
        ForeColor = Color.FromArgb(233, 237, 245);
        Font = new Font("Microsoft YaHei UI", 9F);

        var label = new Label
        {
            Text = "输入网址，作为一个新标签打开",
            AutoSize = true,
            Location = new Point(22, 20),
            ForeColor = Color.FromArgb(154, 164, 181)
        };

        _input = new TextBox
        {
            Location = new Point(22, 52),
            Width = 424,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(12, 15, 20),
            ForeColor = Color.FromArgb(233, 237, 245),
            Text = string.IsNullOrWhiteSpace(initialUrl) ? "https://" : initialUrl.Trim()
        };
        // Selects all of the prefilled text so that typing replaces it.
        _input.SelectAll();

        var open = new Button
        {
            Text = "打开",
            DialogResult = DialogResult.OK,
            Location = new Point(282, 104),
            Size = new Size(78, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(47, 107, 255),
            ForeColor = Color.White
        };
        open.FlatAppearance.BorderSize = 0;
        // The button's OK result closes the dialog after this handler runs, unless Accept has set
        // DialogResult back to None.
        open.Click += (_, _) => Accept();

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

        Controls.AddRange([label, _input, open, cancel]);
        // AcceptButton makes Enter click the open button, so Enter also goes through Accept.
        // CancelButton maps Escape to cancel.
        AcceptButton = open;
        CancelButton = cancel;
    }

    private void Accept()
    {
        var value = _input.Text.Trim();
        // An empty entry keeps the dialog open without any message.
        if (value.Length == 0)
        {
            DialogResult = DialogResult.None;
            return;
        }

        // Only a scheme at the start counts, so an address carried in the query still gets https.
        if (!Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9+.-]*://"))
            value = "https://" + value;

        // Only http and https pass. Otherwise a warning is shown and the dialog stays open with
        // the text unchanged.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(this, "请输入 http 或 https 开头的网址。", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        Url = uri.AbsoluteUri;
    }
}
