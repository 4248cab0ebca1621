// Stand-in for OpenVPN 2.x for Windows (openvpn.exe): no tunnel and no traffic. It takes the
// options the client passes, needs an adapter file made by the tapctl stand-in, serves the
// management interface on a loopback port and plays the connect sequence with byte counters of
// its own. It never sends anything to the config's remote or any other non-loopback address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

static class OpenVpn
{
    const string Version = "2.6.14";
    static readonly object wl = new object();
    static StreamWriter mgmt;
    static Socket client;
    static int code;
    static Dictionary<string, List<string>> opt;
    static int bytecount;
    static bool released;
    static int session;

    static int Main(string[] args)
    {
        if (args.Contains("--version"))
        {
            Console.WriteLine("OpenVPN " + Version + " x86_64-stand-in [no tunnel]");
            Console.WriteLine("Stand-in for OpenVPN for Windows");
            return 0;
        }
        opt = Parse(args);
        Log("OpenVPN " + Version + " x86_64-stand-in [no tunnel]");
        var cfg = Arg("config", 0);
        if (cfg == null || !File.Exists(cfg)) return Fatal("Options error: cannot open configuration file: " + cfg);

        // The driver decides which adapter kind a launch needs; without --windows-driver it is ovpn-dco.
        var driver = Arg("windows-driver", 0) ?? "ovpn-dco";
        var hwid = driver == "tap-windows6" ? "root\\tap0901" : driver;
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adapters");
        if (!Directory.Exists(dir) || !Directory.GetFiles(dir).Any(f => File.ReadLines(f).FirstOrDefault() == hwid))
            return Fatal("All " + driver + " adapters on this system are currently in use or disabled");

        var m = opt.ContainsKey("management") ? opt["management"] : null;
        IPAddress mip; int port;
        if (m == null || m.Count < 2 || !IPAddress.TryParse(m[0], out mip) || !IPAddress.IsLoopback(mip) || !int.TryParse(m[1], out port))
            return Fatal("Options error: this stand-in needs --management 127.0.0.1 PORT");
        var l = new TcpListener(mip, port);
        l.Start();
        Log("MANAGEMENT: TCP Socket listening on [AF_INET]" + mip + ":" + port);
        var until = DateTime.Now.AddSeconds(30);
        while (!l.Pending()) { if (DateTime.Now > until) return Fatal("MANAGEMENT: no client connected"); Thread.Sleep(50); }
        var c = l.AcceptTcpClient();
        l.Stop();
        client = c.Client;
        Log("MANAGEMENT: Client connected from [AF_INET]" + c.Client.RemoteEndPoint);
        var ns = c.GetStream();
        mgmt = new StreamWriter(ns) { NewLine = "\r\n", AutoFlush = true };
        Send(">INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info");
        if (opt.ContainsKey("management-hold")) Send(">HOLD:Waiting for hold release:0");
        else Release();

        var rd = new StreamReader(ns);
        string line;
        while ((line = ReadLine(rd)) != null)
        {
            var w = line.Trim().Split(' ');
            if (w[0] == "state") Send("SUCCESS: real-time state notification set to " + (w.Length > 1 ? w[1].ToUpper() : "ON"));
            else if (w[0] == "bytecount" && w.Length > 1 && int.TryParse(w[1], out bytecount)) Send("SUCCESS: bytecount interval changed");
            else if (line.Trim() == "hold off") Send("SUCCESS: hold flag set to OFF");
            else if (line.Trim() == "hold release") { Send("SUCCESS: hold release succeeded"); Release(); }
            else if (line.Trim() == "signal SIGTERM")
            {
                Send("SUCCESS: signal SIGTERM thrown");
                Log("SIGTERM[hard,] received, process exiting");
                State("EXITING", "SIGTERM", "");
                return 0;
            }
            else if (line.Trim() == "signal SIGUSR1")
            {
                // A restart, as after a dropped connection: the connect sequence runs again.
                Send("SUCCESS: signal SIGUSR1 thrown");
                Log("SIGUSR1[hard,] received, process restarting");
                State("RECONNECTING", "SIGUSR1", "");
                new Thread(Connect) { IsBackground = true }.Start();
            }
            else Send("ERROR: unknown command, enter 'help' for more options");
        }
        // Unlike OpenVPN, the stand-in does not outlive the client that drives it. A fatal error
        // on the connect thread also ends here, by closing the management connection.
        if (code == 0) Log("MANAGEMENT: Client disconnected, stand-in exiting");
        return code;
    }

    static string ReadLine(StreamReader rd)
    {
        try { return rd.ReadLine(); }
        catch (IOException) { return null; }
    }

    static void Release()
    {
        if (released) return;
        released = true;
        new Thread(Connect) { IsBackground = true }.Start();
    }

    static void Connect()
    {
        int me = Interlocked.Increment(ref session);
        var remote = File.ReadAllLines(Arg("config", 0)).Select(s => s.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                         .FirstOrDefault(w => w.Length > 1 && (w[0] == "remote" || w[0] == "--remote"));
        if (remote == null) { Fatal("Options error: No remote specified"); return; }
        string host = remote[1], rport = remote.Length > 2 ? remote[2] : "1194";
        State("RESOLVE", "", "");
        IPAddress ip;
        if (!IPAddress.TryParse(host, out ip))
        {
            try { ip = Dns.GetHostAddresses(host).First(); }
            catch (Exception) { Fatal("RESOLVE: Cannot resolve host address: " + host + ":" + rport + " (No such host is known.)"); return; }
        }
        Step("WAIT", "");
        Step("AUTH", "");
        var auth = Arg("auth-user-pass", 0);
        if (auth != null)
        {
            // The login file is read on each connect, as OpenVPN does with --auth-nocache,
            // which the client always passes.
            var a = File.Exists(auth) ? File.ReadAllLines(auth) : new string[0];
            // Nothing is sent to a server here; a login file counts as accepted when its first two
            // lines are not blank, where OpenVPN leaves that decision to the server.
            if (a.Length < 2 || a[0].Trim().Length == 0 || a[1].Trim().Length == 0)
            {
                Log("AUTH: Received control message: AUTH_FAILED");
                Send(">PASSWORD:Verification Failed: 'Auth'");
                Log("SIGTERM[soft,auth-failure] received, process exiting");
                State("EXITING", "auth-failure", "");
                End();
                return;
            }
        }
        Step("GET_CONFIG", "");
        string local = "10.8.0." + (2 + System.Diagnostics.Process.GetCurrentProcess().Id % 250);
        Step("ASSIGN_IP", local);
        Step("ADD_ROUTES", "");
        State("CONNECTED", "SUCCESS", local + "," + ip + "," + rport + ",,");
        Log("Initialization Sequence Completed");

        // Counters of the stand-in's own: each report adds a little traffic in both directions.
        var rnd = new Random();
        long bin = 0, bout = 0;
        while (me == session)
        {
            int n = bytecount;
            Thread.Sleep(n > 0 ? n * 1000 : 500);
            if (n <= 0) continue;
            bin += rnd.Next(2000, 60000);
            bout += rnd.Next(500, 15000);
            Send(">BYTECOUNT:" + bin + "," + bout);
        }
    }

    static void Step(string name, string ip)
    {
        Thread.Sleep(200);
        State(name, "", ip);
    }

    static void State(string name, string detail, string rest)
    {
        Send(">STATE:" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "," + name + "," + detail + "," + rest);
    }

    static void Send(string s)
    {
        lock (wl) { try { if (mgmt != null) mgmt.WriteLine(s); } catch { } }
    }

    static void Log(string s)
    {
        lock (wl) Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s);
    }

    static int Fatal(string s)
    {
        Log(s);
        Log("Exiting due to fatal error");
        End();
        return 1;
    }

    /// Ends the process through Main: the management connection is closed, so its read loop stops.
    static void End()
    {
        code = 1;
        try { if (client != null) client.Shutdown(SocketShutdown.Both); } catch { }
    }

    static string Arg(string name, int i)
    {
        List<string> v;
        return opt.TryGetValue(name, out v) && v.Count > i ? v[i] : null;
    }

    static Dictionary<string, List<string>> Parse(string[] args)
    {
        var d = new Dictionary<string, List<string>>();
        List<string> cur = null;
        foreach (var a in args)
        {
            if (a.StartsWith("--")) d[a.Substring(2)] = cur = new List<string>();
            else if (cur != null) cur.Add(a);
        }
        return d;
    }
}
