/*
 * Draws every UI sprite from code and keeps each one in a static dictionary, so repeated requests
 * for the same key return the same Sprite instead of redrawing it. Each generator fills a fresh
 * RGBA32 texture pixel by pixel, then hands it to Creer, which uploads it and wraps it as a
 * sprite. Smooth edges come from Echantillonner, which counts hits of a shape predicate on a 4x4
 * sub-pixel grid. Colour ramps go through Degrade's piecewise interpolation, and layered colours
 * go through Sur's alpha compositing. Many shapes are drawn in white with coverage in alpha, so an
 * Image colour can tint them, while frames and buttons carry 9-slice borders so they can be
 * stretched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

// Texturas geradas por codigo, uma unica vez, e guardadas em cache.

namespace Quanera.Launcher.UI.Kit
{
    public static class Sprites
    {
        /// <summary>
        /// Keys are a per-generator prefix plus the caller's key or the parameters. Entries are
        /// only replaced when the stored sprite compares equal to null, which is what a destroyed
        /// UnityEngine.Object does.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// No mipmaps, and clamped wrapping so bilinear filtering at the edges does not sample the
        /// opposite side. DontSave keeps the generated texture out of saved scenes.
        /// </summary>
        private static Texture2D NouvelleTexture(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            return t;
        }

        // 4 sous-echantillons par axe : bords adoucis.
        private static float Echantillonner(Func<float, float, bool> dedans, int px, int py)
        {
            // Pixel (px, py) covers [px, px+1] in texture units, and the samples sit at offsets
            // 0.125, 0.375, 0.625 and 0.875 on each axis. The result therefore moves in steps of
            // 1/16; a pixel cut in half by an edge returns 8/16 = 0.5.
            int n = 0;
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    if (dedans(px + (j + 0.5f) / 4f, py + (i + 0.5f) / 4f)) n++;
            }
            return n / 16f;
        }

        /// <summary>
        /// The border Vector4 is left, bottom, right, top in pixels. The pivot is at the centre,
        /// and FullRect meshes are used so 9-slice borders can be honoured.
        /// </summary>
        private static Sprite Creer(Texture2D t, Vector4 bordure, float ppu = 100f)
        {
            // The second argument marks the texture no longer readable, so every SetPixel has to
            // happen before this call; drawing into it afterwards would fail.
            t.Apply(false, true);   // make_readable libere le buffer CPU
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), ppu, 0,
                                  SpriteMeshType.FullRect, bordure);
            s.hideFlags = HideFlags.DontSave;
            return s;
        }

        private static Sprite EnCache(string cle, Func<Sprite> fabrique)
        {
            // The factory runs only on a miss or when the cached sprite has been destroyed. The
            // new sprite then overwrites the entry under the same key.
            if (_cache.TryGetValue(cle, out var sprite) && sprite != null) return sprite;
            sprite = fabrique();
            _cache[cle] = sprite;
            return sprite;
        }

        // ----- BLOCO A: primitivas -------------------------------------------

        /// <summary>Quadrado branco pleno 4x4, 9-slice puro; a cor passa pelo
        /// Image (multiplicativo).</summary>
        public static Sprite Blanc
        {
            get
            {
                return EnCache("blanc", delegate
                {
                    // With a 1-pixel border on all four sides of a 4x4 texture, only the central
                    // 2x2 stretches, and since all pixels are white the tint is uniform at any
                    // size.
                    var t = NouvelleTexture(4, 4);
                    var px = new Color[16];
                    for (int i = 0; i < 16; i++) px[i] = Color.white;
                    t.SetPixels(px);
                    return Creer(t, new Vector4(1, 1, 1, 1));
                });
            }
        }

        /// <summary>Disco branco antialiase, 128^2.</summary>
        public static Sprite Disque
        {
            get
            {
                return EnCache("disque", delegate
                {
                    var t = NouvelleTexture(128, 128);
                    float r = 64f;
                    for (int py = 0; py < 128; py++)
                        for (int px = 0; px < 128; px++)
                        {
                            // The centre is (64, 64) and the test radius is r - 1 = 63. That
                            // leaves the outermost pixel row and column transparent, so clamped
                            // sampling does not smear the disc to the texture edge.
                            float a = Echantillonner((fx, fy) => (fx - r) * (fx - r) + (fy - r) * (fy - r) <= (r - 1f) * (r - 1f), px, py);
                            t.SetPixel(px, py, new Color(1, 1, 1, a));
                        }
                    return Creer(t, Vector4.zero);
                });
            }
        }

        /// <summary>Anillo antialiaseado, 64^2.</summary>
        public static Sprite Anneau(int epaisseur)
        {
            return EnCache("anneau" + epaisseur, delegate
            {
                var t = NouvelleTexture(64, 64);
                float r = 32f;
                // The ring is the band between radius ri and 31. For example, epaisseur 3 gives ri
                // = 28 and a band 3 px wide; each thickness value is cached under its own key.
                float ri = r - 1f - epaisseur;
                for (int py = 0; py < 64; py++)
                    for (int px = 0; px < 64; px++)
                    {
                        float a = Echantillonner((fx, fy) =>
                        {
                            float d = (fx - r) * (fx - r) + (fy - r) * (fy - r);
                            return d <= (r - 1f) * (r - 1f) && d >= ri * ri;
                        }, px, py);
                        t.SetPixel(px, py, new Color(1, 1, 1, a));
                    }
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>Luz difusa radial.</summary>
        public static Sprite Halo
        {
            get
            {
                return EnCache("halo", delegate
                {
                    var t = NouvelleTexture(128, 128);
                    float c = 64f;
                    for (int py = 0; py < 128; py++)
                        for (int px = 0; px < 128; px++)
                        {
                            // d is the distance from the centre in units of the 64 px radius, and
                            // alpha is (1 - d) squared. Halfway out (d = 0.5) alpha is 0.25, and
                            // the corners beyond d = 1 are transparent.
                            float d = Mathf.Sqrt((px + 0.5f - c) * (px + 0.5f - c) + (py + 0.5f - c) * (py + 0.5f - c)) / c;
                            float f = Mathf.Clamp01(1f - d);
                            t.SetPixel(px, py, new Color(1, 1, 1, f * f));
                        }
                    return Creer(t, Vector4.zero);
                });
            }
        }

        /// <summary>Rombo relleno con un halo exterior antialiaseado.</summary>
        public static Sprite Losango
        {
            get
            {
                return EnCache("losango", delegate
                {
                    var t = NouvelleTexture(32, 40);
                    // The diamond is the set where |dx|/lx + |dy|/ly <= 1, centred in a 32x40
                    // texture with half-axes 5 and 8. This leaves room around it for the outer
                    // glow.
                    float cx = 16f, cy = 20f, lx = 5f, ly = 8f;
                    for (int py = 0; py < 40; py++)
                        for (int px = 0; px < 32; px++)
                        {
                            // Cuerpo: rombo con relleno completo.
                            float m = Echantillonner((fx, fy) => Mathf.Abs(fx - cx) / lx + Mathf.Abs(fy - cy) / ly <= 1f, px, py);
                            // Halo exterior del cuerpo (banda de ~0.9px), nunca cruza el interior.
                            float l = Mathf.Abs(px + 0.5f - cx) / lx + Mathf.Abs(py + 0.5f - cy) / ly;
                            // l is measured in half-axis units, so r falls from 1 on the diamond's
                            // edge to 0 at l = 1.9. That is 4.5 px beyond the side tips and 7.2 px
                            // beyond the top and bottom tips; inside the diamond r stays at 1.
                            float r = Mathf.Clamp01(1f - (l - 1f) / 0.9f);
                            // Squaring gives a soft falloff: at l = 1.45, r = 0.5, giving 0.25 *
                            // 0.38 = 0.095.
                            r = r * r * 0.38f;   // opacidad máx. de la capa
                            // Inside pixels (m = 1) stay opaque and outside pixels (m = 0) take
                            // the glow. On partly covered edge pixels the glow only fills the
                            // uncovered fraction, and Max keeps the body's coverage from being
                            // dimmed.
                            float a = Mathf.Max(m, r * (1f - m));
                            t.SetPixel(px, py, new Color(1, 1, 1, a));
                        }
                    return Creer(t, Vector4.zero);
                });
            }
        }

        /// <summary>Rombo relleno, sin halo.</summary>
        public static Sprite LosangoNu
        {
            get
            {
                return EnCache("losangoNu", delegate
                {
                    var t = NouvelleTexture(20, 32);
                    // The half-axes equal the centre coordinates, so the four tips touch the
                    // midpoints of the texture edges with no margin.
                    float cx = 10f, cy = 16f;
                    for (int py = 0; py < 32; py++)
                        for (int px = 0; px < 20; px++)
                            t.SetPixel(px, py, new Color(1, 1, 1, Echantillonner((fx, fy) =>
                                Mathf.Abs(fx - cx) / cx + Mathf.Abs(fy - cy) / cy <= 1f, px, py)));
                    return Creer(t, Vector4.zero);
                });
            }
        }

        // ----- BLOCO A: generadores parametricos ------------------------------

        /// <summary>Dégradé vertical (arriba -> abajo) sobre una columna de 64 px.
        /// Los tramos son { posición 0..1 desde arriba, color }, en orden
        /// creciente de posición.</summary>
        public static Sprite DegradeVertical(string cle, params (float, Color)[] arrets)
        {
            // Only cle goes into the key, so a later call with the same cle but different stops
            // gets the first sprite back.
            return EnCache("dv:" + cle, delegate
            {
                var t = NouvelleTexture(1, 64);
                for (int y = 0; y < 64; y++)
                    t.SetPixel(0, y, Degrade(1f - (y + 0.5f) / 64f, arrets));
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>Idéntico en horizontal (64 px de ancho).</summary>
        public static Sprite DegradeHorizontal(string cle, params (float, Color)[] arrets)
        {
            return EnCache("dh:" + cle, delegate
            {
                var t = NouvelleTexture(64, 1);
                for (int x = 0; x < 64; x++)
                    t.SetPixel(x, 0, Degrade((x + 0.5f) / 64f, arrets));
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>
        /// Requires at least one stop (arrets[0] is read first) and stops in increasing position.
        /// Before the first stop the first colour is returned, past the last stop the last colour.
        /// For stops (0,A), (0.6,B), (1,C), t = 0.3 gives i = 1, k = 0.5 and a colour halfway
        /// between A and B.
        /// </summary>
        private static Color Degrade(float t, params (float, Color)[] arrets)
        {
            // Interpolación lineal por tramos.
            if (t <= arrets[0].Item1) return arrets[0].Item2;
            for (int i = 1; i < arrets.Length; i++)
            {
                if (t <= arrets[i].Item1)
                {
                    // Max guards the division when two neighbouring stops share a position.
                    float k = (t - arrets[i - 1].Item1) / Mathf.Max(0.0001f, arrets[i].Item1 - arrets[i - 1].Item1);
                    return Color.Lerp(arrets[i - 1].Item2, arrets[i].Item2, k);
                }
            }
            return arrets[arrets.Length - 1].Item2;
        }

        // Tres tramos: haut en 0, milieu en mid, bas en 1.
        internal static Color Trois(float t, Color haut, Color milieu, Color bas, float mid)
        {
            // mid is the position of the middle stop and should lie between 0 and 1 to keep the
            // stops ordered.
            return Degrade(t, (0f, haut), (mid, milieu), (1f, bas));
        }

        // Composición "dessus" sobre "dessous".
        private static Color Sur(Color dessous, Color dessus)
        {
            // The "over" operator on straight (non-premultiplied) alpha: alpha_out = a_top +
            // a_bottom(1 - a_top). Near-zero coverage returns transparent black instead of
            // dividing by almost zero.
            float alpha = dessus.a + dessous.a * (1f - dessus.a);
            if (alpha <= 0.0001f) return new Color(0, 0, 0, 0);
            // Dividing by alpha un-premultiplies the colour but also scales the alpha channel,
            // which is why it is reset on the next line. Over an opaque base with a top alpha of
            // 0.14, the result is 14% top and 86% base, fully opaque.
            var resultado = (dessus * dessus.a + dessous * dessous.a * (1f - dessus.a)) / alpha;
            resultado.a = alpha;
            return resultado;
        }

        /// <summary>Radial centrado: color pleno al centro, se desvanece hasta
        /// `extinction` del radio.</summary>
        public static Sprite Radial(string cle, Color centre, float extinction = 0.7f)
        {
            // Only cle goes into the key; the colour and extinction of later calls with the same
            // cle are not used.
            return EnCache("rad:" + cle, delegate
            {
                var t = NouvelleTexture(128, 128);
                float c = 64f;
                for (int py = 0; py < 128; py++)
                    for (int px = 0; px < 128; px++)
                    {
                        float d = Mathf.Sqrt((px + 0.5f - c) * (px + 0.5f - c) + (py + 0.5f - c) * (py + 0.5f - c)) / c;
                        // f is 1 at the centre and 0 from extinction times the radius outward.
                        // With the default 0.7, pixels beyond 44.8 px are transparent.
                        float f = Mathf.Clamp01(1f - d / extinction);
                        var ct = centre;
                        // 3f² - 2f³ eases both ends, with f = 0.5 still giving 0.5. It multiplies
                        // the colour's own alpha rather than replacing it.
                        ct.a *= f * f * (3f - 2f * f);   // smoothstep
                        t.SetPixel(px, py, ct);
                    }
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>Marco 16x16, 9-slice: contorno, borde dorado oscuro, fondo,
        /// una línea interior y el centro transparente.</summary>
        public static Sprite CadrePlaca
        {
            get
            {
                return EnCache("cadrePlaca", delegate
                {
                    var t = NouvelleTexture(16, 16);
                    // The base is opaque, so the line colour from Sur is opaque too.
                    var interieur = Sur(new Color(0.082f, 0.075f, 0.106f, 1f), Paleta.ComAlfa(Paleta.OuroClaro, 0.14f));
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            // d is the distance in pixels to the nearest texture edge, from 0 to
                            // 7. Rings 0, 1, 2-4 and 5 get the colours below, and rings 6-7 stay
                            // transparent.
                            int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(15 - x, 15 - y));
                            var c = d == 0 ? Paleta.Contorno
                                  : d == 1 ? Paleta.OuroSombra
                                  : d <= 4 ? new Color(0.082f, 0.075f, 0.106f, 1f)
                                  : d == 5 ? interieur
                                           : new Color(0, 0, 0, 0);
                            t.SetPixel(x, y, c);
                        }
                    // Borders of 7 hold rings 0 to 6 in the corners and edge strips. Only the
                    // transparent 2x2 centre stretches, so the frame stays hollow at any size.
                    return Creer(t, new Vector4(7, 7, 7, 7));
                });
            }
        }

        /// <summary>Relleno y borde, 9-slice.</summary>
        public static Sprite Bordure(Color fond, Color bord, int epaisseur = 1)
        {
            // Both colours as RGBA hex plus the thickness form the key, so each combination gets
            // its own sprite.
            return EnCache("bord:" + ColorUtility.ToHtmlStringRGBA(fond) + ColorUtility.ToHtmlStringRGBA(bord) + epaisseur, delegate
            {
                var t = NouvelleTexture(8, 8);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        // Rings with d below epaisseur take the border colour. In an 8x8 texture d
                        // reaches 3, so epaisseur 0 gives pure fill and 4 or more gives pure
                        // border.
                        int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(7 - x, 7 - y));
                        t.SetPixel(x, y, d < epaisseur ? bord : fond);
                    }
                // A 3-pixel slice on each side leaves the 2x2 centre (d = 3) to stretch.
                return Creer(t, new Vector4(3, 3, 3, 3));
            });
        }

        /// <summary>Campo de entrada: borde de 1px y sombra interior en la parte
        /// superior, 9-slice.</summary>
        public static Sprite Campo(Color bord)
        {
            return EnCache("campo:" + ColorUtility.ToHtmlStringRGBA(bord), delegate
            {
                var t = NouvelleTexture(16, 16);
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(15 - x, 15 - y));
                        if (d == 0) { t.SetPixel(x, y, bord); continue; }
                        // fy counts rows from the top because texture row 0 is the bottom.
                        int fy = 15 - y;
                        // The shade strength is 0.6 on the first row inside the border (fy = 1),
                        // 0.3 at fy = 4 and 0 from fy = 7. It is black laid over the field colour
                        // through Sur.
                        float i = Mathf.Clamp01(1f - (fy - 1) / 6f) * 0.6f;
                        t.SetPixel(x, y, Sur(Paleta.FundoCampo, new Color(0, 0, 0, i)));
                    }
                // With 7-pixel borders, the shaded rows fy 1 to 6 fall inside the top slice, so
                // the shadow keeps its height when the field is stretched.
                return Creer(t, new Vector4(7, 7, 7, 7));
            });
        }

        // ----- BLOCO B: láminas de botón y de pestaña -------------------------

        public enum Lame { Botao, BotaoSurvol, BotaoDesativado, Aba, AbaEscolhida }

        private delegate float Couverture(float x, float y);

        /// <summary>Lámina horizontal con los extremos en punta, antialiaseada,
        /// con un borde interior de 2px. Variantes: Botao, BotaoSurvol (interior
        /// más claro), BotaoDesativado (gris), Aba y AbaEscolhida.</summary>
        public static Sprite Lamina(int hauteur, Lame style)
        {
            // The key uses hauteur as passed, while the texture height is at least 8. Width is
            // fixed at 32 and stretched horizontally through the 9-slice borders.
            return EnCache("lame:" + hauteur + style, delegate
            {
                int h = Mathf.Max(8, hauteur), w = 32;
                var t = NouvelleTexture(w, h);
                float demi = h / 2f;

                // biseau is 0 at mid-height and 12 at the top and bottom rows, which cuts the left
                // and right ends into points. retrait insets the shape by retrait vertically and
                // 1.3 * retrait horizontally. For example, with h = 32 and y0 = 8, biseau is 6 and
                // the shape spans x from 6 to 26.
                bool Dedans(float x0, float y0, float retrait)
                {
                    float biseau = 12f * Mathf.Abs(y0 - demi) / demi;
                    if (y0 < retrait || y0 > h - retrait) return false;
                    return x0 >= biseau + retrait * 1.3f && x0 <= w - biseau - retrait * 1.3f;
                }

                var m = new Color(0x9D / 255f, 0x48 / 255f, 0xF2 / 255f);
                for (int y = 0; y < h; y++)
                {
                    // tt runs from 0 at the top row to 1 at the bottom row, matching the top-down
                    // stops of Degrade.
                    float tt = 1f - (y + 0.5f) / h;
                    for (int x = 0; x < w; x++)
                    {
                        // Coverage of the outer shape. Pixels with none are written transparent
                        // and skipped.
                        float alpha = Echantillonner((fx, fy) => Dedans(fx, fy, 0), x, y);
                        if (alpha <= 0) { t.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }
                        Color c;
                        switch (style)
                        {
                            case Lame.Aba:
                                c = Paleta.Aba;
                                break;
                            case Lame.AbaEscolhida:
                                c = Degrade(tt, (0f, new Color(0x4A / 255f, 0x15 / 255f, 0x80 / 255f)),
                                                (1f, Paleta.AmetistaFunda));
                                break;
                            default:
                            {
                                bool gris = style == Lame.BotaoDesativado;
                                var claro = gris ? Degrade(tt, (0f, new Color(0x5c / 255f, 0x53 / 255f, 0x4e / 255f)),
                                                               (1f, new Color(0x3b / 255f, 0x34 / 255f, 0x31 / 255f)))
                                                 : Trois(tt, Paleta.OuroReflexo, Paleta.Ouro, Paleta.OuroSombra, 0.6f);
                                var sombra = gris ? Degrade(tt, (0f, new Color(0x2a / 255f, 0x27 / 255f, 0x33 / 255f)),
                                                                (1f, new Color(0x1b / 255f, 0x19 / 255f, 0x22 / 255f)))
                                                  : Trois(tt, m, Paleta.Ametista, Paleta.AmetistaFunda, 0.58f);
                                if (style == Lame.BotaoSurvol)
                                    sombra = new Color(Mathf.Min(1f, sombra.r * 1.22f), Mathf.Min(1f, sombra.g * 1.22f), Mathf.Min(1f, sombra.b * 1.22f));
                                float gr = Echantillonner((fx, fy) => Dedans(fx, fy, 2), x, y);
                                // gr is the coverage of the shape inset by 2, so the outer band (2
                                // px vertically, 2.6 px horizontally) shows claro and the interior
                                // shows sombra, blended on the inset's edge.
                                c = Color.Lerp(claro, sombra, gr);
                                break;
                            }
                        }
                        // The outer coverage replaces whatever alpha the chosen colour had, so the
                        // antialiased outline comes from the shape test alone.
                        c.a = alpha;
                        t.SetPixel(x, y, c);
                    }
                }
                // 15-pixel slices keep both points intact (the bevel reaches at most 12 px plus
                // the inset), and only the middle columns stretch. Top and bottom are not sliced.
                return Creer(t, new Vector4(15, 0, 15, 0));
            });
        }

        // ----- BLOCO C: interruptores, caselle, iconos ------------------------

        /// <summary>Casilla 32x32: borde de 2px e interior liso; marcada, lleva
        /// la señal de visto antialiaseada.</summary>
        public static Sprite Caixa(bool cochee)
        {
            return EnCache("caixa" + cochee, delegate
            {
                var t = NouvelleTexture(32, 32);
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(31 - x, 31 - y));
                        // d < 2 selects the 2-pixel border ring; the colours depend on the checked
                        // state.
                        var c = d < 2 ? (cochee ? Paleta.AmetistaBrilho : Paleta.OuroClaro)
                                      : (cochee ? Paleta.AmetistaLuz : Paleta.FundoCampo);
                        if (cochee)
                        {
                            // señal de visto con antialias
                            float px = x + 0.5f, py = y + 0.5f;
                            // The tick is two segments meeting at (14, 10), in texture coordinates
                            // with y up.
                            float d1 = DistSegment(px, py, 8, 16, 14, 10);
                            float d2 = DistSegment(px, py, 14, 10, 25, 23);
                            // Within 1.6 px of the segments the pixel is fully white, fading to
                            // none at 2.6 px, which gives a stroke about 3.2 px wide with a
                            // 1-pixel soft edge.
                            float c2 = Mathf.Clamp01(2.6f - Mathf.Min(d1, d2));
                            c = Color.Lerp(c, Color.white, c2);
                        }
                        t.SetPixel(x, y, c);
                    }
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>Píldora-interruptor 88x48 con knob; ligado = ametista y knob
        /// a la derecha.</summary>
        public static Sprite Interruptor(bool ligado)
        {
            return EnCache("inter" + ligado, delegate
            {
                var t = NouvelleTexture(88, 48);
                float r = 24f;
                var fond = ligado ? Paleta.Ametista : Paleta.FundoCampo;
                var bord = ligado ? Paleta.AmetistaBrilho : Paleta.OuroSombra;
                // The knob centre is x = 64 when on and x = 24 when off. Its radius is 14 around y
                // = 24, so it sits inside the pill with a margin.
                float kx = ligado ? 88 - r : r;
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 88; x++)
                    {
                        float alpha = Echantillonner((fx, fy) => DansPilule(fx, fy, 88, 48, 0.5f), x, y);
                        // The pill inset by 2.5 leaves a 2-pixel band inside the outer pill (inset
                        // 0.5) that keeps the border colour after the Lerp below.
                        float borde = Echantillonner((fx, fy) => DansPilule(fx, fy, 88, 48, 2.5f), x, y);
                        float knob = Echantillonner((fx, fy) => (fx - kx) * (fx - kx) + (fy - r) * (fy - r) <= 14f * 14f, x, y);
                        var c = Color.Lerp(bord, fond, borde);
                        c = Color.Lerp(c, ligado ? Paleta.Texto : Paleta.Texto3, knob);
                        // Alpha comes only from the outer pill; the knob lies inside it, so the
                        // knob is opaque.
                        c.a = alpha;
                        t.SetPixel(x, y, c);
                    }
                return Creer(t, Vector4.zero);
            });
        }

        /// <summary>
        /// A stadium test: fx is clamped to the segment between the two end-circle centres, then a
        /// circle of radius h/2 - retrait is tested around that nearest point. For example, with w
        /// = 88 and h = 48, point (44, 2) is 22 from (44, 24) and lies inside the radius 23.5 used
        /// with retrait 0.5.
        /// </summary>
        private static bool DansPilule(float fx, float fy, int w, int h, float retrait)
        {
            float r = h / 2f - retrait;
            float cx = Mathf.Clamp(fx, h / 2f, w - h / 2f);
            return (fx - cx) * (fx - cx) + (fy - h / 2f) * (fy - h / 2f) <= r * r;
        }

        private static float DistSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // The projection parameter is clamped to [0, 1], so points beyond an end measure to
            // that endpoint. For example, (5, 17) against (9,17)-(23,17) gives t = 0 and a
            // distance of 4.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = px - (ax + t * dx), ey = py - (ay + t * dy);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        public enum Icone { Fechar, Minimizar, Engrenagem, Globo, Cadeado, SetaCima, SetaBaixo, Clipe, Mais, Verificado }

        /// <summary>Iconos 32x32 en blanco, antialiaseados, teñidos por Image.</summary>
        public static Sprite Icon(Icone qual)
        {
            return EnCache("ic:" + qual, delegate
            {
                var t = NouvelleTexture(32, 32);
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Sample at pixel centres, with py flipped so the icon coordinates below
                        // read from the top down.
                        float px = x + 0.5f, py = 32 - (y + 0.5f);   // y medida desde arriba
                        float a;
                        switch (qual)
                        {
                            case Icone.Fechar:
                                // Trait turns distance into coverage: with a half-width of 1.2,
                                // distances up to 0.7 give 1 and distances from 1.7 give 0.
                                a = Trait(Mathf.Min(DistSegment(px, py, 9, 9, 23, 23), DistSegment(px, py, 23, 9, 9, 23)), 1.2f);
                                break;
                            case Icone.Minimizar:
                                a = Trait(DistSegment(px, py, 9, 17, 23, 17), 1.1f);
                                break;
                            case Icone.Mais:
                                a = Trait(Mathf.Min(DistSegment(px, py, 16, 8, 16, 24), DistSegment(px, py, 8, 16, 24, 16)), 1.3f);
                                break;
                            case Icone.SetaCima:
                                a = Remplir(DansTriangle(px, py, 16, 11, 23, 21, 9, 21));
                                break;
                            case Icone.SetaBaixo:
                                a = Remplir(DansTriangle(px, py, 9, 12, 23, 12, 16, 22));
                                break;
                            case Icone.Engrenagem:
                                a = Engrenagem(px, py);
                                break;
                            case Icone.Globo:
                                a = Globo(px, py);
                                break;
                            case Icone.Cadeado:
                                a = Cadeado(px, py);
                                break;
                            case Icone.Clipe:
                                // sqrt(4dx² + dy²) = 9 is an ellipse with half-width 4.5 and
                                // half-height 9, drawn as a stroke along its outline.
                                a = Trait(Mathf.Abs(Mathf.Sqrt((px - 16) * (px - 16) * 4 + (py - 16) * (py - 16)) - 9f), 1.1f);
                                break;
                            case Icone.Verificado:
                                a = Trait(Mathf.Min(DistSegment(px, py, 8, 17, 14, 23), DistSegment(px, py, 14, 23, 25, 10)), 1.6f);
                                break;
                            default:
                                // Not reached by the declared values; it leaves a fully
                                // transparent icon.
                                a = 0f;
                                break;
                        }
                        t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(a)));
                    }
                return Creer(t, Vector4.zero);
            });
        }

        // Trazo: distancia -> cobertura con ~1px de antialias
        private static float Trait(float distance, float demiEpaisseur) => Mathf.Clamp01(demiEpaisseur + 0.5f - distance);
        /// <summary>
        /// No sub-sampling here, so the arrow triangles get hard 0 or 1 edges, unlike the strokes.
        /// </summary>
        private static float Remplir(bool dedans) => dedans ? 1f : 0f;

        /// <summary>
        /// The point is inside, or on an edge, when the three edge cross products do not have mixed
        /// signs. This works for either winding order of the vertices.
        /// </summary>
        private static bool DansTriangle(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool neg = d1 < 0 || d2 < 0 || d3 < 0;
            bool pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static float Engrenagem(float x, float y)
        {
            float dx = x - 16, dy = y - 16;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            float ang = Mathf.Atan2(dy, dx);
            // cos(8θ) > 0.2 gives 8 lobes. Each covers 2 * acos(0.2) / 8 ≈ 0.34 rad of a 0.79 rad
            // period, so teeth are about 44% of the rim; the edges are hard.
            float rb = Mathf.Cos(ang * 8) > 0.2f ? 11.5f : 8.5f;   // 8 dientes
            // The 4.2 lower bound leaves a hole in the centre.
            return r <= rb && r >= 4.2f ? 1f : 0f;
        }

        private static float Globo(float x, float y)
        {
            float dx = x - 16, dy = y - 16;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            // The outline ring sits at radius 10. The ellipse with half-width 10/sqrt(3.2) ≈ 5.6
            // and the two centre lines are each clipped to the disc, and Max merges all four
            // strokes.
            float contorno = Trait(Mathf.Abs(r - 10f), 0.9f);
            float meridiano = Trait(Mathf.Abs(Mathf.Sqrt(dx * dx * 3.2f + dy * dy) - 10f), 0.8f) * (r <= 10.5f ? 1 : 0);
            float ecuador = Trait(Mathf.Abs(dy), 0.8f) * (r <= 10f ? 1 : 0);
            float polo = Trait(Mathf.Abs(dx), 0.8f) * (r <= 10f ? 1 : 0);
            return Mathf.Max(contorno, Mathf.Max(meridiano, Mathf.Max(ecuador, polo)));
        }

        private static float Cadeado(float x, float y)
        {
            // The body is a hard-edged rectangle in the lower part, with y measured from the top.
            bool cuerpo = x >= 9 && x <= 23 && y >= 15 && y <= 26;
            // The shackle is the half of a radius-5.5 ring around (16, 15) that lies above y =
            // 15.5.
            float asa = y <= 15.5f ? Trait(Mathf.Abs(Mathf.Sqrt((x - 16) * (x - 16) + (y - 15) * (y - 15)) - 5.5f), 1.2f) : 0f;
            return Mathf.Max(cuerpo ? 1f : 0f, asa);
        }
    }
}
