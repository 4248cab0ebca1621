/*
 * End-to-end connection tests that drive the main window and the engine against the stub OpenVPN,
 * checking states, tiles, the log, login handling, adapter creation, DNS errors and autoconnect.
 * The helpers at the top press the power button, read a tile's value, reach the window's engine
 * field and wait for the disconnected state, so each test reads as a user session. Every test that
 * opens a window closes it in finally. Tests that change settings put them back there too, because
 * later tests read the same settings store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OvpnKlient.Tests
{
    public class ConnectTests
    {
        /// <summary>
        /// Goes through App.Post, the path these tests use for actions that may open a dialog; the
        /// login test answers a dialog right after pressing power.
        /// </summary>
        static void Power(MainForm f) { App.Post(() => App.Call(App.Get<Control>(f, "power"), "OnClick", EventArgs.Empty)); }
        static string Tile(MainForm f, string name) { return App.On(() => App.Get<Tile>(f, name).Value); }
        static Engine Eng(MainForm f) { return App.Get<Engine>(f, "eng"); }
        /// <summary>
        /// Waits, with the 30000 limit, on both the engine state and the status label, so a test
        /// goes on only once the window also shows the disconnected text.
        /// </summary>
        static void Off(MainForm f) { App.Until(() => App.State(f) == VpnState.Off && App.On(() => App.Get<Label>(f, "lblState").Text) == "● Birikmedik", 30000); }

        [Fact]
        public void Connect_RefreshesFirst_ShowsStateStatsAndLog_TrayMenuDisconnects()
        {
            using (var s = new Server())
            {
                // The stored profile has host old.invalid and a subscription URL serving a
                // localhost config. Reaching Connected with Host now localhost shows the refresh
                // ran before the connect, since old.invalid cannot resolve.
                var p = App.Add("Home", "old.invalid", "", s.Serve("/c", App.Cfg("localhost")));
                var f = App.Open();
                try
                {
                    App.Select(f, p);
                    Power(f);
                    App.Until(() => App.State(f) == VpnState.Connected, 30000);
                    Assert.Equal("localhost", p.Info.Host);
                    // Waits until the download tile has left its empty and zero values and the
                    // speed tile shows a download figure, so traffic counts have arrived.
                    App.Until(() => Tile(f, "tDown") != "—" && Tile(f, "tDown") != "0 B" && Tile(f, "tSpeed").StartsWith("⬇ "));
                    Assert.StartsWith("10.8.0.", Tile(f, "tIp"));
                    Assert.Equal("127.0.0.1 · udp", Tile(f, "tServer"));
                    Assert.Equal("● Birikdi", App.On(() => App.Get<Label>(f, "lblState").Text));
                    Assert.Same(App.Get<object>(f, "icoOn"), App.On(() => App.Get<NotifyIcon>(f, "tray").Icon));

                    // Pressing Delete while connected must not remove the profile; a dialog asks
                    // to disconnect first and is simply dismissed.
                    App.Post(() => App.Call(App.Get<ListBox>(f, "list"), "OnKeyDown", new KeyEventArgs(Keys.Delete)));
                    var d = App.Dialog();
                    Assert.Contains("Ilki birikmäni kesiň", App.Text(d));
                    App.Answer(d, true);

                    var lnk = App.Get<LinkLabel>(f, "lnkLog");
                    // Opening the log panel must show both the command that started openvpn.exe
                    // and that process's output.
                    App.On(() => App.Call(lnk, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(lnk.Links[0])));
                    var log = App.Get<TextBox>(f, "logBox");
                    Assert.True(App.On(() => App.Get<Panel>(f, "logPanel").Visible));
                    Assert.Contains("▶ openvpn.exe --service", App.Text(log));
                    Assert.Contains("Initialization Sequence Completed", App.Text(log));
                    App.On(() => App.Get<Button>(f, "bLogCopy").PerformClick());
                    // Copy puts the whole log on the clipboard, compared here by length.
                    Assert.Equal(App.Text(log).Length, App.On(() => Clipboard.GetText()).Length);
                    App.On(() => App.Get<Button>(f, "bLogClear").PerformClick());
                    Assert.Equal("", App.Text(log));

                    // The tray menu toggle disconnects. The exit line is checked after the log was
                    // cleared, so it proves the line was written during this stop.
                    App.On(() => App.Get<ToolStripMenuItem>(f, "miToggle").PerformClick());
                    Off(f);
                    Assert.Null(Eng(f).LastError);
                    Assert.Contains("■ OpenVPN exit 0", App.Text(log));
                }
                finally { App.Exit(f); }
            }
        }

        [Fact]
        public void Login_SessionOnlyAndWrong_ThenRemembered()
        {
            // The config holds auth-user-pass, so the first power press asks for a login.
            var p = App.Add("Auth", "localhost", "auth-user-pass\n");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                Power(f);
                var d = App.Dialog();
                // Unchecking the dialog's only checkbox keeps the credentials for this session
                // only; the empty password then fails the login.
                App.On(() => App.All(d).OfType<CheckBox>().Single().Checked = false);
                App.Answer(d, true, "user", "");
                App.Until(() => App.State(f) == VpnState.Off && Eng(f).LastError != null, 30000);
                Assert.Contains("Login ýa-da parol nädogry", Eng(f).LastError);
                // The profile's error follows the engine's, and User stays null because nothing
                // was saved.
                App.Until(() => p.LastError == Eng(f).LastError);
                Assert.Null(p.User);

                // AskAuth reopens the login dialog; its first text box still holds the user typed
                // before, although the profile saved none.
                App.Post(() => App.Call(f, "AskAuth", p, true));
                d = App.Dialog();
                Assert.Equal("user", App.On(() => App.All(d).OfType<TextBox>().First().Text));
                App.Answer(d, true, "user", "secret");
                // With the checkbox left as it is, the password is stored on the profile.
                Assert.Equal("secret", p.Pass);
                Power(f);
                App.Until(() => App.State(f) == VpnState.Connected, 30000);
                // A restart, as after a dropped connection, logs in again from the login file.
                var at = Eng(f).ConnectedAt;
                // Sends SIGUSR1 through the engine's Cmd. The wait ends on a new ConnectedAt or on
                // Off, and the assertion that follows rules out Off.
                App.Call(Eng(f), "Cmd", "signal SIGUSR1");
                App.Until(() => Eng(f).ConnectedAt != at || App.State(f) == VpnState.Off, 30000);
                Assert.Equal(VpnState.Connected, App.State(f));
                Power(f);
                Off(f);
                // After disconnecting, the login file in Paths.Run must be gone.
                Assert.False(File.Exists(Path.Combine(Paths.Run, "auth.txt")));
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void StopRightAfterStart_StartsNoOpenVpn()
        {
            // No window here: Stop follows Start at once on a bare engine.
            var e = new Engine();
            e.Start(App.Add("Quick"), null, null);
            e.Stop();
            App.Until(() => e.State == VpnState.Off);
            // Waits three more seconds so a late process start or state change would be caught;
            // the state must still be Off and proc must never have been set.
            System.Threading.Thread.Sleep(3000);
            Assert.Equal(VpnState.Off, e.State);
            Assert.Null(App.Get<Process>(e, "proc"));
        }

        [Fact]
        public void NoFreeAdapter_OneIsMadeAndTheConnectRetried_WithTheDriverAndDnsSettings()
        {
            // Removing the stub's adapters folder leaves no free adapter. The first attempt fails
            // with the in-use message, and the client creates an adapter with tapctl and retries.
            var adapters = Path.Combine(App.Stubs, "OpenVPN", "bin", "adapters");
            if (Directory.Exists(adapters)) Directory.Delete(adapters, true);
            // Both settings are reset to auto and true in finally for later tests.
            Settings.Set("driver", "wintun");
            Settings.Set("block_dns", false);
            var p = App.Add("Fresh");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                Power(f);
                App.Until(() => App.State(f) == VpnState.Connected, 30000);
                var log = App.Text(App.Get<TextBox>(f, "logBox"));
                // The log shows the options these settings produce: the wintun driver with DCO
                // disabled, and no --block-outside-dns since block_dns is off.
                Assert.Contains("--disable-dco --windows-driver wintun", log);
                Assert.DoesNotContain("--block-outside-dns", log);
                Assert.Contains("All wintun adapters on this system are currently in use or disabled", log);
                Assert.Contains("➕ tapctl create --hwid wintun", log);
                // Exactly one adapter file is made, so the retry creates no extra adapters.
                Assert.Single(Directory.GetFiles(adapters));
                Power(f);
                Off(f);
            }
            finally { App.Exit(f); Settings.Set("driver", "auto"); Settings.Set("block_dns", true); }
        }

        [Fact]
        public void UnknownServer_ShowsTheDnsErrorOnTheHintAndTheRow()
        {
            // nohost.invalid uses the reserved .invalid name, so resolution fails.
            var p = App.Add("Nowhere", "nohost.invalid");
            var f = App.Open();
            try
            {
                App.Select(f, p);
                Power(f);
                App.Until(() => p.LastError != null, 30000);
                Assert.Equal("Serwer adyny tapyp bolmady (DNS) 🌐", p.LastError);
                // The hint label shows the same error with a warning mark in front.
                Assert.Equal("⚠ " + p.LastError, App.On(() => App.Get<Label>(f, "lblHint").Text));
            }
            finally { App.Exit(f); }
        }

        [Fact]
        public void Autoconnect_ConnectsTheLastProfileAtStart()
        {
            var p = App.Add("Auto");
            Settings.Set("last", p.Id);
            // Saving the profile as last with autoconnect on makes the window connect it at start
            // with no click. Autoconnect is cleared in finally so later window tests do not
            // connect.
            Settings.Set("autoconnect", true);
            var f = App.Open();
            try
            {
                App.Until(() => App.State(f) == VpnState.Connected, 30000);
                Assert.Same(p, Eng(f).Current);
            }
            finally { Settings.Set("autoconnect", false); App.Exit(f); }
        }
    }
}
