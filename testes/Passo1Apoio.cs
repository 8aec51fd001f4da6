/*
 * Test helpers for the launcher's HTTP and account code. TransporteTeste records every request and
 * answers it through a supplied function. ProtecaoTeste protects secrets with a readable prefix.
 * Apoio builds tokens and service bundles whose waiting functions finish at once, and reads fields
 * back from sent request bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;

namespace Quanera.Testes
{
    sealed class TransporteTeste : ITransporteHttp
    {
        /// <summary>
        /// Requests are added under a lock because concurrent callers may send at the same time.
        /// Para filters the recorded list by URL substring.
        /// </summary>
        public readonly List<PedidoHttp> Pedidos = new List<PedidoHttp>();
        readonly Func<PedidoHttp, CancellationToken, Task<RespostaHttp>> _responder;

        /// <summary>
        /// The synchronous form wraps each answer in a completed task and ignores cancellation.
        /// </summary>
        public TransporteTeste(Func<PedidoHttp, RespostaHttp> responder) : this((p, ct) => Task.FromResult(responder(p))) { }
        public TransporteTeste(Func<PedidoHttp, CancellationToken, Task<RespostaHttp>> responder) { _responder = responder; }

        public Task<RespostaHttp> Enviar(PedidoHttp pedido, CancellationToken ct)
        {
            lock (Pedidos) Pedidos.Add(pedido);
            return _responder(pedido, ct);
        }

        public List<PedidoHttp> Para(string arquivo) => Pedidos.Where(p => p.Url.Contains(arquivo)).ToList();

        public static RespostaHttp Json(int status, object corpo)
            => new RespostaHttp { Status = status, Corpo = JsonConvert.SerializeObject(corpo) };
    }

    sealed class ProtecaoTeste : IProtecaoSegredo
    {
        public bool Disponivel => true;
        public string Proteger(string segredo) => "p:" + segredo;
        /// <summary>
        /// Only text starting with p: is turned back into a secret. Anything else, null included,
        /// yields null, so a damaged stored value counts as absent.
        /// </summary>
        public string Desproteger(string protegido) => protegido != null && protegido.StartsWith("p:") ? protegido.Substring(2) : null;
    }

    static class Apoio
    {
        public static readonly DateTimeOffset T0 = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

        // A JWT (header.payload.signature): JetonQuanera reads the base64url JSON payload.
        public static string Jeton(string env, DateTimeOffset exp)
        {
            // The payload holds exp in Unix seconds, the environment, and an account id that is
            // always 7.
            var json = JsonConvert.SerializeObject(new { exp = exp.ToUnixTimeSeconds(), env, account_id = "7" });
            // Base64 becomes base64url by dropping the padding and swapping + and / for - and _.
            // The header and signature parts are fixed text.
            return "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
        }

        public static ServicosLauncher Servicos(ITransporteHttp t, Func<SessaoAberta> sessao, Func<DateTimeOffset> agora,
            Action<string> navegador = null)
            => new ServicosLauncher(new ApiQuanera(t, (d, ct) => Task.CompletedTask), sessao, () => "pt_BR", navegador,
                (d, ct) => Task.CompletedTask, agora);

        /// <summary>
        /// Parses the JSON body of a sent request and returns one field as text, or null when the
        /// field is absent.
        /// </summary>
        public static string Campo(PedidoHttp p, string nome) => ApiQuanera.LerObjeto(p.Corpo)[nome]?.ToString();
    }
}
