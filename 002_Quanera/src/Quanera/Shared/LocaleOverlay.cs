/*
 * Keeps an active string table and a separate base-locale copy in step, so a base-locale lookup
 * answers whichever locale is active.
 */
using System.Collections.Generic;

namespace Quanera.Shared
{
    public static class LocaleOverlay
    {
        public static void Put(IDictionary<string, string> active, IDictionary<string, string> baseCopy,
            string fileLocale, string activeLocale, string baseLocale, string key, string value)
        {
            active[key] = value;
            // Copies only while another locale is active; when the base locale is active, the
            // active table already holds those entries and TryBase reads it directly.
            if (fileLocale == baseLocale && activeLocale != baseLocale)
            {
                baseCopy[key] = value;
            }
        }

        public static bool TryBase(IDictionary<string, string> active, IDictionary<string, string> baseCopy,
            string activeLocale, string baseLocale, string key, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            return activeLocale == baseLocale
                ? active.TryGetValue(key, out value)
                : baseCopy.TryGetValue(key, out value);
        }
    }
}
