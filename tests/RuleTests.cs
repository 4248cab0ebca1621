/*
 * Unit tests for the rules beneath the window: config sanitizing, management and output line
 * handling, byte and duration text, settings, config info and import links. Private engine methods
 * are reached through App.Call. Lines are fed one at a time, so state carries over between them as
 * in a live session.
 */
using System;
using Xunit;

namespace OvpnKlient.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Feeds each line to the engine's private OnMgmt in order and returns the same engine so
        /// calls can chain.
        /// </summary>
        static Engine Mgmt(Engine e, params string[] lines)
        {
            foreach (var l in lines) App.Call(e, "OnMgmt", l);
            return e;
        }

        [Fact]
        public void Sanitize_CommentsOutDirectivesTheClientGives_KeepsInlineBlocks()
        {
            // Worked case: CRLF becomes LF, and the indentation before auth-user-pass is dropped.
            // The --log and auth-user-pass lines are commented out with the client's mark. The log
            // line inside the ca block stays as it is, and a final newline is added.
            var s = (string)App.Call(typeof(Engine), "Sanitize", "client\r\n--log x.log\n  auth-user-pass creds.txt\n<ca>\nlog inside\n</ca>\nremote h 1");
            Assert.Equal("client\n# [OVPN Client] --log x.log\n# [OVPN Client] auth-user-pass creds.txt\n<ca>\nlog inside\n</ca>\nremote h 1\n", s);
        }

        [Fact]
        public void OnMgmt_MapsOpenVpnStates()
        {
            var e = Mgmt(new Engine(), ">STATE:1,RESOLVE,,,,,,");
            Assert.Equal(VpnState.Connecting, e.State);
            Assert.Equal("RESOLVE", e.Detail);
            // WAIT after RECONNECTING leaves the state at Reconnecting rather than moving it on;
            // the same holds for WAIT after EXITING below.
            Mgmt(e, ">STATE:1,RECONNECTING,ping-restart,,,,,", ">STATE:1,WAIT,,,,,,");
            Assert.Equal(VpnState.Reconnecting, e.State);
            Mgmt(e, ">STATE:1,ASSIGN_IP,,10.8.0.6,,,,");
            Assert.Equal(VpnState.Connecting, e.State);
            Mgmt(e, ">STATE:1,CONNECTED,SUCCESS,10.8.0.6,192.0.2.7,1194,,");
            Assert.Equal(VpnState.Connected, e.State);
            // From CONNECTED, the fourth field gives the local IP and the fifth gives the remote
            // one.
            Assert.Equal("10.8.0.6 192.0.2.7", e.LocalIp + " " + e.RemoteIp);
            Mgmt(e, ">STATE:1,EXITING,SIGTERM,,,,,", ">STATE:1,WAIT,,,,,,");
            Assert.Equal(VpnState.Stopping, e.State);
            Mgmt(e, ">FATAL:cannot open TUN");
            Assert.Equal("cannot open TUN", e.LastError);
            // A failed password answer replaces the earlier FATAL text with the login message.
            Mgmt(e, ">PASSWORD:Verification Failed: 'Auth'");
            Assert.Equal("Login ýa-da parol nädogry 🔑", e.LastError);
        }

        [Fact]
        public void OnMgmt_ByteCounts_FirstSetsTheBase_SpeedHasAFloorAndNoNegatives()
        {
            // The first count only sets the base, so there is no speed yet.
            var e = Mgmt(new Engine(), ">BYTECOUNT:1000,500");
            Assert.Equal(0, e.SpeedIn);
            // Bytes in rise by 1000, which the test expects as a speed of 5000. Bytes out fall
            // from 500 to 300, and speed out stays 0 rather than going negative.
            Mgmt(e, ">BYTECOUNT:2000,300");
            Assert.Equal(5000, e.SpeedIn);
            Assert.Equal(0, e.SpeedOut);
            Assert.Equal(2000, e.BytesIn);
        }

        /// <summary>
        /// Each known OpenVPN output line maps to a fixed message; an options error keeps OpenVPN's
        /// own text after its prefix.
        /// </summary>
        [Theory]
        [InlineData("TLS Error: TLS key negotiation failed to occur within 60 seconds", "Serwer jogap bermeýär (TLS) — internetiňizi ýa-da serweri barlaň 📡")]
        [InlineData("RESOLVE: Cannot resolve host address: x:1194 (No such host is known.)", "Serwer adyny tapyp bolmady (DNS) 🌐")]
        [InlineData("Options error: Unrecognized option or missing parameter(s) in profile.ovpn:3: bogus", "Konfigurasiýada ýalňyşlyk: Unrecognized option or missing parameter(s) in profile.ovpn:3: bogus")]
        [InlineData("VERIFY ERROR: depth=0, error=certificate has expired", "Sertifikat barlagy geçmedi 🔐")]
        [InlineData("Exiting due to fatal error", "OpenVPN ýalňyşlyk bilen ýapyldy — logy görüň 📜")]
        [InlineData("AUTH: Received control message: AUTH_FAILED", "Login ýa-da parol nädogry ýa-da hasap bloklanan 🔑")]
        public void OnOut_TellsErrorsInPlainWords(string line, string error)
        {
            var e = new Engine();
            App.Call(e, "OnOut", line);
            Assert.Equal(error, e.LastError);
        }

        [Fact]
        public void OnOut_NoFreeAdapter_PicksTheHardwareId_KeepsAnEarlierError()
        {
            var e = new Engine();
            // The driver named in the in-use line picks the hardware id: tap-windows6 maps to
            // root\tap0901, while ovpn-dco keeps its own name.
            App.Call(e, "OnOut", "All tap-windows6 adapters on this system are currently in use or disabled");
            Assert.Equal("root\\tap0901", App.Get<string>(e, "busyHwid"));
            Assert.Equal("Boş VPN adapter ýok", e.LastError);
            e = new Engine();
            App.Call(e, "OnOut", "TLS handshake failed");
            // An earlier TLS error is kept; the adapter line then only records busyHwid.
            App.Call(e, "OnOut", "All ovpn-dco adapters on this system are currently in use or disabled");
            Assert.Equal("ovpn-dco", App.Get<string>(e, "busyHwid"));
            Assert.StartsWith("Serwer jogap bermeýär", e.LastError);
        }

        [Fact]
        public void Util_DurAndBytes_AtTheirBoundaries()
        {
            // 307 s is 5 min 7 s, giving 0:05:07. A 25-hour span stays in hours rather than
            // rolling into days.
            Assert.Equal("0:05:07", Util.Dur(TimeSpan.FromSeconds(307)));
            Assert.Equal("25:00:00", Util.Dur(TimeSpan.FromHours(25)));
            // Worked: 1023 stays in bytes, 1024 is 1.0 KB and 1536 is 1.5 KB. 12900000/1048576 is
            // about 12.30, so 12.3 MB, and a gigabyte shows two decimals.
            Assert.Equal("0 B|1023 B|1.0 KB|1.5 KB|1.0 MB|12.3 MB|1.00 GB",
                string.Join("|", Array.ConvertAll(new long[] { 0, 1023, 1024, 1536, 1048576, 12900000, 1073741824 }, Util.Bytes)));
        }

        [Fact]
        public void Settings_DefaultsBoolsAndKeptValues()
        {
            Assert.Equal("def", Settings.Get("no_such_key", "def"));
            Assert.True(Settings.GetBool("no_such_key", true));
            Assert.False(Settings.Has("no_such_key"));
            // A bool written as false reads back false despite a true default. The string True
            // written next must survive App.Restart and read back as true.
            Settings.Set("t_flag", false);
            Assert.False(Settings.GetBool("t_flag", true));
            Settings.Set("t_flag", "True");
            App.Restart();
            Assert.True(Settings.GetBool("t_flag", false));
        }

        [Fact]
        public void OvpnInfo_DefaultsFirstRemoteAndLogin()
        {
            // With no port or proto given, 1194 and udp apply.
            var i = new OvpnInfo("client\nremote vpn.example\n");
            Assert.Equal("vpn.example:1194 udp False", i.Host + ":" + i.Port + " " + i.Proto + " " + i.NeedsAuth);
            // The global port and proto apply to the first remote, and the second remote is
            // ignored. An auth-user-pass inside the ca block does not count as a login directive.
            i = new OvpnInfo("proto tcp-client\nport 443\nremote a.example\nremote b.example 1195 udp\n<ca>\nauth-user-pass\n</ca>");
            Assert.Equal("a.example:443 tcp-client False", i.Host + ":" + i.Port + " " + i.Proto + " " + i.NeedsAuth);
            // The port and proto on the remote line override the global port.
            i = new OvpnInfo("port 443\nremote a.example 8443 tcp\nauth-user-pass\n");
            Assert.Equal("a.example:8443 tcp True", i.Host + ":" + i.Port + " " + i.Proto + " " + i.NeedsAuth);
        }

        [Fact]
        public void Normalize_StripsBomAndCrlf_RefusesTextWithoutRemote()
        {
            // The BOM and leading spaces go, CRLF becomes LF, and trailing blank lines are
            // dropped.
            Assert.Equal("client\nremote a 1", Sub.Normalize("\uFEFF  client\r\nremote a 1\r\n\r\n"));
            // A commented remote and remote-random do not count, so the text is refused with a
            // message naming remote.
            var ex = Assert.Throws<Exception>(() => Sub.Normalize("client\n# remote a 1\nremote-random"));
            Assert.Contains("remote", ex.Message);
        }

        [Fact]
        public void ParseAppLink_ReadsOnlyItsOwnForm()
        {
            string url, name;
            // The url parameter is percent-decoded in full, including its own query, and name is
            // decoded too.
            Assert.True(Sub.ParseAppLink("ovpnclient://import?url=https%3A%2F%2Fh.example%2Fs%3Fa%3D1%26b%3D2&name=My%20VPN", out url, out name));
            Assert.Equal("https://h.example/s?a=1&b=2 My VPN", url + " " + name);
            Assert.True(Sub.ParseAppLink("ovpnclient://import?url=https%3A%2F%2Fh.example", out url, out name));
            Assert.Null(name);
            // Other schemes, and a link with no url, are refused.
            Assert.False(Sub.ParseAppLink("https://h.example/s", out url, out name));
            Assert.False(Sub.ParseAppLink("ovpnclient://import?name=x", out url, out name));
        }
    }
}
