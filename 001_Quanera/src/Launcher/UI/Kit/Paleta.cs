/*
 * Holds the launcher's named colors as static fields built once from hex strings, plus a helper to
 * set alpha and a gradient for TextMeshPro.
 */
using TMPro;
using UnityEngine;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>Palette de couleurs du launcher.</summary>
    public static class Paleta
    {
        /// <summary>
        /// Parses an HTML hex string and then always overwrites alpha with a, so any alpha digits
        /// in the string are discarded and the default keeps colors opaque. For example,
        /// LinhaSeparadora reuses OuroSombra's hex at alpha 0.35.
        /// </summary>
        static Color C(string hex, float a = 1f)
        {
            ColorUtility.TryParseHtmlString(hex, out var c);
            c.a = a; return c;
        }

        /// <summary>
        /// Color is a struct, so the caller's color is unchanged and a copy with the new alpha is
        /// returned.
        /// </summary>
        public static Color ComAlfa(Color c, float a) { c.a = a; return c; }

        // Fonds
        public static readonly Color Obsidiana = C("#11111A");
        public static readonly Color Chassi = C("#16141B");
        public static readonly Color Contorno = C("#040306");
        public static readonly Color Aba = C("#1D1F2E");

        // Métal or
        public static readonly Color OuroSombra = C("#694235");
        public static readonly Color Ouro = C("#A1725B");
        public static readonly Color OuroClaro = C("#CFB18B");
        public static readonly Color OuroReflexo = C("#F8DEBF");

        // Améthystes
        public static readonly Color AmetistaFunda = C("#330B46");
        public static readonly Color Ametista = C("#59169A");
        public static readonly Color AmetistaLuz = C("#8E2EEA");
        public static readonly Color AmetistaBrilho = C("#E17CFD");

        // Textes
        public static readonly Color Titulo = C("#E5CD92");
        public static readonly Color Texto = C("#F2EEE8");
        public static readonly Color Texto2 = C("#B9B0C6");
        public static readonly Color Texto3 = C("#8A8298");
        public static readonly Color Positivo = C("#B5E8A4");
        public static readonly Color PontosVerde = C("#9FE0B0");
        public static readonly Color Aviso = C("#F0C878");
        public static readonly Color Erro = C("#FF6B7A");

        // Champs de saisie & listes
        public static readonly Color FundoCampo = C("#0C0B11");
        public static readonly Color FundoChip = C("#13111A");
        public static readonly Color FundoLinha = C("#100E15");
        public static readonly Color BordaDiscreta = C("#3A2C2A");
        public static readonly Color BordaFina = C("#2D2430");
        public static readonly Color Survol = C("#221D2A");
        public static readonly Color SelecaoLista = C("#1C1526");
        public static readonly Color FundoBarraTitulo = C("#0A090E");
        public static readonly Color FundoConteudo = C("#0F0E14");

        // Séparateur
        public static readonly Color LinhaSeparadora = C("#694235", 0.35f);

        /// <summary>
        /// VertexGradient takes top-left, top-right, bottom-left and bottom-right, so text shades
        /// from OuroReflexo at the top to Ouro at the bottom. A new gradient is built on each read.
        /// </summary>
        public static VertexGradient GradienteOuro => new VertexGradient(OuroReflexo, OuroReflexo, Ouro, Ouro);
    }
}
