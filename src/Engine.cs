/*
 * Runs one OpenVPN 2.x process per profile and follows its progress. Start resets counters and
 * runs Launch on a background thread; Launch writes a filtered config and an optional credentials
 * file, starts openvpn.exe with a named exit event and a loopback management port, then connects
 * to that port and releases the hold. Process output goes to OnOut and management notifications go
 * to OnMgmt; both update State, addresses, byte counts, speeds and LastError and raise Changed or
 * LogLine. OnExit closes the management link, deletes the files, may add an adapter and relaunch
 * once, then returns to Off. Stop and StopAndWait set userStop, then escalate from the exit event
 * to SIGTERM to Kill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OvpnKlient
{
    /// <summary>
    /// Start launches only from Off. While in Stopping, OnMgmt ignores every state notification
    /// except RECONNECTING and EXITING.
    /// </summary>
    enum VpnState { Off, Connecting, Connected, Reconnecting, Stopping }

    /// OpenVPN-iň özi (OpenVPN 2.x). Jikme-jik log, statistika.
    class Engine
    {
        // ——————————————————————————————————————————————————————————————
        public VpnState State { get; private set; }
        /// <summary>
        /// The last OpenVPN state name or a marker such as START, STOP, ADAPTER, EXIT or ERROR, set
        /// together with State.
        /// </summary>
        public string Detail;
        /// <summary>
        /// Filled from the fourth and fifth fields of a CONNECTED state line and cleared on each
        /// Start.
        /// </summary>
        public string LocalIp, RemoteIp;
        public DateTime ConnectedAt;
        /// <summary>
        /// Cumulative counts taken as they stand from management BYTECOUNT lines, not summed here.
        /// </summary>
        public long BytesIn, BytesOut;
        public double SpeedIn, SpeedOut;   // baýt/s
        /// <summary>
        /// Holds the first message that explains a failure. Several OnOut branches only set it when
        /// it is still null, so an earlier, more specific cause is kept.
        /// </summary>
        public string LastError;

        /// <summary>
        /// Both events are raised on whichever thread made the change: the caller of Start or Stop,
        /// the launch thread, the process output threads or the management reader.
        /// </summary>
        public event Action<string> LogLine;
        public event Action Changed;

        /// <summary>
        /// Replaced under lk in Launch and read under lk in Stop.
        /// </summary>
        Process proc;
        EventWaitHandle exitEvt;   // --service: bu hadysa berlende OpenVPN ýapylýar
        TcpClient mgmt;
        StreamWriter mgmtW;
        string cfgPath, authPath;
        /// <summary>
        /// userStop separates a user's stop from a failure in OnExit and OnMgmt. adapterRetry
        /// allows only one adapter creation and relaunch per Start.
        /// </summary>
        bool userStop, adapterRetry;
        /// <summary>
        /// Set by OnOut to the hardware id of the adapter type that had no free instance; OnExit
        /// passes it to CreateAdapter.
        /// </summary>
        string busyHwid;
        long lastIn, lastOut;
        /// <summary>
        /// MinValue means no earlier BYTECOUNT sample, so the first sample sets counters but no
        /// speed.
        /// </summary>
        DateTime lastBc = DateTime.MinValue;
        /// <summary>
        /// Ring of the last 60 log lines, guarded by lk, read by LastLines.
        /// </summary>
        readonly List<string> tail = new List<string>();
        readonly object lk = new object();

        // ——————————————————————————————————————————————————————————————
        public static string OpenVpnExe()
        {
            try
            {
                // The 64-bit registry view is opened explicitly so the lookup sees the OpenVPN key
                // even from a 32-bit process.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                         .OpenSubKey(@"SOFTWARE\OpenVPN"))
                {
                    // The exe_path value is preferred. Otherwise the key's default value is taken
                    // as the install folder and bin\openvpn.exe under it is tried.
                    var p = k?.GetValue("exe_path") as string;
                    if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                    var h = k?.GetValue("") as string;
                    if (!string.IsNullOrEmpty(h) && File.Exists(Path.Combine(h, "bin", "openvpn.exe"))) return Path.Combine(h, "bin", "openvpn.exe");
                }
            }
            catch { }
            // Registry errors fall through to these paths: Program Files, with ProgramW6432 giving
            // the 64-bit folder when set, then an openvpn folder beside the application.
            string[] cand = {
                Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             "OpenVPN", "bin", "openvpn.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn", "bin", "openvpn.exe")
            };
            foreach (var c in cand) if (File.Exists(c)) return c;
            return null;
        }

        public static string OpenVpnVersion()
        {
            var exe = OpenVpnExe();
            if (exe == null) return null;
            try
            {
                var psi = new ProcessStartInfo(exe, "--version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    // Only the first output line is read. Its second space-separated word is
                    // returned, or the whole line when it has no space; any failure gives "?".
                    var line = p.StandardOutput.ReadLine() ?? "";
                    p.WaitForExit(3000);
                    var parts = line.Split(' ');
                    return parts.Length > 1 ? parts[1] : line;
                }
            }
            catch { return "?"; }
        }

        void Log(string s)
        {
            // Once a 61st line is added the oldest is removed, so tail never holds more than 60
            // lines.
            lock (lk) { tail.Add(s); if (tail.Count > 60) tail.RemoveAt(0); }
            var h = LogLine; if (h != null) h(s);
        }
        void Fire() { var h = Changed; if (h != null) h(); }

        void SetState(VpnState s, string detail)
        {
            State = s; Detail = detail; Fire();
        }

        // ——————————————————————————————————————————————————————————————
        string authUser, authPass;
        public Profile Current;

        /// <summary>
        /// Credentials are stored before the state check, so a call made while a session is active
        /// changes what a later StartAgainKeepRetry relaunch would write.
        /// </summary>
        public void Start(Profile p, string user, string pass)
        {
            authUser = user; authPass = pass;
            if (State != VpnState.Off) return;

            // Counters, addresses, errors and the log tail are cleared here, before Launch runs,
            // so subscribers to the Connecting change see a fresh session.
            Current = p;
            LastError = null;
            userStop = false;
            adapterRetry = false;
            BytesIn = BytesOut = 0; SpeedIn = SpeedOut = 0;
            LocalIp = RemoteIp = null;
            lock (lk) tail.Clear();
            SetState(VpnState.Connecting, "START");

            var th = new Thread(() => Launch());
            th.IsBackground = true; th.Name = "ovpn-launch";
            th.Start();
        }

        /// Konfigurasiýadan aýrylýan direktiwalar (olary klient özi berýär ýa-da olar Windows-da gerek däl)
        static readonly HashSet<string> Drop = new HashSet<string> {
            "user", "group", "daemon", "log", "log-append", "management", "management-hold",
            "management-query-passwords", "management-client", "up", "down", "route-up",
            "route-pre-down", "script-security", "chroot", "plugin", "service", "auth-user-pass",
            "writepid", "cd", "syslog", "iproute", "ipchange", "tls-verify", "learn-address",
            "dev-node", "client-connect", "client-disconnect", "auth-user-pass-verify",
            "windows-driver", "status", "askpass"
        };

        /// <summary>
        /// Inline blocks are copied unchanged: a line starting with "&lt;" but not "&lt;/" opens a
        /// block, and every line up to and including the next one starting with "&lt;/" is passed
        /// through. Other lines are checked on their first word, with a leading "--" removed. For
        /// example "--user nobody" and "user nobody" both become "# [OVPN Client] " followed by the
        /// trimmed line, while unlisted lines keep their original spacing.
        /// </summary>
        static string Sanitize(string cfg)
        {
            var sb = new StringBuilder();
            bool inBlock = false;
            foreach (var raw in cfg.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (inBlock)
                {
                    sb.Append(raw).Append('\n');
                    if (line.StartsWith("</")) inBlock = false;
                    continue;
                }
                if (line.StartsWith("<") && !line.StartsWith("</"))
                {
                    inBlock = true; sb.Append(raw).Append('\n'); continue;
                }
                var key = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                if (key.StartsWith("--")) key = key.Substring(2);
                if (Drop.Contains(key)) sb.Append("# [OVPN Client] ").Append(line).Append('\n');
                else sb.Append(raw).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused loopback port, which is read back and
        /// released so OpenVPN can bind it for --management.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Wraps a path in double quotes so paths with spaces stay one command-line argument.
        /// </summary>
        static string Q(string s) { return "\"" + s + "\""; }

        /// <summary>
        /// Runs on a background thread from Start or StartAgainKeepRetry. Errors before the process
        /// starts go to Fail, and after it starts OnExit handles the end.
        /// </summary>
        void Launch()
        {
            try
            {
                var exe = OpenVpnExe();
                if (exe == null) { Fail(Lang.T("OpenVPN tapylmady. Programmany täzeden gurnaň (gurnaýjy OpenVPN-i hem goýýar).", "OpenVPN не найден. Переустановите приложение (установщик ставит и OpenVPN).")); return; }

                var c = Current; var info = c.Info;
                var dir = Paths.Run;
                cfgPath = Path.Combine(dir, "profile.ovpn");
                File.WriteAllText(cfgPath, Sanitize(c.Config), new UTF8Encoding(false));
                authPath = null;
                if (info.NeedsAuth)
                {
                    authPath = Path.Combine(dir, "auth.txt");
                    File.WriteAllText(authPath, authUser + "\n" + authPass + "\n", new UTF8Encoding(false));
                }

                int port = FreePort();
                // The process id plus the tick count keeps the event name distinct across clients
                // and relaunches; OpenVPN receives the same name through --service.
                string evName = "OVPNKlient_exit_" + Process.GetCurrentProcess().Id + "_" + Environment.TickCount;
                exitEvt = new EventWaitHandle(false, EventResetMode.ManualReset, evName);

                var sb = new StringBuilder();
                sb.Append("--service ").Append(evName).Append(" 0");
                sb.Append(" --config ").Append(Q(cfgPath));
                sb.Append(" --management 127.0.0.1 ").Append(port);
                sb.Append(" --management-hold");
                sb.Append(" --setenv IV_GUI_VER ").Append(Q("OVPN-Client-Windows 1.1"));
                sb.Append(" --verb 3");
                // --auth-nocache keeps OpenVPN from holding the credentials in memory, which is
                // why the file must stay on disk until exit.
                if (authPath != null) sb.Append(" --auth-user-pass ").Append(Q(authPath)).Append(" --auth-nocache");
                if (Settings.GetBool("block_dns", true)) sb.Append(" --block-outside-dns");

                // Tunel drayveri: «auto» — OpenVPN özi saýlaýar
                string driver = Settings.Get("driver", "auto");
                // "wintun" and "tap" also turn off DCO so the named driver is really used. "auto"
                // and any unknown value add no driver option.
                if (driver == "wintun") sb.Append(" --disable-dco --windows-driver wintun");
                else if (driver == "tap") sb.Append(" --disable-dco --windows-driver tap-windows6");
                else if (driver == "dco") sb.Append(" --windows-driver ovpn-dco");

                // In the logged command line the credentials path is replaced by "auth.txt". With
                // no credentials file the search string "\0" never matches, so the line is logged
                // unchanged.
                Log("▶ " + Path.GetFileName(exe) + " " + sb.ToString().Replace(authPath ?? "\0", "auth.txt"));

                var psi = new ProcessStartInfo(exe, sb.ToString())
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = dir
                };
                busyHwid = null;
                // Stop reads proc under the same lock: a Stop that came before this point ends the
                // launch here, through the same cleanup as an exit, and OpenVPN is not started.
                lock (lk)
                {
                    if (proc != null) proc.Dispose();
                    proc = null;
                    if (userStop) { OnExit(); return; }
                    proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                    proc.OutputDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                    proc.ErrorDataReceived += (s, e) => { if (e.Data != null) OnOut(e.Data); };
                    proc.Exited += (s, e) => OnExit();
                    proc.Start();
                }
                // Asynchronous reads are started outside the lock. Each line from stdout or stderr
                // goes through OnOut.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // --- management-maşyna birigýäris ---
                var dl = DateTime.Now.AddSeconds(15);
                // Retries every 200 ms for up to 15 seconds and gives up early if OpenVPN has
                // already exited. On timeout Launch returns quietly and Exited still drives
                // OnExit.
                while (DateTime.Now < dl && !proc.HasExited)
                {
                    var tc = new TcpClient();
                    try { tc.Connect(IPAddress.Loopback, port); mgmt = tc; break; }
                    catch { tc.Close(); Thread.Sleep(200); }
                }
                if (mgmt == null) return;

                var ns = mgmt.GetStream();
                mgmtW = new StreamWriter(ns, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                var rd = new Thread(() => MgmtRead(ns));
                rd.IsBackground = true; rd.Name = "ovpn-mgmt"; rd.Start();

                // Because of --management-hold OpenVPN waits for "hold release", so state and
                // byte-count notifications are enabled before any connection state can be sent.
                // "hold off" clears the hold flag so later restarts do not wait again.
                Cmd("state on");
                Cmd("bytecount 1");
                Cmd("hold off");
                Cmd("hold release");
            }
            catch (Exception ex) { Fail(ex.Message); }
        }

        /// <summary>
        /// Does nothing while mgmtW is null, that is before the management link exists or after
        /// OnExit; write errors are swallowed.
        /// </summary>
        void Cmd(string c)
        {
            try { var w = mgmtW; if (w != null) w.WriteLine(c); }
            catch { }
        }

        /// <summary>
        /// Runs on its own background thread and ends when the stream closes, as OnExit does by
        /// closing mgmt, or when a read throws.
        /// </summary>
        void MgmtRead(NetworkStream ns)
        {
            try
            {
                var sr = new StreamReader(ns, Encoding.UTF8);
                string line;
                while ((line = sr.ReadLine()) != null) OnMgmt(line);
            }
            catch { }
        }

        void OnMgmt(string l)
        {
            // >STATE:1784358000,CONNECTED,SUCCESS,10.8.0.2,1.2.3.4,,,,
            if (l.StartsWith(">STATE:"))
            {
                // The text after ">STATE:" is split on commas: field 1 is the state name, field 2
                // a reason or result, fields 3 and 4 the local and remote addresses.
                var p = l.Substring(7).Split(',');
                string name = p.Length > 1 ? p[1] : "";
                if (name == "CONNECTED")
                {
                    LocalIp = p.Length > 3 ? p[3] : null;
                    RemoteIp = p.Length > 4 ? p[4] : null;
                    // A result other than SUCCESS still counts as connected but is logged as a
                    // warning.
                    if (p.Length > 2 && p[2] != "SUCCESS") Log("⚠ " + p[2]);
                    ConnectedAt = DateTime.Now;
                    // The credentials file stays until OpenVPN exits: with --auth-nocache a
                    // reconnect reads it again.
                    // Byte counting is requested again once connected so traffic figures keep
                    // flowing after the tunnel comes up.
                    Cmd("bytecount 1");
                    SetState(VpnState.Connected, name);
                }
                else if (name == "RECONNECTING")
                {
                    // During a user stop OpenVPN's own reconnect is shown as Stopping, not
                    // Reconnecting.
                    SetState(userStop ? VpnState.Stopping : VpnState.Reconnecting, p.Length > 2 ? p[2] : name);
                }
                else if (name == "EXITING")
                {
                    SetState(VpnState.Stopping, name);
                }
                else if (State != VpnState.Stopping)
                {
                    // Intermediate states keep the engine in Reconnecting until ASSIGN_IP, after
                    // which it shows Connecting as on a first connect.
                    if (State != VpnState.Reconnecting || name == "ASSIGN_IP")
                        SetState(VpnState.Connecting, name);
                    else
                        SetState(VpnState.Reconnecting, name);
                }
            }
            else if (l.StartsWith(">BYTECOUNT:"))
            {
                var p = l.Substring(11).Split(',');
                // Speed is the change since the previous sample divided by elapsed seconds, with
                // at least 0.2 s used: 1000 then 3000 bytes 2 s apart gives 1000 B/s, and 100
                // extra bytes only 0.05 s apart gives 500 B/s, not 2000. Negative deltas show as
                // 0.
                if (p.Length >= 2 && long.TryParse(p[0], out long inB) && long.TryParse(p[1], out long outB))
                {
                    var now = DateTime.Now;
                    if (lastBc != DateTime.MinValue)
                    {
                        double dt = Math.Max(0.2, (now - lastBc).TotalSeconds);
                        SpeedIn = Math.Max(0, (inB - lastIn) / dt);
                        SpeedOut = Math.Max(0, (outB - lastOut) / dt);
                    }
                    lastBc = now; lastIn = inB; lastOut = outB;
                    BytesIn = inB; BytesOut = outB;
                    Fire();
                }
            }
            else if (l.StartsWith(">FATAL:"))
            {
                LastError = l.Substring(7);
                Log("✖ " + LastError);
            }
            else if (l.StartsWith(">PASSWORD:") && l.Contains("Verification Failed"))
            {
                LastError = Lang.T("Login ýa-da parol nädogry 🔑", "Неверный логин или пароль 🔑");
            }
        }

        /// <summary>
        /// Every line is logged first. The lowercased copy then drives message matching, and the
        /// first matching branch sets LastError.
        /// </summary>
        void OnOut(string l)
        {
            Log(l);
            string u = l.ToLowerInvariant();
            if (l.Contains("AUTH_FAILED"))
            {
                LastError = Lang.T("Login ýa-da parol nädogry ýa-da hasap bloklanan 🔑", "Неверный логин/пароль или аккаунт заблокирован 🔑");
                // After an authentication failure OpenVPN is told through management to exit
                // instead of retrying with the same credentials.
                Cmd("signal SIGTERM");
                return;
            }
            if (u.Contains("adapters on this system are currently in use or disabled")
                || u.Contains("there are no tap-windows") || u.Contains("no wintun adapters") || u.Contains("no ovpn-dco adapters"))
            {
                // The line's text picks the adapter type: "dco" means ovpn-dco, "wintun" means
                // wintun, anything else the TAP hardware id.
                busyHwid = u.Contains("dco") ? "ovpn-dco" : u.Contains("wintun") ? "wintun" : "root\\tap0901";
                if (LastError == null) LastError = Lang.T("Boş VPN adapter ýok", "Нет свободного VPN-адаптера");
            }
            else if (u.Contains("tls key negotiation failed") || u.Contains("tls handshake failed"))
            {
                LastError = Lang.T("Serwer jogap bermeýär (TLS) — internetiňizi ýa-da serweri barlaň 📡", "Сервер не отвечает (TLS) — проверьте интернет или сервер 📡");
            }
            else if (u.Contains("cannot resolve host") || u.Contains("resolve: cannot"))
            {
                LastError = Lang.T("Serwer adyny tapyp bolmady (DNS) 🌐", "Не удалось найти адрес сервера (DNS) 🌐");
            }
            else if (u.Contains("options error"))
            {
                // Skips the 13 characters of "options error" plus the one after them, usually a
                // colon. "Options error: bad line" gives the text "bad line". The lowercased copy
                // has the same length as the original line, so its index is valid there.
                LastError = Lang.T("Konfigurasiýada ýalňyşlyk: ", "Ошибка в конфигурации: ") + l.Substring(u.IndexOf("options error") + 14).Trim();
            }
            else if (u.Contains("certificate verify failed") || u.Contains("verify error"))
            {
                LastError = Lang.T("Sertifikat barlagy geçmedi 🔐", "Проверка сертификата не пройдена 🔐");
            }
            else if (u.Contains("exiting due to fatal error") && LastError == null)
            {
                LastError = Lang.T("OpenVPN ýalňyşlyk bilen ýapyldy — logy görüň 📜", "OpenVPN завершился с ошибкой — смотрите лог 📜");
            }
        }

        /// <summary>
        /// Raised by Process.Exited, or called directly by Launch when a stop came first. The
        /// management link, the credentials and config files and the exit event are released before
        /// the final state is chosen.
        /// </summary>
        void OnExit()
        {
            int code = -1; try { code = proc.ExitCode; } catch { }
            Log("■ OpenVPN exit " + code);
            try { var tc = mgmt; if (tc != null) tc.Close(); } catch { }
            mgmt = null; mgmtW = null;
            DeleteAuth();
            try { if (cfgPath != null) File.Delete(cfgPath); } catch { }
            try { var ev = exitEvt; if (ev != null) ev.Dispose(); } catch { }
            exitEvt = null;

            // boş adapter ýok bolsa, bir gezek täze adapter döredip gaýtadan synanyşýarys
            if (!userStop && busyHwid != null && !adapterRetry)
            {
                // Set before the attempt, so even a failed tapctl run is not repeated. Start
                // clears it again, but StartAgainKeepRetry does not.
                adapterRetry = true;
                if (CreateAdapter(busyHwid))
                {
                    LastError = null;
                    // State is set without raising Changed because StartAgainKeepRetry raises it
                    // at once with Connecting.
                    State = VpnState.Off;
                    StartAgainKeepRetry();
                    return;
                }
            }

            // An unexplained exit before reaching Connected gets a generic message. A user stop
            // always ends with no error.
            if (!userStop && LastError == null && State != VpnState.Connected)
                LastError = Lang.T("Birikme kesildi — logy görüň 📜", "Соединение прервано — смотрите лог 📜");
            if (userStop) LastError = null;

            SetState(VpnState.Off, "EXIT");
        }

        void StartAgainKeepRetry()
        {
            SetState(VpnState.Connecting, "ADAPTER");
            var th = new Thread(() => Launch()); th.IsBackground = true; th.Start();
        }

        /// <summary>tapctl arkaly täze VPN adapter döredýär.</summary>
        bool CreateAdapter(string hwid)
        {
            try
            {
                // tapctl.exe is looked for next to openvpn.exe. The adapter name gets the hardware
                // id without "root\" and the current time, so repeated creations get different
                // names.
                var tapctl = Path.Combine(Path.GetDirectoryName(OpenVpnExe()), "tapctl.exe");
                if (!File.Exists(tapctl)) return false;
                Log("➕ tapctl create --hwid " + hwid);
                var psi = new ProcessStartInfo(tapctl, "create --hwid " + hwid + " --name \"OVPN Client " + hwid.Replace("root\\", "") + " " + DateTime.Now.ToString("HHmmss") + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var p = Process.Start(psi))
                {
                    // Both streams are read to the end before waiting, so the wait only starts
                    // after tapctl has closed its output. Exit code 0 is taken as success.
                    string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(30000);
                    if (o.Trim().Length > 0) Log(o.Trim());
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex) { Log("tapctl: " + ex.Message); return false; }
        }

        void DeleteAuth()
        {
            try { if (authPath != null && File.Exists(authPath)) File.Delete(authPath); } catch { }
        }

        /// <summary>
        /// Used only before OpenVPN runs or when starting it throws, so no OnExit cleanup follows.
        /// State goes straight to Off with Detail ERROR.
        /// </summary>
        void Fail(string msg)
        {
            LastError = msg; Log("✖ " + msg);
            State = VpnState.Off; Detail = "ERROR"; Fire();
        }

        /// <summary>
        /// Synchronous stop for callers that must wait for the process to end: up to ms for the
        /// exit event, then SIGTERM and 2 more seconds, then Kill. State is left to OnExit.
        /// </summary>
        public void StopAndWait(int ms)
        {
            if (State == VpnState.Off) return;
            userStop = true;
            try
            {
                var ev = exitEvt;
                if (ev != null) ev.Set();
                if (proc != null && !proc.WaitForExit(ms))
                {
                    Cmd("signal SIGTERM");
                    if (!proc.WaitForExit(2000)) proc.Kill();
                }
            }
            catch { }
        }

        // ——————————————————————————————————————————————————————————————
        public void Stop()
        {
            if (State == VpnState.Off) return;
            userStop = true;
            SetState(VpnState.Stopping, "STOP");
            // Stop returns at once. The wait, at most 6 seconds on the event and 4 after SIGTERM,
            // runs on a background thread.
            Process p; lock (lk) p = proc;
            var th = new Thread(() =>
            {
                try
                {
                    var ev = exitEvt; if (ev != null) ev.Set();
                    // OpenVPN is first given time to exit on the event, then asked through
                    // management, and killed only as a last step. Without a process yet, Launch
                    // sees userStop and sets Off itself.
                    if (p != null && !p.WaitForExit(6000))
                    {
                        Cmd("signal SIGTERM");
                        if (!p.WaitForExit(4000)) p.Kill();
                    }
                }
                catch { }
            });
            th.IsBackground = true; th.Start();
        }

        /// <summary>
        /// Returns up to n of the newest lines joined with newlines; with 60 lines held and n = 10,
        /// the first 50 are skipped.
        /// </summary>
        public string LastLines(int n)
        {
            lock (lk) return string.Join("\n", tail.Skip(Math.Max(0, tail.Count - n)));
        }
    }
}
