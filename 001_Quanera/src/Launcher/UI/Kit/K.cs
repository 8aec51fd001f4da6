/*
 * Builds Unity UI hierarchies in code. Static factories create GameObjects under a given parent,
 * attach Image, TextMeshPro, Selectable and layout components, and return the piece the caller
 * keeps working with. New elements are created through Rect, which anchors and pivots them at the
 * parent's top-left so that Pos can place them in design pixels with y growing downward. Esticar
 * turns a rect into an inset fill of its parent, and Tamanho feeds layout groups. Composite
 * widgets are assembled from Imagem, Aplat and Texto, then handed to helper components through
 * their Iniciar or Setup calls once all their children exist.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Quanera.Launcher.Integrations;
using Quanera.Launcher.Nucleo;
using L = Quanera.Launcher.Nucleo.L;

namespace Quanera.Launcher.UI.Kit
{
    /// <summary>
    /// Holds no fields. Each method works only on the transforms passed in or the objects it
    /// creates, so the methods can be called in any order once a parent exists.
    /// </summary>
    public static class K
    {
        // ============================================================
        // Rectangles
        // ============================================================

        public static RectTransform Rect(Transform pai, string nome)
        {
            // Layer 5 is Unity's built-in UI layer. The top-left anchor and pivot make every new
            // element agree with the coordinate convention of Pos.
            var go = new GameObject(nome, typeof(RectTransform)) { layer = 5 /* UI */ };
            var rt = (RectTransform)go.transform;
            // Passing false keeps the local values set below, rather than preserving the world
            // position from before parenting.
            rt.SetParent(pai, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            return rt;
        }

        /// <summary>Position in design pixels, origin top-left of the canvas.</summary>
        public static RectTransform Pos(this RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // y is negated because Unity's y axis points up. For example, Pos(rt, 10, 20, 100, 30)
            // gives anchoredPosition (10, -20) and size 100x30, with the top-left corner 20 px
            // below the parent's top. Anchors are reset first, so this also works on a rect that
            // Esticar stretched earlier.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// <summary>
        /// The parameters are insets from the parent's left, top, right and bottom edges. Negative
        /// values push the rect beyond the parent, as Placa does with -1.
        /// </summary>
        public static RectTransform Esticar(this RectTransform rt, float g = 0f, float h = 0f, float d = 0f, float b = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0f, 1f);
            // offsetMin holds the left and bottom insets and offsetMax holds the negated right and
            // top insets. For example, Esticar(rt, 14, 0, 14, 2) leaves 14 px on each side and 2
            // px at the bottom.
            rt.offsetMin = new Vector2(g, b);
            rt.offsetMax = new Vector2(-d, -h);
            return rt;
        }

        /// <summary>
        /// Size hints for the layout groups. Negative leaves the value untouched.
        /// </summary>
        public static LayoutElement Tamanho(this RectTransform rt, float largura = -1, float altura = -1, float flex = -1)
        {
            // Reuses an existing LayoutElement, so repeated calls adjust one set of hints rather
            // than stacking components.
            var le = rt.GetComponent<LayoutElement>();
            if (le == null) le = rt.gameObject.AddComponent<LayoutElement>();
            // Min and preferred are set together, so a layout group can neither shrink the element
            // below this size nor grow it from the preferred size.
            if (largura >= 0) { le.preferredWidth = largura; le.minWidth = largura; }
            if (altura >= 0)  { le.preferredHeight = altura; le.minHeight = altura; }
            // flex only sets the flexible width; flexible height is never touched here.
            if (flex >= 0)    { le.flexibleWidth = flex; }
            return le;
        }

        // ============================================================
        // Graphic widgets
        // ============================================================

        /// <summary>
        /// Graphic widget. The sprite's border decides the display: with a border it slices,
        /// without it scales like a picture.
        /// </summary>
        public static Image Imagem(Transform pai, string nome, Sprite sprite, Color cor, bool raycast = false)
        {
            var rt = Rect(pai, nome);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = cor;
            img.raycastTarget = raycast;
            // Without a border the Image keeps its default Simple type and stretches the whole
            // sprite. A null sprite draws a plain rectangle in the given colour.
            if (sprite != null && sprite.border != Vector4.zero)
                img.type = Image.Type.Sliced;
            return img;
        }

        /// <summary>
        /// Solid-colour fill. It is Imagem with the blank sprite, so the colour alone decides what
        /// is drawn.
        /// </summary>
        public static Image Aplat(Transform pai, string nome, Color cor, bool raycast = false)
            => Imagem(pai, nome, Sprites.Blanc, cor, raycast);

        public static TextMeshProUGUI Texto(Transform pai, string texto, float tamanho, Color cor,
            Peso peso = Peso.Regular, TextAlignmentOptions alinhar = TextAlignmentOptions.TopLeft,
            bool quebrar = true, float espacamento = 0f)
        {
            var rt = Rect(pai, "Texto");
            var t = rt.gameObject.AddComponent<TextoTraduzido>();
            // The font is picked from the weight. Titulo later overrides it with the heading font.
            t.font = Fontes.Texto(peso);
            t.fontSize = tamanho;
            t.color = cor;
            t.alignment = alinhar;
            t.textWrappingMode = quebrar ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Overflow lets text draw outside its rect instead of being clipped or truncated, so
            // rect sizes set by callers only matter for alignment and wrapping.
            t.overflowMode = TextOverflowModes.Overflow;
            t.characterSpacing = espacamento;
            // Labels never take raycasts, so clicks reach the Image or Selectable on the parent.
            // Button and field roots rely on this.
            t.raycastTarget = false;
            t.richText = true;
            t.fontFeatures = new List<UnityEngine.TextCore.OTL_FeatureTag>();
            // The text is assigned last, after the font, size, wrapping and features are in place.
            t.text = texto;
            return t;
        }

        /// <summary>Heading in gilded bronze display — recessed letter.</summary>
        public static TextMeshProUGUI Titulo(Transform pai, string texto, float tamanho,
            bool ouro = true, TextAlignmentOptions alinhar = TextAlignmentOptions.TopLeft, float espacamento = 0f)
        {
            // Texto is called with wrapping off, so headings always stay on one line. In gold mode
            // the base colour is white because TMP multiplies the vertex colour into the gradient,
            // and white leaves the gradient unchanged.
            var t = Texto(pai, texto, tamanho, ouro ? Color.white : Paleta.Texto,
                Peso.Regular, alinhar, false, espacamento);
            t.font = Fontes.Titulo;
            if (ouro)
            {
                t.enableVertexGradient = true;
                t.colorGradient = Paleta.GradienteOuro;
            }
            return t;
        }

        /// <summary>
        /// Small section label in gilded glitter, translated, upper case and widely spaced.
        /// </summary>
        public static TextMeshProUGUI Etiqueta(Transform pai, string texto, float tamanho = 11f)
            => Texto(pai, L.T(texto).ToUpperInvariant(), tamanho, Paleta.OuroClaro,
                     Peso.Bold, TextAlignmentOptions.TopLeft, false, 16f);

        // ============================================================
        // Standard plate and details
        // ============================================================

        /// <summary>Standard encasement: semi-transparent plate with engraved border.</summary>
        public static RectTransform Placa(Transform pai, string nome = "Placa", bool raycast = true)
        {
            // The three stops at 0, 0.55 and 1 go from the lightest to the darkest tone. The
            // sprite is tinted white, so its own colours show unaltered. The plate takes raycasts
            // by default, so clicks on it do not fall through to what lies behind.
            var fundo = Imagem(pai, nome, Sprites.DegradeVertical("placa",
                (0f, new Color(0.10980392f, 0.09803922f, 0.14509805f, 1f)),
                (0.55f, new Color(0.08235294f, 0.07450981f, 0.105882354f, 1f)),
                (1f, new Color(0.0627451f, 0.05490196f, 0.08235294f, 1f))), Color.white, raycast);

            // The frame overhangs the plate by one pixel on each side.
            var cadre = Imagem(fundo.transform, "Cadre", Sprites.CadrePlaca, Color.white);
            // The frame is a child of the plate, so it moves and resizes with it.
            Esticar((RectTransform)cadre.transform, -1f, -1f, -1f, -1f);
            cadre.gameObject.AddComponent<LayoutElement>().ignoreLayout = true; // kept out of the layout group
            return (RectTransform)fundo.transform;
        }

        /// <summary>Plain plate for items and slots: fill and picture border.</summary>
        public static Image Bordure(Transform pai, string nome, Color fond, Color bord, bool raycast = false)
            => Imagem(pai, nome, Sprites.Bordure(fond, bord), Color.white, raycast);

        /// <summary>Horizontal divider partitioning sections in backdrop.</summary>
        public static Image Separador(Transform pai, float x, float y, float w, Color? cor = null)
        {
            // The divider is 1 px tall and placed by its top-left corner. When no colour is passed
            // it uses the palette's divider colour.
            var s = Aplat(pai, "Separador", cor ?? Paleta.LinhaSeparadora);
            Pos((RectTransform)s.transform, x, y, w, 1f);
            return s;
        }

        /// <summary>
        /// Mini amethyst rhombus — accompanying detail of the card headings and the dividers.
        /// </summary>
        public static Image Losango(Transform pai, float cx, float cy, float escala = 1f, Color? cor = null)
        {
            var l = Imagem(pai, "Losango", Sprites.Losango, cor ?? Paleta.AmetistaLuz);
            // The rhombus is centred on (cx, cy). Its box is 32x40 times escala, shifted back by
            // half of each side. For example, with escala 1 and centre (100, 50), the box starts
            // at (84, 30).
            Pos((RectTransform)l.transform, cx - 16 * escala, cy - 20 * escala, 32 * escala, 40 * escala);
            return l;
        }

        public static Image Icone(Transform pai, Sprites.Icone qual, float x, float y, float tamanho, Color cor)
        {
            // The GameObject name takes the enum value's name, which makes icons easy to find in
            // the hierarchy. The icon is square, with its side set by tamanho.
            var img = Imagem(pai, "Icone" + qual, Sprites.Icon(qual), cor);
            Pos((RectTransform)img.transform, x, y, tamanho, tamanho);
            return img;
        }

        // ============================================================
        // Buttons
        // ============================================================

        /// <summary>Gilded bronze button with hammered bevel.</summary>
        public static BotaoLamina Botao(Transform pai, string texto, float x, float y, float w, float h, float tamanho = 18f)
        {
            // The GameObject name includes the label text. Position and size are set before the
            // Image and the button component are added.
            var raiz = Pos(Rect(pai, "Botao:" + texto), x, y, w, h);
            var img = raiz.gameObject.AddComponent<Image>();
            // No sprite is set here. The button component receives the image in Iniciar below.
            img.type = Image.Type.Sliced;
            var btn = raiz.gameObject.AddComponent<BotaoLamina>();

            // Shader label (controls its own colour and shadow)
            var t = Titulo(raiz, texto, tamanho, false, TextAlignmentOptions.Center);
            t.color = Paleta.Texto;
            t.enableAutoSizing = true;
            // Auto-sizing shrinks long labels down to 70% of the requested size, rounded. For
            // example, tamanho 18 gives a range of 13 to 18.
            t.fontSizeMin = Mathf.Round(tamanho * 0.70f);
            t.fontSizeMax = tamanho;
            // The label is inset 14 px on the left and right and 2 px from the bottom, which keeps
            // it clear of the button's edges.
            Esticar(t.rectTransform, 14, 0, 14, 2);

            // The height is rounded to whole pixels before being passed to the button component.
            btn.Iniciar(img, t, Mathf.RoundToInt(h));
            return btn;
        }

        /// <summary>
        /// Secondary link action with regular title in gilded reflection and a small solid underline,
        /// like "← Back".
        /// </summary>
        public static BotaoTexto BotaoSec(Transform pai, string texto, float x, float y, float tamanho = 14f)
        {
            var raiz = Rect(pai, "Link:" + texto);
            // Texto is called with wrapping off, so the link stays on one line and the measured
            // width below is the width of that single line.
            var t = Texto(raiz, texto, tamanho, Paleta.Titulo, Peso.SemiBold, TextAlignmentOptions.TopLeft, false);

            // The underline follows the width of the rendered text.
            var rtt = (RectTransform)t.transform;
            rtt.anchorMin = rtt.anchorMax = new Vector2(0f, 1f);
            rtt.pivot = new Vector2(0f, 1f);
            // The width is measured once at creation. The root, the text rect and the underline
            // are all sized from it, so later text changes do not resize them.
            float w = t.GetPreferredValues(t.text).x;
            // The root is tamanho + 8 tall and the text rect tamanho + 5. For example, with
            // tamanho 14 the root is 22 px tall and the underline sits at y 20, inside it.
            Pos(raiz, x, y, w, tamanho + 8);
            Pos(rtt, 0, 0, w + 2, tamanho + 5);

            var sub = Aplat(raiz, "Sublinhado", Paleta.Ouro);
            Pos((RectTransform)sub.transform, 0, tamanho + 6, w, 1);

            // Texto turns raycasts off, so this transparent Image is what makes the whole link
            // area clickable. The other Image, the underline, takes no raycasts.
            var img = raiz.gameObject.AddComponent<Image>(); // raycast target transparent
            img.color = new Color(0, 0, 0, 0);
            var b = raiz.gameObject.AddComponent<BotaoTexto>();
            // Iniciar receives the text and the underline along with four palette colours for the
            // button component to use.
            b.Iniciar(t, sub, Paleta.Titulo, Paleta.OuroReflexo, Paleta.Ouro, Paleta.OuroClaro);
            return b;
        }

        public static BotaoTexto BotaoFantasma(Transform pai, string texto, float x, float y, float h = 34f, float tamanho = 14f)
        {
            var raiz = Rect(pai, "Fantasma:" + texto);
            var img = raiz.gameObject.AddComponent<Image>();
            img.sprite = Sprites.Bordure(Paleta.Aba, Paleta.OuroSombra);
            img.type = Image.Type.Sliced;

            var t = Texto(raiz, texto, tamanho, Paleta.Texto, Peso.SemiBold, TextAlignmentOptions.Center, false);
            // The width is the text's preferred width plus 30 px of padding. Because the text is
            // centred and stretched over the root, that padding splits into 15 px on each side.
            float w = t.GetPreferredValues(t.text).x + 30f;
            Pos(raiz, x, y, w, h);
            Esticar(t.rectTransform);

            var b = raiz.gameObject.AddComponent<BotaoTexto>();
            // The button component receives the text and the bordered background Image.
            b.IniciarFantasma(t, img);
            return b;
        }

        /// <summary>
        /// Transparent clickable area over an existing PNG element — a crested map point or family card
        /// already painted.
        /// </summary>
        public static Clicavel Clicavel(RectTransform alvo)
        {
            // An existing Graphic, such as the painted PNG itself, is reused as the hit surface. A
            // transparent Image is added only when the target has none.
            var g = alvo.GetComponent<Graphic>();
            if (g == null)
            {
                var img = alvo.gameObject.AddComponent<Image>();
                img.color = new Color(0, 0, 0, 0);
                g = img;
            }
            // Raycasts are turned on even if the existing Graphic had them off, since without them
            // the area cannot be clicked.
            g.raycastTarget = true;
            var c = alvo.gameObject.GetComponent<Clicavel>();
            // An existing Clicavel is returned instead of adding a second one, so calling this
            // twice on the same target is harmless.
            return c != null ? c : alvo.gameObject.AddComponent<Clicavel>();
        }

        // ============================================================
        // Field, checkbox, selection
        // ============================================================

        /// <summary>Input field — placeholder and field text in the body font.</summary>
        public static TMP_InputField Campo(Transform pai, float x, float y, float w, float h,
            string placeholder, bool senha = false, float tamanho = 15f)
        {
            // The field background uses the recessed field sprite. It also becomes the input's
            // target graphic below.
            var raiz = Pos(Rect(pai, "Campo"), x, y, w, h);
            var fundo = raiz.gameObject.AddComponent<Image>();
            fundo.sprite = Sprites.Campo(Paleta.OuroSombra);
            fundo.type = Image.Type.Sliced;

            // The text zone is inset 14 px on each side. RectMask2D clips the placeholder, the
            // typed text and the caret to it while the input scrolls horizontally.
            var zona = Esticar(Rect(raiz, "Zona"), 14, 0, 14, 0);
            zona.gameObject.AddComponent<RectMask2D>();

            // The placeholder is drawn at 80% of its palette colour's alpha, which keeps it
            // fainter than typed text.
            var ph = Texto(zona, placeholder, tamanho, Paleta.ComAlfa(Paleta.Texto3, 0.80f),
                           Peso.Regular, TextAlignmentOptions.Left, false);
            Esticar(ph.rectTransform);

            // The typed-text component is created with an empty string and marked with Literal, so
            // what the user types is shown as entered.
            var txt = Texto(zona, "", tamanho, Paleta.Texto, Peso.Regular,
                            TextAlignmentOptions.Left, false).Literal();
            Esticar(txt.rectTransform);

            // TMP_InputField is added only after the viewport, text and placeholder exist, so all
            // of its references can be wired right away.
            var input = raiz.gameObject.AddComponent<TMP_InputField>();
            input.textViewport = zona;
            input.textComponent = txt;
            input.placeholder = ph;
            input.fontAsset = txt.font;
            input.pointSize = tamanho;
            input.caretColor = Paleta.AmetistaBrilho;
            input.customCaretColor = true;
            input.selectionColor = Paleta.ComAlfa(Paleta.AmetistaLuz, 0.45f);
            input.contentType = senha ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
            // The bullet replaces the default asterisk in password mode only.
            if (senha) input.asteriskChar = '•';
            input.targetGraphic = fundo;

            // FocoCampo receives the background and the input, and is added last so both are fully
            // configured before it sees them.
            raiz.gameObject.AddComponent<FocoCampo>().Iniciar(fundo, input);
            return input;
        }

        /// <summary>
        /// Checkbox: square that changes sprite when checked, text next to it,
        /// whole strip as a click surface. Returns the toggle it creates.
        /// </summary>
        public static Toggle Caixa(Transform pai, string texto, float x, float y, float largura,
            float tamanho = 13f, Color? corTexto = null)
        {
            var raiz = Rect(pai, "Caixa");

            // The square itself takes raycasts and is the toggle's target graphic. It starts with
            // the unchecked sprite.
            var caixa = Imagem(raiz, "Quadrado", Sprites.Caixa(false), Color.white, true);
            Pos((RectTransform)caixa.transform, 0f, 2f, 15f, 15f);

            var t = Texto(raiz, texto, tamanho, corTexto ?? Paleta.Texto2, Peso.Regular,
                          TextAlignmentOptions.TopLeft, true);
            t.lineSpacing = 4;
            // The label wraps within largura - 24, and its height is at least 18 px. For example,
            // a one-line label whose preferred height is below 18 gets 18, while three wrapped
            // lines get their full measured height.
            float h = Mathf.Max(18f, t.GetPreferredValues(t.text, largura - 24f, 0f).y);
            Pos((RectTransform)t.transform, 24f, 0f, largura - 24f, h);
            // The root gets the same height as the label. AlturaCaixa reads it back from here.
            Pos(raiz, x, y, largura, h);

            // This transparent Image on the root makes the whole strip clickable, label included,
            // since Texto turns off the label's raycasts.
            var area = raiz.gameObject.AddComponent<Image>();
            area.color = new Color(0, 0, 0, 0);

            var toggle = raiz.gameObject.AddComponent<Toggle>();
            // With no colour transition, the only visual feedback is the sprite swap in the
            // listener below.
            toggle.transition = Selectable.Transition.None;
            toggle.targetGraphic = caixa;
            // The sprite is updated only through onValueChanged, from whatever value the toggle
            // reports.
            toggle.onValueChanged.AddListener(v => caixa.sprite = Sprites.Caixa(v));
            return toggle;
        }

        /// <summary>
        /// Returns the height Caixa set on the root, so callers can stack several checkboxes one
        /// under another.
        /// </summary>
        public static float AlturaCaixa(Toggle t) => ((RectTransform)t.transform).sizeDelta.y;
        /// <summary>
        /// Returns the first TextMeshProUGUI under the toggle. In a checkbox built by Caixa, that
        /// is its only text, the label.
        /// </summary>
        public static TextMeshProUGUI CheckboxLabel(Toggle t)
            => t.GetComponentInChildren<TextMeshProUGUI>();

        /// <summary>
        /// Lays a clickable area over the label of <paramref name="caixa"/> that hands over to
        /// <paramref name="aoAbrir"/>; the box stays checkable.
        /// </summary>
        public static void AddLabelLink(Toggle caixa, Action aoAbrir)
        {
            // Does nothing when the toggle has no label, for example one not built by Caixa.
            var t = CheckboxLabel(caixa);
            if (t == null) return;
            var rtt = (RectTransform)t.transform;
            var link = Rect(caixa.transform, "LabelLink");
            // Both rects use the top-left anchor and pivot from Rect and Pos, so copying the
            // position and size is enough to cover the label exactly. The square is left
            // uncovered, so clicking it still toggles the box.
            link.anchoredPosition = rtt.anchoredPosition;
            link.sizeDelta = rtt.sizeDelta;
            var g = link.gameObject.AddComponent<Image>();
            g.color = new Color(0, 0, 0, 0); // raycast target
            // The overlay is created after the label, so it is a later sibling and receives
            // raycasts first. LabelLink gets the toggle, the label and the callback.
            link.gameObject.AddComponent<LabelLink>().Setup(caixa, t, aoAbrir);
        }

        /// <summary>
        /// Dropdown styled as a recessed field; clicking opens a framed panel with the options.
        /// </summary>
        public static TMP_Dropdown Selecao(Transform pai, float x, float y, float w, float h,
            IList<string> opcoes, float tamanho = 14f)
        {
            // The closed dropdown looks like a field, using the same recessed sprite as Campo.
            var raiz = Pos(Rect(pai, "Selecao"), x, y, w, h);
            var img = raiz.gameObject.AddComponent<Image>();
            img.sprite = Sprites.Campo(Paleta.OuroSombra);
            img.type = Image.Type.Sliced;

            var legenda = Texto(raiz, "", tamanho, Paleta.Texto, Peso.SemiBold,
                                TextAlignmentOptions.Left, false).Literal();
            // The caption leaves 30 px on the right for the 16 px arrow, which sits at w - 26 and
            // is centred vertically at (h - 16) / 2.
            Esticar(legenda.rectTransform, 12, 0, 30, 0);

            // Gilded arrow, drawn and not typed
            Icone(raiz, Sprites.Icone.SetaBaixo, w - 26, (h - 16) / 2, 16, Paleta.OuroClaro);

            // Options panel, hidden while closed
            var template = Placa(raiz, "Template", true);
            // The panel is anchored to the bottom edge of the root and hangs down from its
            // top-centre pivot. A y of 2 overlaps the field by 2 px.
            template.anchorMin = new Vector2(0, 0);
            template.anchorMax = new Vector2(1, 0);
            template.pivot = new Vector2(0.5f, 1);
            template.anchoredPosition = new Vector2(0, 2);
            // Each option takes 32 px, plus 12 px for the viewport's top and bottom insets of 6.
            // The height is capped at 260. For example, 5 options give 172, 10 give 332 and are
            // capped to 260, and an empty list gives 12.
            template.sizeDelta = new Vector2(0, Mathf.Min(260, opcoes.Count * 32 + 12));
            var rolagem = template.gameObject.AddComponent<ScrollRect>();

            // The viewport is inset 4 px at the sides and 6 px at the top and bottom. RectMask2D
            // clips the item list when it scrolls.
            var viewport = Esticar(Rect(template, "Viewport"), 4f, 6f, 4f, 6f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Rect(viewport, "Content");
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            // The content starts one item tall and is anchored to the top, so extra items extend
            // it downward.
            content.sizeDelta = new Vector2(0, 32);
            rolagem.content = content;
            rolagem.viewport = viewport;
            rolagem.horizontal = false;
            rolagem.movementType = ScrollRect.MovementType.Clamped;

            // Model item, recreated for each option
            var item = Rect(content, "Item");
            // The item spans the content's full width at a fixed 32 px height. TMP_Dropdown copies
            // it for each option when the panel opens.
            item.anchorMin = new Vector2(0, 0.5f);
            item.anchorMax = new Vector2(1, 0.5f);
            item.sizeDelta = new Vector2(0, 32);
            var itemTog = item.gameObject.AddComponent<Toggle>();
            // This transparent fill takes raycasts and is the toggle's target graphic, so the
            // hover and selection colours below tint it.
            var itemFundo = Aplat(item, "Fundo", new Color(0, 0, 0, 0), true);
            Esticar(itemFundo.rectTransform);
            var marca = Aplat(item, "Marca", Paleta.AmetistaBrilho);
            Pos((RectTransform)marca.transform, 0, 0, 2, 32);
            var itemTxt = Texto(item, "", tamanho, Paleta.Texto, Peso.SemiBold,
                                TextAlignmentOptions.Left, false);
            Esticar(itemTxt.rectTransform, 12, 0, 8, 0);

            itemTog.targetGraphic = itemFundo;
            // The 2 px bar on the left is the toggle's check graphic, shown only on the item of
            // the current value.
            itemTog.graphic = marca;
            var cb = itemTog.colors;
            // Items are invisible at rest. colorMultiplier 1 applies the palette colours as given.
            cb.normalColor = new Color(0, 0, 0, 0);
            cb.highlightedColor = Paleta.Survol;
            cb.selectedColor = Paleta.SelecaoLista;
            cb.pressedColor = Paleta.SelecaoLista;
            cb.colorMultiplier = 1;
            itemTog.colors = cb;

            // The template is made inactive before TMP_Dropdown is added, so only the copies that
            // the dropdown creates are ever shown.
            template.gameObject.SetActive(false);

            var dd = raiz.gameObject.AddComponent<TMP_Dropdown>();
            dd.targetGraphic = img;
            dd.template = template;
            dd.captionText = legenda;
            dd.itemText = itemTxt;
            // The list is cleared first, so it holds exactly the given strings in their order.
            dd.options.Clear();
            foreach (var o in opcoes) dd.options.Add(new TMP_Dropdown.OptionData(o));
            // Shows the option at the current value, 0 for a new dropdown, in the caption. With no
            // options the caption is left empty.
            dd.RefreshShownValue();
            return dd;
        }

        // ============================================================
        // Scroll area
        // ============================================================

        /// <summary>
        /// Vertical scroll area with thin bar. Returns the content, where the layout groups go.
        /// The scroll rect is handed to the caller through <c>out ScrollRect scroll</c>.
        /// </summary>
        public static RectTransform Rolagem(Transform pai, out ScrollRect scroll, float espaco = 0f, RectOffset margem = null)
        {
            var raiz = Rect(pai, "Rolagem");
            scroll = raiz.gameObject.AddComponent<ScrollRect>();

            // The viewport leaves 8 px free on the right for the 4 px bar.
            var viewport = Esticar(Rect(raiz, "Viewport"), 0, 0, 8, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            // This transparent Image gives the scroll view a raycast surface, so wheel and drag
            // events register over empty gaps between rows.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0); // masque sous RectMask2D

            var conteudo = Rect(viewport, "Conteudo");
            // The content is pinned to the top and spans the full width. Its height comes only
            // from the ContentSizeFitter, which sums the children's preferred heights, the spacing
            // and the padding.
            conteudo.anchorMin = new Vector2(0, 1);
            conteudo.anchorMax = new Vector2(1, 1);
            conteudo.pivot = new Vector2(0.5f, 1);
            conteudo.sizeDelta = Vector2.zero;
            // The group sets both child width and child height but only forces the width to
            // expand. Children therefore need height hints, as given by Tamanho or Linha, to get
            // any height.
            var vlg = conteudo.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = espaco;
            vlg.padding = margem ?? new RectOffset();
            // A null margin becomes a zero RectOffset.
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            conteudo.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // Barre 4 px dans la marge droite — hors du masque, collée au bord.
            var barre = Rect(raiz, "Barra");
            // The bar is anchored to the right edge over the full height, 4 px wide. It sits 2 px
            // in from the edge, within the 8 px gap left by the viewport.
            barre.anchorMin = new Vector2(1, 0);
            barre.anchorMax = new Vector2(1, 1);
            barre.pivot = new Vector2(1, 1);
            barre.sizeDelta = new Vector2(4, 0);
            barre.anchoredPosition = new Vector2(-2, 0);
            var barraSc = barre.gameObject.AddComponent<Scrollbar>();
            // BottomToTop makes this a vertical bar whose value 1 means the top.
            barraSc.direction = Scrollbar.Direction.BottomToTop;
            // The handle fills a stretched Area child, which becomes the scrollbar's sliding area.
            // The handle takes raycasts so it can be dragged.
            var poignee = Aplat(Esticar(Rect(barre, "Area"), 0, 0, 0, 0), "Poignee", Paleta.OuroSombra, true);
            Esticar((RectTransform)poignee.transform);
            barraSc.handleRect = (RectTransform)poignee.transform;
            barraSc.targetGraphic = poignee;

            scroll.content = conteudo;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.verticalScrollbar = barraSc;
            // The bar hides when the content fits in the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Sets how far each mouse-wheel step scrolls.
            scroll.scrollSensitivity = 28f;
            return conteudo;
        }

        // ============================================================
        // Rows
        // ============================================================

        /// <summary>Empty row of fixed height for the layout groups.</summary>
        public static RectTransform Linha(Transform pai, float altura, string nome = "Linha")
        {
            var r = Rect(pai, nome);
            // Only the height is fixed. The width comes from the parent layout group.
            r.Tamanho(altura: altura);
            return r;
        }

        // ============================================================
        // Avatar
        // ============================================================

        /// <summary>
        /// Round portrait: outline, masked disc holding the picture and a gilded ring on top.
        /// The picture is cropped around the head through its uvRect.
        /// </summary>
        public static RectTransform Avatar(Transform pai, float x, float y, float tamanho, Texture2D portrait)
        {
            // The avatar is a square of side tamanho, placed by its top-left corner.
            var raiz = Pos(Rect(pai, "Avatar"), x, y, tamanho, tamanho);
            var contorno = Imagem(raiz, "Contorno", Sprites.Disque, Paleta.Contorno);
            // The outline disc is drawn first and reaches 2 px past the avatar on every side, so
            // it shows as a rim around the masked disc.
            Esticar((RectTransform)contorno.transform, -2, -2, -2, -2);

            var masque = Imagem(raiz, "Mascara", Sprites.Disque, new Color(0.133f, 0.114f, 0.165f));
            Esticar((RectTransform)masque.transform);
            // With showMaskGraphic on, the dark disc stays visible behind the photo. It shows
            // alone when the portrait is null and the photo is made transparent.
            masque.gameObject.AddComponent<Mask>().showMaskGraphic = true;

            // The photo is a stretched child of the mask, so the Mask cuts it to the disc's shape.
            var raw = Esticar(Rect(masque.transform, "Foto")).gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            DefinirPortrait(raw, portrait);

            // The ring is created last, so it draws above the photo.
            var anel = Imagem(raiz, "Anel", Sprites.Anneau(2), Paleta.OuroClaro);
            Esticar((RectTransform)anel.transform);
            return raiz;
        }

        public static void DefinirPortrait(RawImage raw, Texture2D portrait)
        {
            // The texture is assigned even when null. The colour then turns transparent so nothing
            // but the mask disc shows.
            raw.texture = portrait;
            raw.color = portrait != null ? Color.white : new Color(0, 0, 0, 0);
            // With no portrait, uvRect keeps whatever it held before.
            if (portrait == null) return;
            // head is the crop width as a fraction of the texture width, 480 / 1250 = 0.384.
            const float head = 480f / 1250f;
            // The fraction is converted to the texture's height so the crop is square in pixels.
            // For example, for a 1250x1875 texture, w = 0.384 × 1250 / 1875 = 0.256, which is 480
            // px both across and down.
            float w = head * portrait.width / portrait.height;
            const float top = 0.92f;
            // The crop is centred horizontally and ends at v 0.92, where UV v grows upward.
            // Continuing the example, it spans u 0.308 to 0.692 and v 0.664 to 0.92.
            raw.uvRect = new Rect(0.5f - head / 2f, top - w, head, w);
        }

        public static T Literal<T>(this T t) where T : TMP_Text
        {
            // Only translated text has a switch; any other TMP_Text is returned unchanged. Text
            // already set shows again as it was given, untranslated.
            if (t is TextoTraduzido tt && tt.Traduzir) { tt.Traduzir = false; tt.text = tt.Origem ?? tt.text; }
            // The same instance is returned, so the call chains onto Texto as in Campo and
            // Selecao.
            return t;
        }

        /// <summary>Shows or hides without rebuilding the hierarchy.</summary>
        public static void Ativo(this UnityEngine.Component c, bool ativo)
        {
            // SetActive is called only when activeSelf differs from the request. A null component
            // is ignored. activeSelf is the object's own flag, so an object under an inactive
            // parent can still report active.
            if (c != null && c.gameObject.activeSelf != ativo) c.gameObject.SetActive(ativo);
        }

        /// <summary>Destroys everything under a node to rebuild it from the current data.</summary>
        public static void Limpar(Transform t)
        {
            // Children are walked from last to first because each one is detached at once, which
            // lowers childCount and would otherwise shift the indices still to visit.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var fils = t.GetChild(i).gameObject;
                // In play mode, Destroy only takes effect at the end of the frame. Detaching first
                // means content rebuilt right afterwards does not find the old children in
                // childCount, layout groups or searches. In edit mode, DestroyImmediate removes
                // them at once.
                if (Application.isPlaying) { fils.transform.SetParent(null, false); UnityEngine.Object.Destroy(fils); }
                else UnityEngine.Object.DestroyImmediate(fils);
            }
        }
    }
}
