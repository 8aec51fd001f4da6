// Stand-in for Unity's renderer and input (not a Unity API): the screen as text, and the clicks and
// typing a user would do, addressed by the numbers the text shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityStandIn
{
    public static class Tela
    {
        internal static TMP_InputField Focado;

        /// <summary>
        /// The visible texts of the active hierarchy (roots in creation order, children in sibling order),
        /// rich-text tags stripped. Interactive elements are numbered, each on one line with the texts under it:
        /// "[3] Entrar", "[4] ____ E-mail" (empty field: placeholder), "[4] [texto]", "[5] [x] Lembrar-me",
        /// "[6] Português ▾ {Português | English}".
        /// </summary>
        public static string Texto()
        {
            var sb = new StringBuilder();
            var elementos = new List<GameObject>();
            foreach (var go in Raizes()) Percorrer(go, sb, elementos);
            return sb.ToString();
        }

        /// <summary>A left click sent to every IPointerClickHandler of element n (a field takes the focus).</summary>
        public static bool Clicar(int n)
        {
            var go = Elemento(n);
            if (go is null) return false;
            var campo = go.GetComponent<TMP_InputField>();
            Player.NoContexto(() =>
            {
                Focado = campo;
                var e = new PointerEventData { button = PointerEventData.InputButton.Left };
                foreach (var c in go.comps.ToArray())
                {
                    if (!c.destruido && c is IPointerClickHandler h)
                    {
                        try { h.OnPointerClick(e); }
                        catch (Exception x) { Player.Registrar(x); }
                    }
                }
            });
            return true;
        }

        /// <summary>Field n gets texto; dropdown n gets the option whose text is texto.</summary>
        public static bool Escrever(int n, string texto)
        {
            var go = Elemento(n);
            if (go is null) return false;
            var campo = go.GetComponent<TMP_InputField>();
            if (campo is object)
            {
                Player.NoContexto(() => { Focado = campo; campo.text = texto; });
                return true;
            }
            var dd = go.GetComponent<TMP_Dropdown>();
            if (dd is null) return false;
            int i = dd.options.FindIndex(o => SemTags(o.text) == texto);
            if (i < 0) return false;
            Player.NoContexto(() => dd.value = i);
            return true;
        }

        // ---- walking the hierarchy ------------------------------------

        static IEnumerable<GameObject> Raizes() => Player.Objetos.Where(g => !g.destruido && g.t.pai is null && g.activeSelf).ToList();

        static GameObject Elemento(int n)
        {
            var lista = new List<GameObject>();
            foreach (var go in Raizes()) Percorrer(go, null, lista);
            return n >= 1 && n <= lista.Count ? lista[n - 1] : null;
        }

        static bool Interativo(GameObject go)
            => go.comps.Any(c => !c.destruido && (c is IPointerClickHandler || c is TMP_InputField || c is TMP_Dropdown));

        /// <summary>Writes the lines of go's active subtree (sb may be null) and lists its elements in order.</summary>
        static void Percorrer(GameObject go, StringBuilder sb, List<GameObject> elementos)
        {
            if (go.destruido || !go.activeSelf) return;
            if (Interativo(go))
            {
                elementos.Add(go);
                var aninhados = new List<GameObject>();
                var rotulo = new List<string>();
                Rotulo(go, rotulo, aninhados, true);
                sb?.Append('[').Append(elementos.Count).Append("] ").Append(Linha(go, rotulo)).Append('\n');
                foreach (var a in aninhados) Percorrer(a, sb, elementos);
                return;
            }
            var t = Texto(go);
            if (t != null) sb?.Append(t).Append('\n');
            foreach (var f in go.t.filhos.ToArray()) Percorrer(f.go, sb, elementos);
        }

        /// <summary>Texts under an element, stopping at nested elements (listed after it).</summary>
        static void Rotulo(GameObject go, List<string> rotulo, List<GameObject> aninhados, bool raiz)
        {
            if (go.destruido || !go.activeSelf) return;
            if (!raiz && Interativo(go)) { aninhados.Add(go); return; }
            var t = Texto(go);
            if (t != null) rotulo.Add(t.Replace('\n', ' '));
            foreach (var f in go.t.filhos.ToArray()) Rotulo(f.go, rotulo, aninhados, false);
        }

        static string Linha(GameObject go, List<string> rotulo)
        {
            var campo = go.GetComponent<TMP_InputField>();
            if (campo is object)
            {
                if (campo.text.Length > 0) return "[" + campo.Mostrado + "]";
                var ph = campo.placeholder as TMP_Text;
                return "____ " + (ph is object ? SemTags(ph.text) : "");
            }
            var dd = go.GetComponent<TMP_Dropdown>();
            if (dd is object)
            {
                var escolhida = dd.value < dd.options.Count ? SemTags(dd.options[dd.value].text) : "";
                return escolhida + " ▾ {" + string.Join(" | ", dd.options.Select(o => SemTags(o.text))) + "}";
            }
            var texto = rotulo.Count > 0 ? string.Join(" ", rotulo) : "(" + go.nome + ")";
            var tog = go.GetComponent<Toggle>();
            if (tog is object) texto = (tog.isOn ? "[x] " : "[ ] ") + texto;
            var sel = go.GetComponent<Selectable>();
            if (sel is object && !sel.interactable) texto += " (inativo)";
            return texto;
        }

        /// <summary>The visible text of the TMP_Text on go, or null when there is none or it is blank or transparent.</summary>
        static string Texto(GameObject go)
        {
            var raw = go.GetComponent<RawImage>();   // a shown image: its size and the size drawn
            if (raw?.texture is Texture2D x && raw.color.a > 0.01f)
                return $"[imagem {x.width}×{x.height} em {raw.rectTransform.sizeDelta.x:0}×{raw.rectTransform.sizeDelta.y:0}]";
            var t = go.GetComponent<TMP_Text>();
            if (t is null || t.color.a <= 0.01f) return null;
            var s = (t.richText ? SemTags(t.text) : t.text).Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>Rich-text tags removed; what is inside &lt;noparse&gt; is kept as written; &lt;br&gt; is a new line.</summary>
        internal static string SemTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length)
            {
                if (s[i] == '<')
                {
                    if (string.Compare(s, i, "<noparse>", 0, 9, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int fim = s.IndexOf("</noparse>", i + 9, StringComparison.OrdinalIgnoreCase);
                        if (fim < 0) fim = s.Length;
                        sb.Append(s, i + 9, fim - i - 9);
                        i = Math.Min(s.Length, fim + 10);
                        continue;
                    }
                    int f = s.IndexOf('>', i + 1);
                    int outro = s.IndexOf('<', i + 1);
                    if (f > i + 1 && (outro < 0 || outro > f) && (char.IsLetter(s[i + 1]) || s[i + 1] == '/' || s[i + 1] == '#'))
                    {
                        if (string.Compare(s, i, "<br>", 0, 4, StringComparison.OrdinalIgnoreCase) == 0) sb.Append('\n');
                        i = f + 1;
                        continue;
                    }
                }
                sb.Append(s[i++]);
            }
            return sb.ToString();
        }
    }
}
