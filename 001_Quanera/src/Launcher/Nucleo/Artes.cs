using System.Collections.Generic;
using System.Text;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>Os nomes das artes (retratos e ilustrações) por classe de personagem.</summary>
    public static class Artes
    {
        /// <summary>
        /// Class ids of either gender share one art name; the gender suffix comes after it
        /// (Personagem.Arte).
        /// </summary>
        private static readonly Dictionary<string, string> Classes = new Dictionary<string, string>
        {
            ["guerreiro"] = "guerreiro", ["guerreira"] = "guerreiro", ["warrior"] = "guerreiro",
            ["mago"] = "mago", ["maga"] = "mago", ["mage"] = "mago",
            ["arqueiro"] = "arqueiro", ["arqueira"] = "arqueiro", ["archer"] = "arqueiro",
            ["sacerdote"] = "sacerdote", ["sacerdotisa"] = "sacerdote", ["priest"] = "sacerdote",
            ["ladino"] = "ladino", ["ladina"] = "ladino", ["rogue"] = "ladino",
        };

        public const string Padrao = "aventureiro";

        /// <summary>
        /// The art name of a class id: known ids map to their art; an unknown id keeps its own
        /// letters and digits in lower case; an empty one gets the default art.
        /// </summary>
        public static string NomeDaClasse(string classeId)
        {
            var id = new StringBuilder();
            foreach (char ch in (classeId ?? "").Trim().ToLowerInvariant())
                if (char.IsLetterOrDigit(ch) || ch == '_') id.Append(ch);
            if (id.Length == 0) return Padrao;
            return Classes.TryGetValue(id.ToString(), out var arte) ? arte : id.ToString();
        }
    }
}
