namespace HighspeedMonitor
{
    /// <summary>
    /// Strongly-typed text accessors. The tab headers are routed through the
    /// runtime <see cref="I18n"/> engine; the imprint placeholders are fixed
    /// literals until the real legal data is filled in.
    /// </summary>
    public static class I18n_Text
    {
        // Imprint placeholders shown in the AboutWindow.
        public static string placeholder_name => "{Name/Firma}";
        public static string placeholder_legalform => "{Rechtsform}";
        public static string placeholder_representative => "{Vertretungsberechtigte Person}";
        public static string placeholder_street => "{Straße, Hausnummer}";
        public static string placeholder_city => "{PLZ Ort, Land}";
        public static string placeholder_email => "{E-Mail}";
        public static string placeholder_phone => "{Telefon}";
        public static string placeholder_register => "{Registergericht, Registernummer}";
        public static string placeholder_vat => "{USt-IdNr./W-IdNr.}";
        public static string about_tab_about => I18n.T("about.tab.about");
        public static string about_tab_imprint => I18n.T("about.tab.imprint");
        public static string about_tab_privacy => I18n.T("about.tab.privacy");
        public static string about_tab_licenses => I18n.T("about.tab.licenses");
    }
}
