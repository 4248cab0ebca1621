using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace OvpnKlient
{
    /// Profiller: maglumat bukjasyndaky profiles.xml faýlynda.
    static class Store
    {
        static List<Profile> all;
        static readonly object lk = new object();
        static readonly XmlSerializer xs = new XmlSerializer(typeof(List<Profile>));

        static string FilePath { get { return Path.Combine(Paths.Data, "profiles.xml"); } }

        public static List<Profile> All
        {
            get
            {
                lock (lk)
                {
                    if (all == null)
                    {
                        try { using (var f = File.OpenRead(FilePath)) all = (List<Profile>)xs.Deserialize(f); }
                        catch { all = new List<Profile>(); }
                    }
                    return all;
                }
            }
        }

        public static Profile Add(string name, string config, string subUrl)
        {
            var p = new Profile { Id = Guid.NewGuid().ToString("N"), Name = name, Config = config, SubUrl = subUrl, UpdatedAt = Util.Now() };
            All.Add(p);
            Save();
            return p;
        }

        public static void Remove(Profile p)
        {
            All.Remove(p);
            Save();
        }

        public static void Save()
        {
            lock (lk)
            {
                try { using (var f = File.Create(FilePath)) xs.Serialize(f, All); } catch { }
            }
        }
    }
}
