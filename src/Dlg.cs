using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OvpnKlient
{
    /// Programmanyň öz görnüşindäki dialoglar.
    static class Dlg
    {
        static int S(int v) { return (int)Math.Round(v * Program.S); }

        public static void Info(IWin32Window owner, string text, bool error)
        {
            Show(owner, null, text, error ? Theme.Red : Theme.Text, null, null, null, "OK", null, null, null);
        }

        public static bool Confirm(IWin32Window owner, string text)
        {
            return Show(owner, null, text, Theme.Text, null, null, null, Lang.T("Hawa", "Да"), Lang.T("Ýok", "Нет"), null, null) != null;
        }

        /// Ýatyrylanda null; ýogsa meýdanlaryň bahalary, checkText berlen bolsa yzyndan "1" ýa-da "0".
        public static string[] Ask(IWin32Window owner, string title, string text, string[] labels, string[] values,
                                   bool[] secret, string okText, string checkText, bool[] checks)
        {
            return Show(owner, title, text, Theme.Text, labels, values, secret, okText ?? "OK",
                        Lang.T("Ýatyr", "Отмена"), checkText, checks);
        }

        static string[] Show(IWin32Window owner, string title, string text, Color textColor, string[] labels, string[] values,
                             bool[] secret, string okText, string cancelText, string checkText, bool[] checks)
        {
            using (var f = new Form
            {
                Text = title ?? "OVPN Client",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                BackColor = Theme.Card,
                Font = Theme.F(10f),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(S(18), S(14), S(18), S(14))
            })
            {
                var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
                Label msg = null;
                if (text != null)
                    body.Controls.Add(msg = new Label { Text = text, AutoSize = true, ForeColor = textColor, MaximumSize = new Size(S(420), 0), Margin = new Padding(0, 0, 0, S(12)) });
                var boxes = new List<TextBox>();
                for (int i = 0; labels != null && i < labels.Length; i++)
                {
                    body.Controls.Add(new Label { Text = labels[i], AutoSize = true, ForeColor = Theme.Sub, Margin = new Padding(0) });
                    var tb = new TextBox
                    {
                        Text = values != null && i < values.Length ? values[i] : "",
                        Width = S(380),
                        UseSystemPasswordChar = secret != null && i < secret.Length && secret[i],
                        Margin = new Padding(0, S(2), 0, S(10))
                    };
                    boxes.Add(tb);
                    body.Controls.Add(tb);
                }
                CheckBox cb = null;
                if (checkText != null)
                {
                    cb = new CheckBox { Text = checkText, AutoSize = true, Checked = checks != null && checks.Length > 0 && checks[0], Margin = new Padding(0, 0, 0, S(10)) };
                    body.Controls.Add(cb);
                }
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, S(4), 0, 0) };
                var ok = new FlatBtn(okText, primary: true) { DialogResult = DialogResult.OK, MinimumSize = new Size(S(90), S(34)) };
                row.Controls.Add(ok);
                f.AcceptButton = ok;
                f.CancelButton = ok;
                if (cancelText != null)
                {
                    var cancel = new FlatBtn(cancelText, primary: false) { DialogResult = DialogResult.Cancel, MinimumSize = new Size(S(90), S(34)) };
                    row.Controls.Add(cancel);
                    f.CancelButton = cancel;
                }
                body.Controls.Add(row);
                f.Controls.Add(body);
                // Mono's flow layout sizes a wrapped label as one line: the label keeps its wrapped size in the dialog's font.
                if (msg != null) msg.MinimumSize = msg.GetPreferredSize(new Size(msg.MaximumSize.Width, 0));

                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var res = new List<string>();
                foreach (var tb in boxes) res.Add(tb.Text.Trim());
                if (cb != null) res.Add(cb.Checked ? "1" : "0");
                return res.ToArray();
            }
        }
    }
}
