using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OvpnKlient
{
    /// Maglumat bukjalary; ýok bolsa döredilýär.
    static class Paths
    {
        /// Sazlamalar we profiller: ulanyjynyň programma maglumatlary + "OVPN Client".
        public static string Data { get { return Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OVPN Client")); } }

        /// OpenVPN üçin profile.ovpn we auth.txt şu ýere ýazylýar.
        public static string Run { get { return Dir(Path.Combine(Data, "run")); } }

        static string Dir(string d) { Directory.CreateDirectory(d); return d; }
    }

    /// Sazlamalar: maglumat bukjasyndaky settings.txt faýlynda "açar=baha" setirleri.
    static class Settings
    {
        static Dictionary<string, string> map;
        static readonly object lk = new object();

        static string FilePath { get { return Path.Combine(Paths.Data, "settings.txt"); } }

        static Dictionary<string, string> Map
        {
            get
            {
                if (map == null)
                {
                    var m = new Dictionary<string, string>();
                    try
                    {
                        if (File.Exists(FilePath))
                            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                            {
                                int i = line.IndexOf('=');
                                if (i > 0) m[line.Substring(0, i)] = line.Substring(i + 1);
                            }
                    }
                    catch { }
                    map = m;
                }
                return map;
            }
        }

        public static string Get(string key, string def)
        {
            lock (lk) { string v; return Map.TryGetValue(key, out v) ? v : def; }
        }

        public static bool GetBool(string key, bool def)
        {
            string v = Get(key, null);
            if (v == null) return def;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Has(string key)
        {
            lock (lk) return Map.ContainsKey(key);
        }

        public static void Set(string key, bool value) { Set(key, value ? "1" : "0"); }

        public static void Set(string key, string value)
        {
            lock (lk)
            {
                Map[key] = value;
                var sb = new StringBuilder();
                foreach (var kv in map) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                try { File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false)); } catch { }
            }
        }
    }
}
