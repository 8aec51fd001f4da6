/*
 * Orders two version strings by splitting each on dots, hyphens and underscores and comparing the
 * pieces left to right. Pieces are compared as numbers when both parse as long, and ordinally
 * otherwise, and the result is clamped to -1, 0 or 1.
 */
using System;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Ordre de versions par composants numériques: 1.10.0 &gt;= 1.9.9.
    /// </summary>
    public static class ComparadorVersao
    {
        public static int Comparar(string a, string b)
        {
            string[] x = (a ?? "").Split(new[] { '.', '-', '_' });
            string[] y = (b ?? "").Split(new[] { '.', '-', '_' });
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                // A missing trailing piece counts as "0", so "1.0" and "1.0.0" compare equal.
                string ai = i < x.Length ? x[i] : "0";
                string bi = i < y.Length ? y[i] : "0";
                bool ia = long.TryParse(ai, out long na);
                bool ib = long.TryParse(bi, out long nb);
                int cmp = ia && ib ? na.CompareTo(nb) : string.CompareOrdinal(ai, bi);
                if (cmp != 0)
                    return cmp > 0 ? 1 : -1;
            }
            return 0;
        }
    }
}
