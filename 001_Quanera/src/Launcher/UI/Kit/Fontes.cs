/*
 * Builds launcher fonts on first request and caches them: one title font, and one body font per
 * Peso. Charger creates each font from a launcher resource, or returns the TMP default font when
 * the resource is missing.
 */
using System.Collections.Generic;
using Quanera.Launcher.Nucleo;
using TMPro;
using UnityEngine;

namespace Quanera.Launcher.UI.Kit
{
    public static class Fontes
    {
        static readonly Dictionary<Peso, TMP_FontAsset> _texto = new Dictionary<Peso, TMP_FontAsset>();
        static TMP_FontAsset _titulo;

        public static TMP_FontAsset Titulo => _titulo ?? (_titulo = Charger("Marcellus-Regular"));

        public static TMP_FontAsset Texto(Peso peso = Peso.Regular)
        {
            // A cached null is skipped and loaded again, for example when the TMP default font
            // itself was null.
            if (_texto.TryGetValue(peso, out var f) && f != null) return f;
            // The weight's enum name completes the resource name, so Peso.Regular loads
            // Fontes/NunitoSans-Regular.
            f = Charger("NunitoSans-" + peso);
            _texto[peso] = f;
            return f;
        }

        /// <summary>Crée une police TMP dynamique (atlas 2048×2048) à partir d'une police du
        /// launcher, avec la police TMP par défaut en repli.</summary>
        static TMP_FontAsset Charger(string nom)
        {
            var src = RecursosLauncher.Carregar<Font>("Fontes/" + nom);
            if (src == null) { Debug.LogWarning("[Launcher] police introuvable : " + nom + " — repli sur la police TMP par défaut."); return TMP_Settings.defaultFontAsset; }
            // Samples at 64 points with padding 6 into a dynamic SDF atlas that is filled with
            // glyphs as text needs them.
            var fa = TMP_FontAsset.CreateFontAsset(src, 64, 6,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048, AtlasPopulationMode.Dynamic);
            fa.name = nom + " (launcher)";
            if (TMP_Settings.defaultFontAsset) fa.fallbackFontAssetTable = new List<TMP_FontAsset> { TMP_Settings.defaultFontAsset };
            return fa;
        }
    }
}
