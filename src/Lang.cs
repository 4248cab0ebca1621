using System.Globalization;

namespace OvpnKlient
{
    /// Türkmen we rus dilleri.
    static class Lang
    {
        public static bool Ru { get; private set; }

        public static string T(string tm, string ru) { return Ru ? ru : tm; }

        /// "lang" sazlamasyny okaýar; ol ýok bolsa, ulgamyň dili rusça bolsa rusça, ýogsa türkmençe.
        public static void Apply()
        {
            string l = Settings.Get("lang", null);
            Ru = l != null ? l == "ru" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        }
    }
}
