/*
 * Runs the community forum and the support-request screens on the shared model M. Most actions
 * reset M's flags and error, ask Fonte to load or send, and finish in FimComunidade or FimSuporte.
 * Those two handlers turn an error code into the text shown to the user and call M.Notificar.
 * After a successful reply or close, the open topic or request is reloaded from the server instead
 * of being changed locally. The static helpers at the end turn support category and state codes
 * into Portuguese display names.
 */
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;
using Quanera.UI.Forum;

namespace Quanera.Launcher.Nucleo
{
    public partial class Controlador
    {
        // ---- comunidade

        public void EscolherCategoria(string id)
        {
            // A null id becomes "". Clearing Topico and NovoTopico returns to the list view. The
            // callback here is M.Notificar itself, so this load's result never passes through
            // FimComunidade.
            M.CategoriaId = id ?? "";
            M.Topico = null;
            M.NovoTopico = false;
            M.Erro = "";
            Fonte.CarregarTopicos(M, M.Notificar);
        }

        /// <summary>Abre o tópico na página da comunidade (também dos destaques do início e dos links [topico]).</summary>
        public void AbrirTopico(long id)
        {
            // Callers on other pages, such as the home highlights or a [topico] link, are moved to
            // the community page first. A caller already on it is not sent there again.
            if (M.Pagina != Pagina.Comunidade) IrPara(Pagina.Comunidade);
            M.NovoTopico = false;
            M.Erro = "";
            Fonte.CarregarTopico(M, id, FimComunidade);
        }

        /// <summary>Volta do tópico aberto para a lista, que se recarrega.</summary>
        public void FecharTopico()
        {
            // Topico is cleared before IrPara so that the community page shows the list and not
            // the topic that was open.
            M.Topico = null;
            IrPara(Pagina.Comunidade);
        }

        public void ResponderTopico(string corpo)
        {
            // With no open topic there is nothing to reply to. The id is copied before the
            // asynchronous call, so the reload fetches this same topic even if M.Topico changes in
            // the meantime.
            if (M.Topico == null) return;
            long id = M.Topico.Id;
            Fonte.ResponderTopico(M, id, corpo, erro =>
            {
                // A resposta aparece pelo tópico recarregado, como o servidor o guardou.
                if (string.IsNullOrEmpty(erro)) Fonte.CarregarTopico(M, id, FimComunidade);
                else FimComunidade(erro);
            });
        }

        public void NovoTopico()
        {
            // Starting a new topic closes any open one and clears an old error, so the empty form
            // shows no message.
            M.NovoTopico = true;
            M.Topico = null;
            M.Erro = "";
            M.Notificar();
        }

        public void CancelarNovoTopico()
        {
            M.NovoTopico = false;
            M.Erro = "";
            M.Notificar();
        }

        /// <summary>Publica o tópico; a fonte o deixa aberto em M.Topico.</summary>
        public void CriarTopico(string categoria, string titulo, string corpo)
        {
            // Only a successful publish clears the form flag. FimComunidade runs in both cases, so
            // after a failure the form stays open and shows the error.
            Fonte.CriarTopico(M, categoria, titulo, corpo, erro =>
            {
                if (string.IsNullOrEmpty(erro)) M.NovoTopico = false;
                FimComunidade(erro);
            });
        }

        /// <summary>Um link clicado no corpo de uma mensagem: [url] abre fora, [topico=N] abre o tópico N.</summary>
        public void AbrirLinkForum(ForumLink link)
        {
            // A null link is ignored. TopicId is checked first, so a link with both a topic and a
            // Url opens the topic inside the launcher.
            if (link == null) return;
            if (link.TopicId > 0) AbrirTopico(link.TopicId);
            else if (!string.IsNullOrEmpty(link.Url)) Fonte.AbrirLink(link.Url);
        }

        private void FimComunidade(string erro)
        {
            // A null or "" code clears the error. CodigosApi.PedidoFechado becomes "Este tópico
            // está fechado.", and any unmapped code goes through Mensagem.
            M.Erro = string.IsNullOrEmpty(erro) ? ""
                : erro == CodigosApi.PedidoFechado ? "Este tópico está fechado."
                : erro == CodigosApi.RespostaInvalida ? "Tópico não encontrado."
                : Mensagem(erro);
            M.Notificar();
        }

        // ---- suporte

        public void AbrirPedido(long id)
        {
            // Works like AbrirTopico, but for the support page and M.NovoPedido.
            if (M.Pagina != Pagina.Suporte) IrPara(Pagina.Suporte);
            M.NovoPedido = false;
            M.Erro = "";
            Fonte.CarregarPedido(M, id, FimSuporte);
        }

        /// <summary>Volta do pedido aberto para a lista, que se recarrega.</summary>
        public void FecharPedido()
        {
            M.Pedido = null;
            IrPara(Pagina.Suporte);
        }

        public void NovoPedido()
        {
            M.NovoPedido = true;
            M.Pedido = null;
            M.Erro = "";
            M.Notificar();
        }

        public void CancelarNovoPedido()
        {
            M.NovoPedido = false;
            M.Erro = "";
            M.Notificar();
        }

        /// <summary>Abre um pedido (personagem e compra 0 quando não se aplicam); a fonte o deixa aberto em M.Pedido.</summary>
        public void EnviarPedido(string categoria, long personagemId, long compraId, string mensagem)
        {
            // A successful send clears the new-request flag. After a failure the form stays open
            // and FimSuporte shows the reason.
            Fonte.EnviarPedido(M, categoria, personagemId, compraId, mensagem, erro =>
            {
                if (string.IsNullOrEmpty(erro)) M.NovoPedido = false;
                FimSuporte(erro);
            });
        }

        public void ResponderPedido(string mensagem)
        {
            if (M.Pedido == null) return;
            long id = M.Pedido.Id;
            // On success the request is reloaded by its copied id, so the reply appears as the
            // server stored it. On failure only the message is set.
            Fonte.ResponderPedido(M, id, mensagem, erro =>
            {
                if (string.IsNullOrEmpty(erro)) Fonte.CarregarPedido(M, id, FimSuporte);
                else FimSuporte(erro);
            });
        }

        public void EncerrarPedido()
        {
            if (M.Pedido == null) return;
            long id = M.Pedido.Id;
            // Closing also reloads on success, so the request's new state comes from the server.
            Fonte.EncerrarPedido(M, id, erro =>
            {
                if (string.IsNullOrEmpty(erro)) Fonte.CarregarPedido(M, id, FimSuporte);
                else FimSuporte(erro);
            });
        }

        private void FimSuporte(string erro)
        {
            // A null code counts as success, the same as "".
            switch (erro ?? "")
            {
                case "": M.Erro = ""; break;
                case CodigosApi.CamposAusentes:
                    // CamposAusentes is shown as the allowed message length, with both limits
                    // taken from CategoriasSuporte.
                    M.Erro = L.F("A mensagem deve ter entre {0} e {1} caracteres.", CategoriasSuporte.MensagemMin, CategoriasSuporte.MensagemMax);
                    break;
                case CodigosApi.PedidoFechado: M.Erro = "Este pedido está encerrado."; break;
                case CodigosApi.RespostaInvalida: M.Erro = "Pedido não encontrado."; break;
                case CodigosApi.PersonagemDeOutraConta: M.Erro = "Este personagem não é da sua conta."; break;
                case CodigosApi.CompraNaoEncontrada: M.Erro = "Compra não encontrada."; break;
                case CodigosApi.MuitosPedidosAbertos: M.Erro = "Você já tem muitos pedidos abertos."; break;
                case CodigosApi.MuitosPedidosHoje: M.Erro = "Você já abriu muitos pedidos hoje."; break;
                default: M.Erro = Mensagem(erro); break;
            }
            M.Notificar();
        }

        /// <summary>O nome (em português, para L.T) de uma categoria de CategoriasSuporte.Todas.</summary>
        public static string NomeCategoriaSuporte(string categoria)
        {
            switch (categoria)
            {
                case CategoriasSuporte.Pagamento: return "Pagamento";
                case CategoriasSuporte.Conta: return "Conta";
                case CategoriasSuporte.Perda: return "Perda de itens";
                case CategoriasSuporte.Denuncia: return "Denúncia";
                case CategoriasSuporte.Privacidade: return "Privacidade";
                // Any other value, null included, is shown as "Outro".
                default: return "Outro";
            }
        }

        /// <summary>O estado de um pedido como a tela o mostra (em português, para L.T).</summary>
        public static string NomeEstadoPedido(string estado)
        {
            switch (estado)
            {
                case CategoriasSuporte.EstadoAguardandoEquipe: return "Aguardando a equipe";
                case CategoriasSuporte.EstadoRespondido: return "Respondido";
                case CategoriasSuporte.EstadoFechado: return "Encerrado";
                // An unknown state is shown as its raw code, and null is shown as "".
                default: return estado ?? "";
            }
        }

        /// <summary>Um pedido encerrado não recebe respostas.</summary>
        public static bool PedidoEncerrado(string estado)
        {
            // Only EstadoFechado counts as closed. The other states still accept replies.
            return estado == CategoriasSuporte.EstadoFechado;
        }
    }
}
