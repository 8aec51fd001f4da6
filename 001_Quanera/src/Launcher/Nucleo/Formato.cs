/*
 * Turns numbers, money, dates, rates, country codes and elapsed times into display strings, and
 * picks one of three number cultures from L.Atual on every call. Each culture is a writable clone
 * of the invariant culture with only its group and decimal separators replaced, so dates keep the
 * invariant "/" separator and the same layout under all three.
 */
using System;
using System.Globalization;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Datas e valores monetários no jeito do país atual.
    /// </summary>
    public static class Formato
    {
        private static readonly CultureInfo Br = Criar(".", ",");
        private static readonly CultureInfo En = Criar(",", ".");
        /// <summary>
        /// The non-breaking space groups digits without letting a line break split a number.
        /// </summary>
        private static readonly CultureInfo Fr = Criar("\u00A0", ",");

        private static CultureInfo Criar(string milhar, string decimais)
        {
            var c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            c.NumberFormat.NumberGroupSeparator = milhar;
            c.NumberFormat.NumberDecimalSeparator = decimais;
            return c;
        }

        private static CultureInfo Cultura
        {
            // Any value other than "en" or "fr", null included, falls back to Br.
            get { return L.Atual == "en" ? En : L.Atual == "fr" ? Fr : Br; }
        }

        /// <summary>1.234.567 — sempre separado do país</summary>
        public static string N(long n)
        {
            // Example: 1234567 gives "1.234.567" for Br and "1,234,567" for En.
            return n.ToString("#,0", Cultura);
        }

        public static string Moeda(long cents, string moeda)
        {
            // Example: 123456 cents becomes 1234.56, shown as "R$ 1.234,56" for Br, "€1,234.56"
            // for "en" with EUR, and "1 234,56 €" for "fr" with EUR. The EUR check ignores case,
            // and every other code gets the R$ prefix.
            var v = ((decimal)cents / 100m).ToString("#,0.00", Cultura);
            bool eur = string.Equals(moeda, "EUR", StringComparison.OrdinalIgnoreCase);
            if (L.Atual == "en") return (eur ? "€" : "R$ ") + v;
            return eur ? v + " €" : "R$ " + v;
        }

        public static string Data(DateTime d)
        {
            return d.ToString("dd/MM/yyyy HH:mm", Cultura);
        }

        public static string Taxa(float taxa)
        {
            // Example: 0.2f becomes "20 %", or "20%" for "en".
            return Math.Round(taxa * 100f).ToString(Cultura) + (L.Atual == "en" ? "%" : " %");
        }

        public static string NomePais(string cc)
        {
            switch (cc)
            {
                case "BR": return L.T("Brasil");
                case "FR": return L.T("França");
                case "DE": return L.T("Alemanha");
                case "PT": return L.T("Portugal");
                case "ES": return L.T("Espanha");
                case "IT": return L.T("Itália");
                case "BE": return L.T("Bélgica");
                case "CH": return L.T("Suíça");
                case "NL": return L.T("Países Baixos");
                case "LU": return L.T("Luxemburgo");
                case "US": return L.T("Estados Unidos");
                default: return L.T(cc);
            }
        }

        public static string Quando(DateTime utc)
        {
            // A future time gives a negative span and lands in the first branch. Anything from 24
            // to 48 hours old, such as 30 hours, is "ontem" whatever the calendar day.
            var d = DateTime.UtcNow - utc;
            if (d.TotalMinutes < 1) return L.T("agora");
            if (d.TotalMinutes < 60) return L.F("há {0} min", (int)d.TotalMinutes);
            if (d.TotalHours < 24) return L.F("há {0} h", (int)d.TotalHours);
            if (d.TotalHours < 48) return L.T("ontem");
            return utc.ToLocalTime().ToString("dd/MM", Cultura);
        }
    }
}
