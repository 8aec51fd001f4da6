/*
 * Builds and refreshes the Suporte page of the app screen. ConstruirSuporte runs once and lays out
 * a title, an error line and a scrolling area. AtualizarSuporte runs on each refresh while the
 * page is shown, and rebuilds the scroll content only when a signature of the model changes. The
 * model picks one of three views: the new-request form, one open request with its messages, or the
 * list of requests. Buttons only forward the user's choices and typed text to the Controlador
 * (_c); the view follows once the model's signature fields change.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using Quanera.Launcher.Nucleo;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Launcher.UI.Kit;
using Quanera.UI.Forum;

namespace Quanera.Launcher.UI.Telas
{
    public partial class TelaApp
    {
        private RectTransform _supConteudo;
        private TextMeshProUGUI _supErro;
        /// <summary>
        /// Last signature built by AtualizarSuporte; it starts null, so the first refresh always
        /// builds the content.
        /// </summary>
        private string _supAssinatura;
        /// <summary>
        /// Fields and dropdowns are created anew on every rebuild; click handlers read them through
        /// these fields, so they always see the current view's widgets.
        /// </summary>
        private TMP_InputField _supMensagem, _supResposta;
        private TMP_Dropdown _supCategoria, _supPersonagem, _supCompra;

        partial void ConstruirSuporte(RectTransform raiz)
        {
            K.Titulo(raiz, "Suporte", 26).rectTransform.Pos(24, 12, 400, 34);
            _supErro = K.Texto(raiz, "", 14, Paleta.Erro);
            _supErro.rectTransform.Pos(24, 40, LarguraFio, 20);
            // The content rect returned here is the parent of every row the three views add, and
            // it is what gets emptied before each rebuild.
            _supConteudo = K.Rolagem(raiz, out var rolagem, 6);
            K.Esticar((RectTransform)rolagem.transform, 24, 64, 24, 16);
        }

        partial void AtualizarSuporte()
        {
            var m = _c.M;
            // Set on every refresh, before the signature check, so a new error shows even when the
            // content stays as it is.
            _supErro.text = m.Erro;
            // The signature holds the form flag, the character and purchase counts (the form's
            // dropdowns depend on them), each request's id and state, and the open request's id,
            // message count and state. For example, with no form, 2 characters and 3 purchases it
            // begins "False|2,3", then adds "|7" and request 7's state.
            var sb = new StringBuilder().Append(m.NovoPedido).Append('|').Append(m.Personagens.Count).Append(',').Append(m.Historico.Count);
            foreach (var p in m.Pedidos) sb.Append('|').Append(p.Id).Append(p.Estado);
            if (m.Pedido != null) sb.Append("|P").Append(m.Pedido.Id).Append(',').Append(m.Pedido.Mensagens.Count).Append(m.Pedido.Estado);
            string assinatura = sb.ToString();
            // A change outside the signature, such as an edited message text, does not rebuild the
            // content.
            if (assinatura == _supAssinatura) return;
            _supAssinatura = assinatura;

            K.Limpar(_supConteudo);
            // The new-request form wins over an open request, which wins over the list.
            if (m.NovoPedido) MontarNovoPedido();
            else if (m.Pedido != null) MontarPedido(m.Pedido);
            else MontarPedidos();
        }

        private void MontarPedidos()
        {
            var m = _c.M;
            var topo = K.Linha(_supConteudo, 44);
            K.Titulo(topo, "Seus pedidos", 20, false).rectTransform.Pos(0, 6, 400, 30);
            K.Botao(topo, "Novo pedido", LarguraFio - 180, 0, 180, 38, 16).AoClicar.AddListener(_c.NovoPedido);
            if (m.Pedidos.Count == 0) K.Texto(K.Linha(_supConteudo, 30), "Você não tem pedidos de suporte.", 14, Paleta.Texto2);
            foreach (var p in m.Pedidos)
            {
                // Only the id is captured, so each row's click opens its own request.
                long id = p.Id;
                var linha = K.Linha(_supConteudo, 44, "Pedido");
                K.Aplat(linha, "Fundo", Paleta.FundoLinha).rectTransform.Esticar();
                K.Clicavel(linha).AoClicar.AddListener(() => _c.AbrirPedido(id));
                K.Texto(linha, p.Codigo, 14, Paleta.OuroClaro, Peso.SemiBold, quebrar: false).Literal().rectTransform.Pos(12, 12, 90, 20);
                K.Texto(linha, L.T(p.Assunto), 15, Paleta.Texto, quebrar: false).Literal().rectTransform.Pos(110, 11, 460, 22);
                // Closed requests show their state dimmed (Texto3); the others use the warning
                // colour.
                K.Texto(linha, Controlador.NomeEstadoPedido(p.Estado), 13, Controlador.PedidoEncerrado(p.Estado) ? Paleta.Texto3 : Paleta.Aviso,
                    quebrar: false).rectTransform.Pos(590, 13, 180, 18);
                K.Texto(linha, Formato.Data(p.Data), 13, Paleta.Texto3, quebrar: false).Literal().rectTransform.Pos(LarguraFio - 140, 13, 140, 18);
            }
        }

        private void MontarPedido(PedidoAberto p)
        {
            K.BotaoSec(K.Linha(_supConteudo, 28), "← Voltar", 0, 4).AoClicar.AddListener(_c.FecharPedido);
            var cab = K.Linha(_supConteudo, 40);
            K.Titulo(cab, p.Codigo + " · " + L.T(p.Assunto), 22, false).Literal().rectTransform.Pos(0, 4, LarguraFio - 200, 32);
            K.Texto(cab, Controlador.NomeEstadoPedido(p.Estado), 14, Paleta.Aviso, quebrar: false).rectTransform.Pos(LarguraFio - 190, 12, 190, 18);
            foreach (var msg in p.Mensagens)
            {
                var cabeca = K.Linha(_supConteudo, 24, "Autor");
                K.Texto(cabeca, msg.Autor, 15, msg.Equipe ? Paleta.AmetistaBrilho : Paleta.Titulo, Peso.Bold, quebrar: false).Literal()
                    .rectTransform.Pos(0, 2, 300, 20);
                string papel = NomeCargo(msg.Equipe, msg.Cargo);
                K.Texto(cabeca, papel, 13, Paleta.AmetistaLuz, quebrar: false).Literal().rectTransform.Pos(310, 4, 300, 18);
                K.Texto(cabeca, Formato.Data(msg.Data), 13, Paleta.Texto3, quebrar: false).Literal().rectTransform.Pos(LarguraFio - 140, 4, 140, 18);
                // As mensagens do suporte são texto simples: nada do que foi escrito vira marcação.
                var corpo = K.Rect(_supConteudo, "Corpo");
                var t = K.Texto(corpo, ForumMarkup.EscapeText(msg.Corpo), 15, Paleta.Texto).Literal();
                // Measured at the full line width, so a long message that wraps gets a taller row;
                // the container gets the text height plus 8 units of spacing.
                float h = t.GetPreferredValues(t.text, LarguraFio, 0).y;
                t.rectTransform.Pos(0, 0, LarguraFio, h);
                corpo.Tamanho(altura: h + 8);
                K.Separador(K.Linha(_supConteudo, 12), 0, 6, LarguraFio);
            }
            // A closed request shows a note instead of the reply field and the close button.
            if (Controlador.PedidoEncerrado(p.Estado))
            {
                K.Texto(K.Linha(_supConteudo, 30), "Este pedido está encerrado.", 14, Paleta.Texto2);
                return;
            }
            var resp = K.Linha(_supConteudo, 50, "Resposta");
            _supResposta = K.Campo(resp, 0, 4, LarguraFio - 170, 40, "Escreva uma resposta…");
            // The reply text is read when the button is clicked, not when the row is built.
            K.Botao(resp, "Responder", LarguraFio - 160, 4, 160, 40, 16).AoClicar.AddListener(() => _c.ResponderPedido(_supResposta.text));
            K.BotaoFantasma(K.Linha(_supConteudo, 44), "Encerrar pedido", 0, 4).AoClicar.AddListener(_c.EncerrarPedido);
        }

        private void MontarNovoPedido()
        {
            var m = _c.M;
            K.BotaoSec(K.Linha(_supConteudo, 28), "← Voltar", 0, 4).AoClicar.AddListener(_c.CancelarNovoPedido);
            K.Titulo(K.Linha(_supConteudo, 40), "Novo pedido", 22, false).rectTransform.Pos(0, 4, 400, 32);

            var categorias = new List<string>();
            // Dropdown positions follow CategoriasSuporte.Todas, which the Enviar handler indexes
            // to map the choice back.
            foreach (var c in CategoriasSuporte.Todas) categorias.Add(L.T(Controlador.NomeCategoriaSuporte(c)));
            K.Texto(K.Linha(_supConteudo, 22), "Categoria", 13, Paleta.Texto2);
            _supCategoria = K.Selecao(K.Linha(_supConteudo, 44), 0, 0, 320, 38, categorias);

            // Entry 0 means no character, so character i of m.Personagens is entry i + 1.
            var personagens = new List<string> { L.T("Nenhum personagem") };
            foreach (var p in m.Personagens) personagens.Add(p.Nome);
            K.Texto(K.Linha(_supConteudo, 22), "Personagem (opcional)", 13, Paleta.Texto2);
            _supPersonagem = K.Selecao(K.Linha(_supConteudo, 44), 0, 0, 320, 38, personagens);

            // A compra é a posição no histórico da conta (a partir de 1); 0 é nenhuma.
            var compras = new List<string> { L.T("Nenhuma compra") };
            foreach (var h in m.Historico) compras.Add(L.T(h.Item) + " — " + Formato.Data(h.Data));
            K.Texto(K.Linha(_supConteudo, 22), "Compra (opcional)", 13, Paleta.Texto2);
            _supCompra = K.Selecao(K.Linha(_supConteudo, 44), 0, 0, 480, 38, compras);

            K.Texto(K.Linha(_supConteudo, 22), L.F("Mensagem (de {0} a {1} caracteres)", CategoriasSuporte.MensagemMin,
                CategoriasSuporte.MensagemMax), 13, Paleta.Texto2);
            _supMensagem = K.Campo(K.Linha(_supConteudo, 126), 0, 0, LarguraFio, 120, "Descreva o problema");
            K.Botao(K.Linha(_supConteudo, 50), "Enviar", 0, 6, 180, 40, 16).AoClicar.AddListener(() =>
            {
                // With three characters, choosing entry 2 sends Personagens[1].Id, and entry 0
                // sends 0; the bounds check also gives 0 if the model's list is shorter than the
                // dropdown when clicked.
                int pi = _supPersonagem.value;
                _c.EnviarPedido(CategoriasSuporte.Todas[_supCategoria.value],
                    pi > 0 && pi <= _c.M.Personagens.Count ? _c.M.Personagens[pi - 1].Id : 0, _supCompra.value, _supMensagem.text);
            });
        }
    }
}
