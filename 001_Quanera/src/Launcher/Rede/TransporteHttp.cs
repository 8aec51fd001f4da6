using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quanera.Launcher.Rede
{
    /// <summary>
    /// Transporte sobre HttpClient. Com um servidor definido (--servidor URL) todo pedido vai ao
    /// esquema, host e porta dele, com o caminho e a query da URL original.
    /// </summary>
    public sealed class TransporteHttp : ITransporteHttp
    {
        /// <summary>No client-side timeout: ApiQuanera bounds each attempt through the token.</summary>
        private static readonly HttpClient Cliente = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Uri _servidor;

        public TransporteHttp(Uri servidor = null) { _servidor = servidor; }

        public static string Redirecionar(string url, Uri servidor)
        {
            if (servidor == null || string.IsNullOrEmpty(url)) return url;
            var b = new UriBuilder(url) { Scheme = servidor.Scheme, Host = servidor.Host, Port = servidor.Port };
            return b.Uri.AbsoluteUri;
        }

        public async Task<RespostaHttp> Enviar(PedidoHttp pedido, CancellationToken ct)
        {
            using (var msg = new HttpRequestMessage(new HttpMethod(pedido.Metodo), Redirecionar(pedido.Url, _servidor)))
            {
                if (pedido.Corpo != null) msg.Content = new StringContent(pedido.Corpo, Encoding.UTF8, "application/json");
                // The body is buffered within SendAsync, so the token covers the whole answer.
                using (var r = await Cliente.SendAsync(msg, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
                    return new RespostaHttp { Status = (int)r.StatusCode, Corpo = await r.Content.ReadAsStringAsync().ConfigureAwait(false) };
            }
        }
    }
}
