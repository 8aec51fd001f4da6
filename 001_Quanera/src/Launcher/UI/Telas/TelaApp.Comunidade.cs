/*
 * Builds the community forum page of TelaApp. A category column sits on the left, and one
 * scrollable column shows the topic list, an open topic, or the new-topic form.
 * AtualizarComunidade builds a signature from the model's categories, topics and open topic, and
 * rebuilds both areas only when it changes, so text typed into the reply or form fields survives
 * other refreshes. Message bodies are BBCode parsed by ForumMarkup.Parse into blocks; images load
 * asynchronously through the controller's Fonte and replace a placeholder. LinksForum attaches to
 * a text block and maps TextMeshPro link indices back to ForumLink objects on click.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.UI.Kit;
using Quanera.UI.Forum;

namespace Quanera.Launcher.UI.Telas
{
    public partial class TelaApp
    {
        /// <summary>Largura útil da coluna rolável das páginas comunidade e suporte.</summary>
        private const float LarguraFio = 940f;

        /// <summary>
        /// Both areas are emptied and rebuilt together whenever the signature changes.
        /// </summary>
        private RectTransform _comCategorias, _comConteudo;
        private TextMeshProUGUI _comErro;
        /// <summary>
        /// Last signature built; null until the first refresh, which therefore always builds.
        /// </summary>
        private string _comAssinatura;
        /// <summary>
        /// These references are replaced each time the content is rebuilt; the buttons read them at
        /// click time.
        /// </summary>
        private TMP_InputField _comResposta, _comTitulo, _comCorpo;
        private TMP_Dropdown _comCategoria;
        /// <summary>
        /// Category ids in dropdown order, so the selected index of _comCategoria can be turned
        /// back into an id when publishing.
        /// </summary>
        private readonly List<string> _comCategoriaIds = new List<string>();

        partial void ConstruirComunidade(RectTransform raiz)
        {
            K.Titulo(raiz, "Comunidade", 26).rectTransform.Pos(24, 12, 400, 34);
            _comCategorias = K.Rect(raiz, "Categorias").Pos(24, 60, 220, 600);
            _comErro = K.Texto(raiz, "", 14, Paleta.Erro);
            _comErro.rectTransform.Pos(264, 40, LarguraFio, 20);
            // The scroll view is stretched with insets of 264 left, 64 top, 24 right and 16
            // bottom, next to the category column.
            _comConteudo = K.Rolagem(raiz, out var rolagem, 6);
            K.Esticar((RectTransform)rolagem.transform, 264, 64, 24, 16);
        }

        partial void AtualizarComunidade()
        {
            var m = _c.M;
            // The error text is set on every call, outside the signature check, so it updates
            // without a rebuild.
            _comErro.text = m.Erro;
            // Categories add id and topic count, listed topics add id, reply count and time, and
            // an open topic adds id, message count and closed flag; changes to anything else, like
            // an edited title, do not rebuild.
            var sb = new StringBuilder(m.CategoriaId).Append('|').Append(m.NovoTopico);
            foreach (var c in m.Categorias) sb.Append('|').Append(c.Id).Append(c.Topicos);
            foreach (var t in m.Topicos) sb.Append('|').Append(t.Id).Append(',').Append(t.Respostas).Append(t.Quando);
            if (m.Topico != null) sb.Append("|T").Append(m.Topico.Id).Append(',').Append(m.Topico.Mensagens.Count).Append(m.Topico.Fechado);
            string assinatura = sb.ToString();
            if (assinatura == _comAssinatura) return;
            _comAssinatura = assinatura;

            // One button per category, stacked 34 px apart.
            K.Limpar(_comCategorias);
            float y = 0;
            foreach (var c in m.Categorias)
            {
                string id = c.Id;
                var b = K.BotaoSec(_comCategorias, L.F("{0} ({1})", L.T(c.Nome), c.Topicos), 0, y, 15);
                b.Rotulo.Literal();
                // A category is highlighted only while its topic list is shown, not while a topic
                // or the form is open.
                if (id == m.CategoriaId && m.Topico == null && !m.NovoTopico) b.CorTexto(Paleta.AmetistaBrilho);
                b.AoClicar.AddListener(() => _c.EscolherCategoria(id));
                y += 34;
            }

            // Clearing here discards any typed text, which is why it happens only on a signature
            // change.
            K.Limpar(_comConteudo);
            if (m.NovoTopico) MontarNovoTopico();
            else if (m.Topico != null) MontarTopico(m.Topico);
            else MontarTopicos();
        }

        private void MontarTopicos()
        {
            var m = _c.M;
            // If the selected category is not in the list, the header title is empty.
            var cat = m.Categorias.Find(c => c.Id == m.CategoriaId);
            var topo = K.Linha(_comConteudo, 44);
            K.Titulo(topo, cat != null ? cat.Nome : "", 20, false).Literal().rectTransform.Pos(0, 6, 600, 30);
            K.Botao(topo, "Novo tópico", LarguraFio - 180, 0, 180, 38, 16).AoClicar.AddListener(_c.NovoTopico);
            if (m.Topicos.Count == 0) K.Texto(K.Linha(_comConteudo, 30), "Nenhum tópico nesta categoria.", 14, Paleta.Texto2);
            foreach (var t in m.Topicos)
            {
                // id is captured by the row's click listener.
                long id = t.Id;
                var linha = K.Linha(_comConteudo, 56, "Topico");
                K.Aplat(linha, "Fundo", Paleta.FundoLinha).rectTransform.Esticar();
                K.Clicavel(linha).AoClicar.AddListener(() => _c.AbrirTopico(id));
                // Text starts at x 12 and shifts 96 px right when the pinned tag takes the left of
                // the row.
                float x = 12;
                if (t.Fixado)
                {
                    K.Etiqueta(linha, "Fixado", 10).rectTransform.Pos(x, 10, 90, 16);
                    x += 96;
                }
                K.Texto(linha, t.Titulo, 16, Paleta.Texto, Peso.SemiBold, quebrar: false).Literal().rectTransform.Pos(x, 8, 560, 22);
                // The role is appended after a middle dot only when NomeCargo returns a non-empty
                // name.
                string cargo = NomeCargo(false, t.Cargo);
                K.Texto(linha, cargo.Length == 0 ? t.Autor : t.Autor + " · " + cargo, 13, Paleta.Texto3)
                    .Literal().rectTransform.Pos(x, 32, 500, 18);
                // Singular wording only for exactly one reply; zero uses the plural form.
                K.Texto(linha, t.Respostas == 1 ? L.T("1 resposta") : L.F("{0} respostas", t.Respostas), 13, Paleta.Texto2).rectTransform.Pos(LarguraFio - 240, 18, 120, 18);
                K.Texto(linha, t.Quando, 13, Paleta.Texto3).Literal().rectTransform.Pos(LarguraFio - 110, 18, 100, 18);
            }
        }

        private void MontarTopico(TopicoAberto t)
        {
            K.BotaoSec(K.Linha(_comConteudo, 28), "← Voltar", 0, 4).AoClicar.AddListener(_c.FecharTopico);
            var cab = K.Linha(_comConteudo, 40);
            K.Titulo(cab, t.Titulo, 22, false).Literal().rectTransform.Pos(0, 4, LarguraFio - 160, 32);
            if (t.Fechado) K.Etiqueta(cab, "Fechado").rectTransform.Pos(LarguraFio - 150, 12, 150, 16);
            // Each message adds a header row, its body blocks and a separator row to the scroll
            // column.
            foreach (var msg in t.Mensagens)
            {
                var cabeca = K.Linha(_comConteudo, 24, "Autor");
                var autor = K.Texto(cabeca, msg.Autor, 15, msg.Equipe ? Paleta.AmetistaBrilho : Paleta.Titulo, Peso.Bold, quebrar: false).Literal();
                autor.rectTransform.Pos(0, 2, 300, 20);
                string papel = NomeCargo(msg.Equipe, msg.Cargo);
                K.Texto(cabeca, papel, 13, Paleta.AmetistaLuz, quebrar: false).Literal().rectTransform.Pos(310, 4, 300, 18);
                K.Texto(cabeca, Formato.Quando(msg.Data), 13, Paleta.Texto3, quebrar: false).Literal().rectTransform.Pos(LarguraFio - 110, 4, 110, 18);
                CorpoForum(_comConteudo, msg.Corpo, LarguraFio);
                K.Separador(K.Linha(_comConteudo, 12), 0, 6, LarguraFio);
            }
            // A closed topic gets a notice instead of the reply field and button.
            if (t.Fechado)
            {
                K.Texto(K.Linha(_comConteudo, 30), "Este tópico está fechado.", 14, Paleta.Texto2);
                return;
            }
            var resp = K.Linha(_comConteudo, 50, "Resposta");
            _comResposta = K.Campo(resp, 0, 4, LarguraFio - 170, 40, "Escreva uma resposta…");
            // The reply text is read from the current field at click time.
            K.Botao(resp, "Responder", LarguraFio - 160, 4, 160, 40, 16).AoClicar.AddListener(() => _c.ResponderTopico(_comResposta.text));
        }

        private void MontarNovoTopico()
        {
            var m = _c.M;
            K.BotaoSec(K.Linha(_comConteudo, 28), "← Voltar", 0, 4).AoClicar.AddListener(_c.CancelarNovoTopico);
            K.Titulo(K.Linha(_comConteudo, 40), "Novo tópico", 22, false).rectTransform.Pos(0, 4, 400, 32);
            // The id list is rebuilt with the dropdown, so the indices always match the current
            // categories.
            _comCategoriaIds.Clear();
            var nomes = new List<string>();
            foreach (var c in m.Categorias) { _comCategoriaIds.Add(c.Id); nomes.Add(L.T(c.Nome)); }
            K.Texto(K.Linha(_comConteudo, 22), "Categoria", 13, Paleta.Texto2);
            _comCategoria = K.Selecao(K.Linha(_comConteudo, 44), 0, 0, 320, 38, nomes);
            // A current category missing from the list selects the first option.
            _comCategoria.value = Math.Max(0, _comCategoriaIds.IndexOf(m.CategoriaId));
            K.Texto(K.Linha(_comConteudo, 22), "Título", 13, Paleta.Texto2);
            _comTitulo = K.Campo(K.Linha(_comConteudo, 46), 0, 0, LarguraFio, 40, "O assunto do tópico");
            K.Texto(K.Linha(_comConteudo, 22), "Mensagem", 13, Paleta.Texto2);
            _comCorpo = K.Campo(K.Linha(_comConteudo, 126), 0, 0, LarguraFio, 120, "Escreva a mensagem ([b], [i], [url], [img], [list]…)");
            var acoes = K.Linha(_comConteudo, 50);
            K.Botao(acoes, "Publicar", 0, 6, 180, 40, 16).AoClicar.AddListener(() =>
            {
                int i = _comCategoria.value;
                // With no categories the index 0 has no id, and an empty category is sent.
                _c.CriarTopico(i < _comCategoriaIds.Count ? _comCategoriaIds[i] : "", _comTitulo.text, _comCorpo.text);
            });
        }

        /// <summary>
        /// O corpo de uma mensagem do fórum: o BBCode passa por ForumMarkup.Parse e cada bloco se monta no
        /// estilo LauncherForumStyle.Body: texto rico, régua, e imagem (pendente até carregar).
        /// </summary>
        private void CorpoForum(Transform pai, string bbcode, float largura)
        {
            // Each block becomes its own row in pai, in document order, with heights taken from
            // LauncherForumStyle.Body.
            var doc = ForumMarkup.Parse(bbcode);
            var st = LauncherForumStyle.Body;
            foreach (var b in doc.Blocks)
            {
                switch (b.Kind)
                {
                    case ForumBlockKind.Text:
                    {
                        var linha = K.Rect(pai, "Bloco");
                        var t = st.CreateText(linha, 15, Paleta.Texto);
                        t.lineSpacing = st.LineSpacing;
                        t.text = b.RichText;
                        // Preferred height of the rich text wrapped at largura; the row takes that
                        // height plus the block gap.
                        float h = t.GetPreferredValues(b.RichText, largura, 0).y;
                        t.rectTransform.Pos(0, 0, largura, h);
                        linha.Tamanho(altura: h + st.BlockGap);
                        // Wires clicks on this block's link tags to _c.AbrirLinkForum.
                        LinksForum.Ligar(t, b.RichText, doc.Links, _c.AbrirLinkForum);
                        break;
                    }
                    case ForumBlockKind.Rule:
                    {
                        var linha = K.Linha(pai, st.RuleHeight, "Regua");
                        var traco = K.Imagem(linha, "Traco", st.FlatSprite, st.RuleColor);
                        ((RectTransform)traco.transform).Pos(0, st.RuleLineY, largura, st.RuleLineThickness);
                        break;
                    }
                    case ForumBlockKind.Image:
                    {
                        var linha = K.Linha(pai, st.ImagePendingHeight + st.BlockGap, "Imagem");
                        // The placeholder width is capped at the style maximum; x places it by
                        // alignment, e.g. 400 wide centred in 940 gives x 270.
                        float w = Mathf.Min(st.ImagePendingMaxWidth, largura);
                        float x = b.Align == ForumAlign.Center ? (largura - w) / 2 : b.Align == ForumAlign.Right ? largura - w : 0;
                        var lugar = K.Imagem(linha, "Pendente", st.FlatSprite, st.PendingColor);
                        ((RectTransform)lugar.transform).Pos(x, 0, w, st.ImagePendingHeight);
                        // Sem bytes, tamanho ou decodificação, o lugar pendente fica.
                        _c.Fonte.CarregarImagem(b.ImageUrl, dados =>
                        {
                            // !linha is true once Unity has destroyed the row, as after a page
                            // rebuild, and the late image is dropped; an unreadable header leaves
                            // the placeholder.
                            if (!linha || !ForumImageHeader.TryReadSize(dados, out int iw, out int ih)) return;
                            // The texture starts at the size read from the header; LoadImage then
                            // fills it from the encoded bytes.
                            var tex = new Texture2D(iw, ih, TextureFormat.RGBA32, false);
                            if (!tex.LoadImage(dados)) return;
                            // e is at most 1, so images are only shrunk to fit the width and
                            // ImageMaxHeight: a 1880-wide image in a 940 column gets e of 0.5 or
                            // less.
                            float e = Mathf.Min(1f, Mathf.Min(largura / iw, st.ImageMaxHeight / ih)), fw = iw * e, fh = ih * e;
                            // The placeholder is hidden and the row resized to the scaled height
                            // plus the gap before the picture is added.
                            lugar.gameObject.SetActive(false);
                            linha.Tamanho(altura: fh + st.BlockGap);
                            var foto = K.Rect(linha, "Foto").gameObject.AddComponent<UnityEngine.UI.RawImage>();
                            foto.texture = tex;
                            foto.rectTransform.Pos(b.Align == ForumAlign.Center ? (largura - fw) / 2 : b.Align == ForumAlign.Right ? largura - fw : 0, 0, fw, fh);
                        });
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Os links de um bloco de texto do fórum: o clique acha o &lt;link&gt; sob o ponteiro e abre o
    /// ForumLink da chave dele em ForumDocument.Links.
    /// </summary>
    public class LinksForum : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Captures keys such as l0 or l12 from link tags, in the order they occur in the text.
        /// </summary>
        private static readonly Regex Chave = new Regex("<link=\"(l[0-9]+)\">");
        private TMP_Text _texto;
        private readonly List<ForumLink> _links = new List<ForumLink>();
        private Action<ForumLink> _abrir;

        /// <summary>Liga o texto aos links que ele contém, na ordem em que aparecem; sem links, nada.</summary>
        public static void Ligar(TMP_Text texto, string rich, Dictionary<string, ForumLink> links, Action<ForumLink> abrir)
        {
            var achados = Chave.Matches(rich);
            // Text without link tags gets no component and stays out of raycasts.
            if (achados.Count == 0) return;
            var l = texto.gameObject.AddComponent<LinksForum>();
            l._texto = texto;
            l._abrir = abrir;
            // A key absent from links still gets a null slot so later indices keep lining up with
            // TextMeshPro's link order.
            foreach (Match a in achados) l._links.Add(links.TryGetValue(a.Groups[1].Value, out var f) ? f : null);
            // The text must be a raycast target, or the pointer click never reaches this
            // component.
            texto.raycastTarget = true;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only left clicks open links.
            if (e.button != PointerEventData.InputButton.Left) return;
            // TextMeshPro counts the links of a text in order, the same order as the keys found above.
            int i = TMP_TextUtilities.FindIntersectingLink(_texto, e.position, e.pressEventCamera);
            // -1 means no link under the pointer; the bounds check also covers a text whose link
            // count differs from the keys found.
            if (i >= 0 && i < _links.Count) _abrir?.Invoke(_links[i]);
        }
    }
}
