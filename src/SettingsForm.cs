using System;
using System.Drawing;
using System.Windows.Forms;

namespace OvpnKlient
{
    /// Sazlamalar penjiresi: «Ýatda sakla» Settings-e ýazýar, «Ýatyr» hiç zady üýtgetmeýär.
    class SettingsForm : Form
    {
        static readonly string[] Drivers = { "auto", "wintun", "tap", "dco" };

        readonly ComboBox cbLang, cbDriver;
        readonly CheckBox chAuto, chRefresh, chDns, chTrayMin, chTrayClose;

        static int S(int v) { return (int)Math.Round(v * Program.S); }

        public SettingsForm(string ovpnVersion)
        {
            Text = Lang.T("⚙ Sazlamalar", "⚙ Настройки");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            Font = Theme.F(10f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(S(18), S(14), S(18), S(14));

            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
            body.Controls.Add(new Label { Text = Text, AutoSize = true, Font = Theme.F(13f, FontStyle.Bold), Margin = new Padding(0, 0, 0, S(10)) });

            cbLang = Combo(new[] { "Türkmençe", "Русский" }, Lang.Ru ? 1 : 0);
            AddRow(body, Lang.T("🌍 Dil", "🌍 Язык"), cbLang);
            chAuto = Check(body, Lang.T("Açylanda soňky profile awtomatik birik", "Автоподключение к последнему профилю при запуске"), Settings.GetBool("autoconnect", false));
            chRefresh = Check(body, Lang.T("Birikmezden öň sub linki täzele", "Обновлять подписку перед подключением"), Settings.GetBool("refresh_on_connect", true));
            chDns = Check(body, Lang.T("Daşky DNS-i ýap (DNS syzmasyna garşy)", "Блокировать внешний DNS (защита от утечек)"), Settings.GetBool("block_dns", true));
            chTrayMin = Check(body, Lang.T("Kiçeldilende traýa gizle", "Сворачивать в трей"), Settings.GetBool("tray_min", true));
            chTrayClose = Check(body, Lang.T("Ýapylanda traýda galsyn", "При закрытии оставаться в трее"), Settings.GetBool("tray_close", true));
            cbDriver = Combo(new[] { Lang.T("Awtomatik", "Автоматически"), "Wintun", "TAP-Windows6", "DCO" },
                             Math.Max(0, Array.IndexOf(Drivers, Settings.Get("driver", "auto"))));
            AddRow(body, Lang.T("🔌 Tunel drayweri", "🔌 Драйвер туннеля"), cbDriver);

            body.Controls.Add(new Label
            {
                AutoSize = true,
                Text = ovpnVersion == null ? Lang.T("⚠ OpenVPN tapylmady", "⚠ OpenVPN не найден") : "OpenVPN " + ovpnVersion,
                ForeColor = ovpnVersion == null ? Theme.Red : Theme.Sub,
                Margin = new Padding(0, S(6), 0, S(10))
            });

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var ok = new FlatBtn(Lang.T("💾 Ýatda sakla", "💾 Сохранить"), primary: true) { MinimumSize = new Size(S(110), S(34)) };
            var cancel = new FlatBtn(Lang.T("Ýatyr", "Отмена"), primary: false) { MinimumSize = new Size(S(90), S(34)) };
            ok.Click += (s, e) => { SaveSettings(); DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            row.Controls.Add(ok);
            row.Controls.Add(cancel);
            body.Controls.Add(row);
            Controls.Add(body);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        void SaveSettings()
        {
            Settings.Set("lang", cbLang.SelectedIndex == 1 ? "ru" : "tm");
            Settings.Set("autoconnect", chAuto.Checked);
            Settings.Set("refresh_on_connect", chRefresh.Checked);
            Settings.Set("block_dns", chDns.Checked);
            Settings.Set("tray_min", chTrayMin.Checked);
            Settings.Set("tray_close", chTrayClose.Checked);
            Settings.Set("driver", Drivers[Math.Max(0, cbDriver.SelectedIndex)]);
        }

        static ComboBox Combo(string[] items, int index)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(220), Margin = new Padding(0, S(2), 0, S(10)) };
            c.Items.AddRange(items);
            c.SelectedIndex = index;
            return c;
        }

        static void AddRow(FlowLayoutPanel body, string label, Control c)
        {
            body.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Theme.Sub, Margin = new Padding(0) });
            body.Controls.Add(c);
        }

        static CheckBox Check(FlowLayoutPanel body, string text, bool on)
        {
            var c = new CheckBox { Text = text, AutoSize = true, Checked = on, Margin = new Padding(0, 0, 0, S(6)) };
            body.Controls.Add(c);
            return c;
        }
    }
}
