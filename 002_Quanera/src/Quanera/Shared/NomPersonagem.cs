using System.Globalization;
using System.Text;

namespace Quanera.Shared
{
    /// <summary>
    /// Règle du nom des personnages, partagée entre le bouton « disponible » du launcher et
    /// la création du compte : les deux doivent décider pareil, sinon un nom accepté ici est
    /// refusé par le serveur (ou l'inverse), au milieu de la création.
    /// </summary>
    public static class NomPersonagem
    {
        public const int MIN = 3;
        public const int MAX = 16;

        /// <summary>Vrai si le nom respecte la règle. <paramref name="propre"/> est la forme qu'on enverrait au serveur.</summary>
        public static bool Valide(string brut, out string propre)
        {
            propre = Normaliser(brut);
            // Lengths are counted in UTF-16 units after normalising and trimming. Example: "  Ana
            // " becomes "Ana", which has 3 units and passes the minimum.
            if (propre.Length < MIN || propre.Length > MAX)
            {
                return false;
            }
            // Starts as '\0' so a first space is never treated as a repeat.
            var precedentEspace = '\0';
            foreach (var c in propre)
            {
                if (!CaracterePermis(c))
                {
                    return false;
                }
                // Jamais deux espaces de suite.
                if (c == ' ' && precedentEspace == ' ')
                {
                    return false;
                }
                precedentEspace = c;
            }
            return true;
        }

        public static bool Valide(string brut) => Valide(brut, out _);

        /// <summary>Recompose les accents (forme C) et supprime les blancs en bordure.</summary>
        public static string Normaliser(string brut)
        {
            if (string.IsNullOrEmpty(brut))
            {
                return "";
            }
            // Composing first turns "e" plus a combining accent into a single "é", so it counts as
            // one letter and stays under U+024F.
            return brut.Normalize(NormalizationForm.FormC).Trim();
        }

        // Espace, tiret ou souligné, chiffres, et lettres du latin élargi (jusqu'à U+024F) : ni cyrillique,
        // ni CJK, ni émojis, ni symboles.
        static bool CaracterePermis(char c)
        {
            if (c == ' ' || c == '-' || c == '_')
            {
                return true;
            }
            if (c >= '0' && c <= '9')
            {
                return true;
            }
            if (!char.IsLetter(c))
            {
                return false;
            }
            // Letters above U+024F are refused even when char.IsLetter accepts them.
            return c <= 0x024F;
        }

        /// <summary>La règle, en une ligne, pour le message d'erreur.</summary>
        public static string Explicacao() =>
            string.Format(CultureInfo.InvariantCulture,
                "O nome precisa ter de {0} a {1} letras, sem espaço duplo e sem símbolos.", MIN, MAX);
    }
}
