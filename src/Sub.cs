using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace OvpnKlient
{
    /// Sub linkler: ýüklemek, arassalamak we programmanyň öz linki.
    static class Sub
    {
        public class Result { public string Name, Config; }

        const string AppLink = "ovpnclient://import?";

        /// BOM we CRLF aýrylýar; "remote" ýok bolsa bu OpenVPN konfigurasiýasy däl.
        public static string Normalize(string text)
        {
            string t = (text ?? "").Replace("\uFEFF", "").Replace("\r\n", "\n").Trim();
            if (!Regex.IsMatch(t, @"^[ \t]*(--)?remote[ \t]+\S", RegexOptions.Multiline))
                throw new Exception(Lang.T("Bu OpenVPN konfigurasiýasy däl (remote ýok).", "Это не конфигурация OpenVPN (нет remote)."));
            return t;
        }

        public static string DefaultName(string config, string fallback)
        {
            string h = new OvpnInfo(config).Host;
            return string.IsNullOrEmpty(h) || h == "?" ? fallback : h;
        }

        public static Result Fetch(string url)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req;
            try { req = (HttpWebRequest)WebRequest.Create(url); }
            catch (Exception) { throw new Exception(Lang.T("Nädogry link: ", "Неверная ссылка: ") + url); }
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "OVPN-Client/1.1";
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string cfg = Normalize(sr.ReadToEnd());
                    string name = null;
                    var m = Regex.Match(resp.Headers["Content-Disposition"] ?? "", @"filename\*?=(?:UTF-8'')?""?([^"";]+)""?", RegexOptions.IgnoreCase);
                    if (m.Success) name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(m.Groups[1].Value.Trim()));
                    return new Result { Name = string.IsNullOrEmpty(name) ? DefaultName(cfg, req.RequestUri.Host) : name, Config = cfg };
                }
            }
            catch (WebException ex)
            {
                var r = ex.Response as HttpWebResponse;
                if (r != null) throw new Exception(Lang.T("Serwer ýalňyşlyk gaýtardy: HTTP ", "Сервер вернул ошибку: HTTP ") + (int)r.StatusCode);
                throw new Exception(Lang.T("Sub linki ýükläp bolmady: ", "Не удалось загрузить ссылку: ") + ex.Message);
            }
        }

        /// ovpnclient://import?url=<kodlanan link>&name=<kodlanan at> (at hökman däl).
        public static bool ParseAppLink(string text, out string url, out string name)
        {
            url = null; name = null;
            if (text == null || !text.StartsWith(AppLink, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var part in text.Substring(AppLink.Length).Split('&'))
            {
                int i = part.IndexOf('=');
                if (i < 0) continue;
                string v = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' ')).Trim();
                string k = part.Substring(0, i);
                if (k == "url") url = v;
                else if (k == "name" && v.Length > 0) name = v;
            }
            return !string.IsNullOrEmpty(url);
        }
    }
}
