using System;
using System.Xml.Serialization;

namespace OvpnKlient
{
    /// Bir OpenVPN profili: konfigurasiýa, sub link we saklanan login.
    public class Profile
    {
        public string Id;
        public string Name;
        public string Config;
        public string SubUrl;
        public long UpdatedAt, LastUsed;
        public string LastError;
        public string User, Pass;

        /// Häzirki Config-den alnan maglumat (täzelenen konfigurasiýa täze serweri görkezýär).
        [XmlIgnore] public OvpnInfo Info { get { return new OvpnInfo(Config); } }

        public override string ToString() { return Name; }
    }

    /// Konfigurasiýanyň birinji "remote host [port] [proto]" setiri, "port", "proto" we "auth-user-pass".
    public class OvpnInfo
    {
        public string Host = "?";
        public int Port = 1194;
        public string Proto = "udp";
        public bool NeedsAuth;

        public OvpnInfo(string cfg)
        {
            bool remote = false, inBlock = false;
            int rPort = 0; string rProto = null;
            foreach (var raw in (cfg ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (inBlock) { if (line.StartsWith("</")) inBlock = false; continue; }
                if (line.StartsWith("<") && !line.StartsWith("</")) { inBlock = true; continue; }
                var w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                string key = w[0].StartsWith("--") ? w[0].Substring(2) : w[0];
                if (key == "remote" && w.Length > 1 && !remote)
                {
                    remote = true; Host = w[1];
                    if (w.Length > 2) int.TryParse(w[2], out rPort);
                    if (w.Length > 3) rProto = w[3];
                }
                else if (key == "port" && w.Length > 1) int.TryParse(w[1], out Port);
                else if (key == "proto" && w.Length > 1) Proto = w[1];
                else if (key == "auth-user-pass") NeedsAuth = true;
            }
            if (rPort > 0) Port = rPort;
            if (rProto != null) Proto = rProto;
        }
    }
}
