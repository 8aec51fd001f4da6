/*
 * Turns the support endpoints into typed calls. Each public method builds a dictionary of form
 * fields and hands it to ServicoForum.PostSessao through the shared ContextoServicos, with a file
 * name appended to AdressesQuanera.Support. The two reads, Pedidos and Pedido, pass
 * Reessai.Completo. Criar, Responder and Encerrar change state on the server, so they pass
 * Reessai.Somente503. Null strings are replaced by empty strings before they are sent.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Shared;

namespace Quanera.Launcher.Rede
{
    /// <summary>Pedidos de suporte (AdressesQuanera.Support).</summary>
    public sealed class ServicoSuporte
    {
        /// <summary>
        /// The context is given at construction and is passed unchanged to every PostSessao call.
        /// </summary>
        private readonly ContextoServicos _c;
        internal ServicoSuporte(ContextoServicos c) { _c = c; }

        /// <summary>
        /// No extra fields are needed for the list, so extra is null.
        /// </summary>
        public Task<Resultado<RespostaPedidos>> Pedidos(CancellationToken ct = default)
            => Post<RespostaPedidos>("tickets.php", null, Reessai.Completo, ct);

        public Task<Resultado<RespostaPedido>> Pedido(long id, CancellationToken ct = default)
            => Post<RespostaPedido>("ticket.php", new Dictionary<string, object> { ["id"] = id }, Reessai.Completo, ct);

        /// <summary>Personagem e compra 0 quando não se aplicam. Abrir tem efeito: só se reenvia num 503.</summary>
        public Task<Resultado<RespostaCriarPedido>> Criar(string categoria, long personagemId, long compraId, string mensagem,
            CancellationToken ct = default)
            => Post<RespostaCriarPedido>("create.php", new Dictionary<string, object>
            {
                ["category"] = categoria ?? "", ["character_id"] = personagemId, ["purchase_id"] = compraId, ["message"] = mensagem ?? "",
            }, Reessai.Somente503, ct);

        /// <summary>
        /// A reply changes state in the same way as Criar, so it is also resent only on a 503.
        /// </summary>
        public Task<Resultado<RespostaEstadoPedido>> Responder(long id, string mensagem, CancellationToken ct = default)
            => Post<RespostaEstadoPedido>("reply.php", new Dictionary<string, object> { ["id"] = id, ["message"] = mensagem ?? "" },
                Reessai.Somente503, ct);

        /// <summary>Encerrar duas vezes não faz mal, mas a segunda é recusada: só se reenvia num 503.</summary>
        public Task<Resultado<RespostaEstadoPedido>> Encerrar(long id, CancellationToken ct = default)
            => Post<RespostaEstadoPedido>("close.php", new Dictionary<string, object> { ["id"] = id }, Reessai.Somente503, ct);

        /// <summary>
        /// This is the only route to the network. The URL is the Support base concatenated with
        /// arquivo, and no separator is added here.
        /// </summary>
        private Task<Resultado<T>> Post<T>(string arquivo, Dictionary<string, object> extra, Reessai reessai, CancellationToken ct)
            => ServicoForum.PostSessao<T>(_c, AdressesQuanera.Support + arquivo, extra, reessai, ct);
    }
}
