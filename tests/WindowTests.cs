/*
 * Drives MainForm through its buttons, keys, drag and drop, arguments and dialogs, then checks the
 * profile store, the settings and the labels. Actions that open a dialog are posted; the dialog is
 * then fetched with App.Dialog and answered, while plain reads and clicks go through App.On. Tests
 * that change the language or settings restore tm and the defaults in finally, since the settings
 * file outlives each window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OvpnKlient.Tests
{
    public class WindowTests
    {
        static void Drop(MainForm f, string format, object data)
        {
            // Builds a drop of the given format and data with the Copy effect and hands it
            // straight to OnDragDrop, with no drag-enter step.
            App.Post(() => App.Call(f, "OnDragDrop", new DragEventArgs(new DataObject(format, data), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        }

        /// <summary>
        /// Returns the text of the i-th text box in the dialog, in control order.
        /// </summary>
        static string Box(Form d, int i) { return App.On(() => App.All(d).OfType<TextBox>().ElementAt(i).Text); }

        [Fact]
        public void Start_ShowsTheWindowAndTheOpenVpnVersion()
        {
            var f = App.Open();
            try
            {
                // The version label is filled later, so the test waits for it.
                App.Until(() => App.Text(App.Get<Label>(f, "lblVer")) == "OVPN Client 1.1 · OpenVPN 2.6.14");
                Assert.True(App.On(() => f.Visible));
                Assert.Equal("● Birikmedik", App.Text(App.Get<Label>(f, "lblState")));
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void FirstStart_AsksTheLanguage_ChipsAndOptionSwitchIt()
        {
            // Deleting settings.txt and restarting makes the next window act as a first start and
            // ask for the language.
            File.Delete(Path.Combine(App.Data, "OVPN Client", "settings.txt"));
            App.Restart();
            var f = App.Open();
            try
            {
                var d = App.Dialog();
                App.On(() => App.All(d).OfType<Button>().First(b => b.Text == "Русский").PerformClick());
                App.Until(() => App.Text(App.Get<Label>(f, "lblProfiles")) == "📂 Профили");
                // The tm chip switches the labels back right away.
                App.Click(f, "btnTm");
                App.Until(() => App.Text(App.Get<Label>(f, "lblProfiles")) == "📂 Profiller");
                // Passed as an argument, --lang ru is saved, so it still holds after App.Restart.
                App.On(() => f.HandleArgs(new[] { "--lang", "ru" }));
                App.Restart();
                Assert.True(Lang.Ru);
            }
            finally { App.Exit(f); Settings.Set("lang", "tm"); Lang.Apply(); }
        }

        [Fact]
        public void ImportFile_FromDropAndArgument_RefusesLargeAndNonConfigFiles()
        {
            var dir = App.Temp();
            var good = Path.Combine(dir, "Berlin.ovpn");
            // The file is written with a BOM and CRLF. The stored config must equal the plain LF
            // text, so the import normalizes it.
            File.WriteAllText(good, "\uFEFF" + App.Cfg("berlin.example").Replace("\n", "\r\n"));
            var f = App.Open();
            try
            {
                int n = Store.All.Count;
                Drop(f, DataFormats.FileDrop, new[] { good });
                App.Until(() => Store.All.Count == n + 1);
                var p = Store.All.Last();
                // The name comes from the file name without .ovpn, and the new profile becomes the
                // selection.
                Assert.Equal("Berlin", p.Name);
                Assert.Equal(App.Cfg("berlin.example"), p.Config);
                Assert.Same(p, App.On(() => App.Get<ListBox>(f, "list").SelectedItem));
                // Passing the same path as an argument imports it again, so duplicates are added,
                // not merged.
                App.On(() => f.HandleArgs(new[] { good }));
                Assert.Equal(n + 2, Store.All.Count);

                var big = Path.Combine(dir, "big.ovpn");
                // At over two million characters, the file is refused with a size message.
                File.WriteAllText(big, App.Cfg("x") + "\n#" + new string('x', 2000000));
                App.Post(() => f.ImportFile(big));
                var d = App.Dialog();
                Assert.Contains("Faýl gaty uly", App.Text(d));
                App.Answer(d, true);
                var txt = Path.Combine(dir, "notes.txt");
                // A file with no remote line is refused as not an OpenVPN config; neither refused
                // file is added.
                File.WriteAllText(txt, "just text");
                App.Post(() => f.ImportFile(txt));
                d = App.Dialog();
                Assert.Contains("OpenVPN konfigurasiýasy däl", App.Text(d));
                App.Answer(d, true);
                Assert.Equal(n + 2, Store.All.Count);
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void ImportSub_FromTheDialogAndAnAppLink_ShowsDownloadErrors()
        {
            using (var s = new Server())
            {
                var url = s.Serve("/sub/a", App.Cfg("a.example"), "Office.ovpn");
                var url2 = s.Serve("/sub/b", App.Cfg("b.example"));
                var f = App.Open();
                try
                {
                    App.Click(f, "bSub");
                    var d = App.Dialog();
                    // Checks that the OK button lies fully inside the dialog's display area, so it
                    // is not cut off.
                    Assert.True(App.On(() => { var ok = (Control)d.AcceptButton; return d.DisplayRectangle.Contains(d.RectangleToClient(ok.RectangleToScreen(ok.ClientRectangle))); }));
                    // The name is left empty, and the profile takes its name from the served file
                    // name Office.ovpn, without the extension.
                    App.Answer(d, true, url, "");
                    App.Until(() => Store.All.Any(p => p.SubUrl == url));
                    Assert.Equal("Office", Store.All.Single(p => p.SubUrl == url).Name);

                    // An app link passed as an argument imports at once, and its name parameter
                    // becomes the profile name.
                    App.On(() => f.HandleArgs(new[] { "ovpnclient://import?url=" + Uri.EscapeDataString(url2) + "&name=My%20VPN" }));
                    App.Until(() => Store.All.Any(p => p.SubUrl == url2));
                    Assert.Equal("My VPN", Store.All.Single(p => p.SubUrl == url2).Name);

                    App.Click(f, "bSub");
                    // A missing path makes the server answer 404, which shows up in an error
                    // dialog.
                    App.Answer(App.Dialog(), true, s.Url + "missing", "");
                    d = App.Dialog();
                    Assert.Contains("HTTP 404", App.Text(d));
                    App.Answer(d, true);
                }
                finally { App.Exit(f); }
            }
        }

        [Fact]
        public void Paste_ConfigTextAppLinkAndDroppedLink()
        {
            using (var s = new Server())
            {
                var url = s.Serve("/p", App.Cfg("linked.example"));
                var f = App.Open();
                try
                {
                    // Pasting config text opens a name dialog whose first box holds the remote
                    // host; the saved profile has no subscription URL.
                    App.On(() => Clipboard.SetText(App.Cfg("paste.example")));
                    App.Click(f, "bPaste");
                    var d = App.Dialog();
                    Assert.Equal("paste.example", Box(d, 0));
                    App.Answer(d, true, "Pasted");
                    App.Until(() => Store.All.Any(p => p.Name == "Pasted" && p.SubUrl == null));

                    // Pasting an app link imports without a dialog and names the profile after the
                    // host in the downloaded config.
                    App.On(() => Clipboard.SetText("ovpnclient://import?url=" + Uri.EscapeDataString(url)));
                    App.Click(f, "bPaste");
                    App.Until(() => Store.All.Any(p => p.SubUrl == url && p.Name == "linked.example"));

                    // Dropped text whose first line is a link opens a dialog holding that link
                    // alone; it is cancelled.
                    Drop(f, DataFormats.Text, url + "\nmore text");
                    d = App.Dialog();
                    Assert.Equal(url, Box(d, 0));
                    App.Answer(d, false);
                }
                finally { App.Exit(f); }
            }
        }

        [Fact]
        public void Refresh_TakesTheNewConfig_AndKeepsTheOldOneOnFailure()
        {
            using (var s = new Server())
            {
                var url = s.Serve("/r", App.Cfg("new.example"));
                var p = App.Add("Sub", "old.example", "", url);
                var f = App.Open();
                try
                {
                    App.Select(f, p);
                    App.Click(f, "bRefresh");
                    // A good refresh replaces the config and clears LastError.
                    App.Until(() => p.Info.Host == "new.example" && p.LastError == null);
                    // The same path now answers 500. The refresh must show the error and keep the
                    // previous config, while recording the error on the profile.
                    s.Serve("/r", "server error", null, 500);
                    App.Click(f, "bRefresh");
                    var d = App.Dialog();
                    Assert.Contains("HTTP 500", App.Text(d));
                    App.Answer(d, true);
                    Assert.Equal("new.example", p.Info.Host);
                    Assert.Contains("HTTP 500", p.LastError);
                }
                finally { App.Exit(f); }
            }
        }

        [Fact]
        public void Rename_WithF2()
        {
            var p = App.Add("Before");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                // F2 on the list opens a rename dialog with the current name; spaces around the
                // answer are trimmed.
                App.Post(() => App.Call(App.Get<ListBox>(f, "list"), "OnKeyDown", new KeyEventArgs(Keys.F2)));
                var d = App.Dialog();
                Assert.Equal("Before", Box(d, 0));
                App.Answer(d, true, "  After ");
                App.Until(() => p.Name == "After");
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void Delete_AsksFirst()
        {
            var p = App.Add("Doomed");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                // Cancelling the dialog from the Delete key keeps the profile. The button then
                // asks again, naming the profile in «».
                App.Post(() => App.Call(App.Get<ListBox>(f, "list"), "OnKeyDown", new KeyEventArgs(Keys.Delete)));
                App.Answer(App.Dialog(), false);
                Assert.Contains(p, Store.All);
                App.Click(f, "bDelete");
                var d = App.Dialog();
                Assert.Contains("«Doomed»", App.Text(d));
                App.Answer(d, true);
                App.Until(() => !Store.All.Contains(p));
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void Export_WritesTheConfigAsOvpn()
        {
            // The slash in the name becomes an underscore in the suggested file name Exp_ort.ovpn.
            var p = App.Add("Exp/ort");
            var path = Path.Combine(App.Temp(), "out.ovpn");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                App.Post(() => App.Call(f, "ExportSelected"));
                var d = App.Dialog();
                App.On(() =>
                {
                    App.All(d).OfType<ComboBox>().Single(c => c.Text == "Exp_ort.ovpn").Text = path;
                    ((Button)d.AcceptButton).PerformClick();
                });
                App.Until(() => File.Exists(path));
                // The file is written with CRLF line ends. A read that hits an IOException while
                // the file is still being written counts as not yet done.
                App.Until(() => { try { return File.ReadAllText(path) == p.Config.Replace("\n", "\r\n"); } catch (IOException) { return false; } });
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void SettingsWindow_SaveWritesTheSettings_CancelLeavesThem()
        {
            var f = App.Open();
            try
            {
                // Waits for the OpenVPN version before opening the settings window, so the dialog
                // can show it.
                App.Until(() => App.On(() => App.Get<string>(f, "ovpnVersion")) != null);
                App.Click(f, "btnSet");
                var d = App.Dialog();
                Assert.Contains("OpenVPN 2.6.14", App.Text(d));
                App.On(() =>
                {
                    var boxes = App.All(d).OfType<CheckBox>().ToList();
                    // Flipping every checkbox leaves autoconnect on and the four other options
                    // off, as the asserts below check.
                    boxes.ForEach(c => c.Checked = !c.Checked);
                    var combos = App.All(d).OfType<ComboBox>().ToList();
                    // The first combo at index 1 picks Russian, and the second combo at index 2
                    // picks the tap driver.
                    combos[0].SelectedIndex = 1;
                    combos[1].SelectedIndex = 2;
                });
                App.Answer(d, true);
                Assert.True(Lang.Ru);
                Assert.Equal("tap", Settings.Get("driver", null));
                Assert.True(Settings.GetBool("autoconnect", false));
                Assert.False(Settings.GetBool("refresh_on_connect", true) || Settings.GetBool("block_dns", true)
                             || Settings.GetBool("tray_min", true) || Settings.GetBool("tray_close", true));
                // Saving applies the language to the main window right away.
                Assert.Equal("📂 Профили", App.Text(App.Get<Label>(f, "lblProfiles")));

                App.Click(f, "btnSet");
                d = App.Dialog();
                // Choosing another driver and then cancelling leaves driver at tap.
                App.On(() => App.All(d).OfType<ComboBox>().ToList()[1].SelectedIndex = 0);
                App.Answer(d, false);
                Assert.Equal("tap", Settings.Get("driver", null));
            }
            finally
            {
                App.Exit(f);
                // Resets each key the test touched: lang to tm, driver to auto, autoconnect off
                // and the rest on, then reapplies the language.
                foreach (var k in new[] { "lang", "autoconnect", "refresh_on_connect", "block_dns", "tray_min", "tray_close", "driver" })
                    Settings.Set(k, k == "lang" ? "tm" : k == "driver" ? "auto" : k == "autoconnect" ? "0" : "1");
                Lang.Apply();
            }
        }

        [Fact]
        public void Tray_CloseHides_MenuShowsAndExits_TrayOptionStartsHidden()
        {
            // Minimising needs a window manager, which Xvfb alone does not have.
            var f = App.Open();
            // Closing hides the window without disposing it and records that the tray hint was
            // shown.
            App.On(() => f.Close());
            Assert.True(App.On(() => !f.Visible && !f.IsDisposed));
            Assert.True(Settings.GetBool("tray_hint_shown", false));
            App.On(() => App.Get<ToolStripMenuItem>(f, "miShow").PerformClick());
            Assert.True(App.On(() => f.Visible));
            // The tray Exit item disposes the form.
            App.On(() => App.Get<ToolStripMenuItem>(f, "miExit").PerformClick());
            Assert.True(App.On(() => f.IsDisposed));

            // Started with --tray, the window stays hidden; waiting for started keeps the check
            // from running before start-up has finished.
            var g = App.Open("--tray");
            try
            {
                App.Until(() => App.Get<bool>(g, "started"));
                Assert.False(App.On(() => g.Visible));
            }
            finally { App.Exit(g); }
        }
    }
}
