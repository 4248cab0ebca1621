using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OvpnKlient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OvpnKlient.Tests
{
    /// One UI thread for all tests; data in a temporary folder; OpenVPN is the stand-in in stubs/bin.
    static class App
    {
        public static readonly string Root, Stubs, Data;
        static readonly Control host;
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static App()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "OvpnKlient.sln"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            Stubs = Path.Combine(Root, "stubs", "bin");
            Data = Temp();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Data);
            Environment.SetEnvironmentVariable("ProgramW6432", Stubs);
            var ready = new ManualResetEvent(false);
            Control h = null;
            var t = new Thread(() => { h = new Control(); h.CreateControl(); var _ = h.Handle; ready.Set(); Application.Run(); });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The window thread ends without setting ready when the display cannot be opened.
            Assert.True(ready.WaitOne(30000), "the UI thread did not start (no X display?)");
            host = h;
            Settings.Set("lang", "tm");
            Lang.Apply();
        }

        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "ovpn-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void On(Action a) { host.Invoke(a); }
        public static T On<T>(Func<T> f) { return (T)host.Invoke(f); }
        public static void Post(Action a) { host.BeginInvoke(a); }

        public static MainForm Open(params string[] args)
        {
            // Shown may open the language dialog at once, so the window is shown by a posted call.
            var f = On(() => new MainForm(args));
            Post(() => f.Show());
            Until(() => On(() => f.Visible || Get<bool>(f, "started")));
            return f;
        }

        public static void Exit(MainForm f) { On(() => { if (!f.IsDisposed) Call(f, "ExitApp"); }); }

        /// Waits for a modal dialog, then answers it: text boxes get the values, OK or Cancel is pressed.
        public static Form Dialog(int ms = 20000)
        {
            Form d = null;
            Until(() => (d = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal))) != null, ms);
            return d;
        }

        public static string Text(Control c) { return On(() => string.Join("\n", All(c).Select(x => x.Text))); }

        public static void Answer(Form d, bool ok, params string[] values)
        {
            On(() =>
            {
                var boxes = All(d).OfType<TextBox>().ToList();
                for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
                ((Button)(ok ? d.AcceptButton : d.CancelButton)).PerformClick();
            });
            Until(() => On(() => d.IsDisposed), 5000);
        }

        public static IEnumerable<Control> All(Control c)
        {
            yield return c;
            foreach (Control k in c.Controls) foreach (var x in All(k)) yield return x;
        }

        public static void Until(Func<bool> ok, int ms = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!ok()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(100); }
        }

        public static T Get<T>(object o, string name)
        {
            var t = o as Type ?? o.GetType();
            var f = t.GetField(name, Any);
            return (T)(f != null ? f.GetValue(o is Type ? null : o) : t.GetProperty(name, Any).GetValue(o is Type ? null : o));
        }

        public static object Call(object o, string name, params object[] a)
        {
            var t = o as Type ?? o.GetType();
            return t.GetMethod(name, Any).Invoke(o is Type ? null : o, a);
        }

        public static void Click(MainForm f, string button) { Post(() => Get<Button>(f, button).PerformClick()); }

        public static Profile Add(string name, string host = "localhost", string extra = "", string sub = null)
        {
            return Store.Add(name, Cfg(host, extra), sub);
        }

        public static string Cfg(string host, string extra = "")
        {
            return "client\ndev tun\nremote " + host + " 1194 udp\n" + extra + "<ca>\nCERT\n</ca>";
        }

        /// Selects the profile in the window's list, as a click on its row does.
        public static void Select(MainForm f, Profile p) { On(() => Get<ListBox>(f, "list").SelectedItem = p); }

        public static VpnState State(MainForm f) { return Get<Engine>(f, "eng").State; }

        /// Forgets what was loaded, as a new start of the program does.
        public static void Restart()
        {
            typeof(Settings).GetField("map", Any).SetValue(null, null);
            typeof(Store).GetField("all", Any).SetValue(null, null);
            Lang.Apply();
        }
    }

    /// A subscription server on 127.0.0.1: each path answers with its status, body and file name.
    class Server : IDisposable
    {
        readonly HttpListener l = new HttpListener();
        public readonly Dictionary<string, Tuple<int, string, string>> Pages = new Dictionary<string, Tuple<int, string, string>>();
        public readonly string Url;

        public Server()
        {
            var tl = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int port = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            l.Prefixes.Add(Url);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = l.GetContext();
                        Tuple<int, string, string> p;
                        lock (Pages) if (!Pages.TryGetValue(c.Request.Url.AbsolutePath, out p)) p = Tuple.Create(404, "not found", (string)null);
                        c.Response.StatusCode = p.Item1;
                        if (p.Item3 != null) c.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + p.Item3 + "\"");
                        var b = Encoding.UTF8.GetBytes(p.Item2);
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public string Serve(string path, string body, string file = null, int status = 200)
        {
            lock (Pages) Pages[path] = Tuple.Create(status, body, file);
            return Url.TrimEnd('/') + path;
        }

        public void Dispose() { l.Close(); }
    }
}
