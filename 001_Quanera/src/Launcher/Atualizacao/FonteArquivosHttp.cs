/*
 * Fetches manifest text and file bodies over HTTP, and every URL first goes through
 * TransporteHttp.Redirecionar with the optional server. Abrir sends a Range request only when
 * resuming. A 206 answer must start at the requested byte, and both the stream and the response
 * then pass to a RespostaDownload, which disposes them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// <see cref="IFonteArquivos"/> sobre HTTP: GET de texto e GET com Range para continuar. Com um servidor definido
    /// (--servidor URL) toda URL vai ao esquema, host e porta dele (<see cref="TransporteHttp.Redirecionar"/>).
    /// </summary>
    public sealed class FonteArquivosHttp : IFonteArquivos
    {
        /// <summary>
        /// Used whenever no client is given, so every such instance shares one HttpClient.
        /// </summary>
        private static readonly HttpClient Compartilhado = new HttpClient();
        private readonly HttpClient _cliente;
        private readonly Uri _servidor;

        public FonteArquivosHttp(HttpClient cliente = null, Uri servidor = null)
        {
            _cliente = cliente ?? Compartilhado;
            _servidor = servidor;
        }

        public async Task<string> LerTexto(string url, CancellationToken ct)
        {
            using (HttpResponseMessage r = await _cliente.GetAsync(TransporteHttp.Redirecionar(url, _servidor), ct).ConfigureAwait(false))
            {
                // Any non-success status throws HttpRequestException before the body is read.
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>206 continua de `inicio`; 200 (o servidor ignorou o Range) recomeça do byte 0.</summary>
        public async Task<RespostaDownload> Abrir(string url, long inicio, CancellationToken ct)
        {
            // Declared outside the try so the finally block can dispose the response on any
            // failure.
            HttpResponseMessage r = null;
            try
            {
                using (HttpRequestMessage pedido = new HttpRequestMessage(HttpMethod.Get, TransporteHttp.Redirecionar(url, _servidor)))
                {
                    // An open-ended range from inicio; byte 0 needs no header.
                    if (inicio > 0)
                        pedido.Headers.Range = new RangeHeaderValue(inicio, null);
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // rather than buffered.
                    r = await _cliente.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                }
                long comeco = 0;
                if (r.StatusCode == HttpStatusCode.PartialContent)
                {
                    ContentRangeHeaderValue faixa = r.Content.Headers.ContentRange;
                    // A missing Content-Range, or one that starts at 0 when 1000 was asked for, is
                    // refused.
                    if (faixa?.From != inicio)
                        throw new HttpRequestException("Content-Range não começa em " + inicio + ": " + faixa);
                    comeco = inicio;
                }
                else
                    r.EnsureSuccessStatusCode();
                // The response goes in as owner, since the stream depends on it staying open.
                RespostaDownload resposta = new RespostaDownload(await r.Content.ReadAsStreamAsync().ConfigureAwait(false), comeco, r);
                // Clearing r keeps the finally block from disposing the response that now belongs
                // to resposta.
                r = null;
                return resposta;
            }
            finally
            {
                r?.Dispose();
            }
        }
    }
}
