/*
 * Forum requests that all go through the session check. Each public method builds its extra fields
 * and passes them to Post, which adds the forum address and calls PostSessao. PostSessao reads the
 * active session from the shared ContextoServicos, joins its token body with the extra fields and
 * posts through the Api. Reads are fully retried, while new topics and replies are retried only on
 * a 503.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Shared;

namespace Quanera.Launcher.Rede
{
    /// <summary>Fórum (AdressesQuanera.Forum).</summary>
    public sealed class ServicoForum
    {
        private readonly ContextoServicos _c;
        internal ServicoForum(ContextoServicos c) { _c = c; }

        public Task<Resultado<RespostaCategorias>> Categorias(CancellationToken ct = default)
            => Post<RespostaCategorias>("categories.php", null, Reessai.Completo, ct);

        /// <summary>
        /// The page number is sent as given, with no range check.
        /// </summary>
        public Task<Resultado<RespostaTopicos>> Topicos(string categoria, int pagina = 1, CancellationToken ct = default)
            => Post<RespostaTopicos>("threads.php", new Dictionary<string, object> { ["category"] = categoria ?? "", ["page"] = pagina },
                Reessai.Completo, ct);

        /// <summary>
        /// The "tr" field carries the API language.
        /// </summary>
        public Task<Resultado<RespostaTopico>> Topico(long id, CancellationToken ct = default)
            => Post<RespostaTopico>("thread.php", new Dictionary<string, object> { ["id"] = id, ["tr"] = _c.IdiomaApi }, Reessai.Completo, ct);

        /// <summary>Publicar tem efeito: só se reenvia num 503.</summary>
        public Task<Resultado<RespostaResponderForum>> Responder(long topicoId, string corpo, CancellationToken ct = default)
            => Post<RespostaResponderForum>("reply.php", new Dictionary<string, object> { ["thread_id"] = topicoId, ["body"] = corpo ?? "" },
                Reessai.Somente503, ct);

        public Task<Resultado<RespostaCriarTopico>> CriarTopico(string categoria, string titulo, string corpo, CancellationToken ct = default)
            => Post<RespostaCriarTopico>("create.php", new Dictionary<string, object>
            {
                ["category"] = categoria ?? "", ["title"] = titulo ?? "", ["body"] = corpo ?? "", ["lang"] = _c.IdiomaApi,
            }, Reessai.Somente503, ct);

        /// <summary>
        /// A null extra is allowed, as Categorias passes.
        /// </summary>
        private Task<Resultado<T>> Post<T>(string arquivo, Dictionary<string, object> extra, Reessai reessai, CancellationToken ct)
            => PostSessao<T>(_c, AdressesQuanera.Forum + arquivo, extra, reessai, ct);

        /// <summary>
        /// Fórum e suporte valem para Live e PBE, mas exigem uma sessão aberta e válida: sem ela a
        /// chamada nem sai (401), como no resgate de códigos.
        /// </summary>
        internal static Task<Resultado<T>> PostSessao<T>(ContextoServicos c, string url, Dictionary<string, object> extra,
            Reessai reessai, CancellationToken ct)
        {
            var s = c.SessaoAtiva();
            // Without a session or token, no request is sent and the failure comes back at once
            // with status 401.
            if (s == null || string.IsNullOrEmpty(s.Token)) return Task.FromResult(Resultado<T>.Falha(CodigosApi.SemSessao, 401));
            // The session is checked against the context's current time with a zero span, and the
            // failure also carries status 401, so SessaoExpirada is true for it.
            if (!s.Valida(c.Agora(), TimeSpan.Zero)) return Task.FromResult(Resultado<T>.Falha(CodigosApi.AuthRequerida, 401));
            var corpo = ContextoServicos.Corpo(s.Token);
            // A key in extra that is also in the token body overwrites that entry.
            if (extra != null) foreach (var kv in extra) corpo[kv.Key] = kv.Value;
            return c.Api.Post<T>(url, corpo, reessai, ct);
        }
    }
}
