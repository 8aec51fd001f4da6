using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Rede
{
    /// <summary>
    /// Chamadas JSON da API sobre um transporte: monta o pedido, aplica a política de reenvio e
    /// transforma a resposta (ou a falta dela) num Resultado.
    /// </summary>
    public sealed class ApiQuanera
    {
        /// <summary>Pause before a resend, here and in the shop's spend loop.</summary>
        public static readonly TimeSpan EsperaEntreTentativas = TimeSpan.FromSeconds(2);
        /// <summary>Attempts in all, first one included, for a policy that retries.</summary>
        private const int Tentativas = 3;

        /// <summary>
        /// Dates stay as the text the server sent, and lists are replaced rather than appended to
        /// their defaults.
        /// </summary>
        public static readonly JsonSerializerSettings Configuracao = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        private readonly ITransporteHttp _transporte;
        private readonly Func<TimeSpan, CancellationToken, Task> _esperar;

        /// <summary>Each attempt that takes longer than this ends as tempo_esgotado.</summary>
        public TimeSpan Tempo { get; set; } = TimeSpan.FromSeconds(20);

        public ApiQuanera(ITransporteHttp transporte, Func<TimeSpan, CancellationToken, Task> esperar = null)
        {
            _transporte = transporte ?? throw new ArgumentNullException(nameof(transporte));
            _esperar = esperar ?? ((d, ct) => Task.Delay(d, ct));
        }

        public static T Desserializar<T>(string texto) => JsonConvert.DeserializeObject<T>(texto, Configuracao);

        /// <summary>The JSON object in the text, or null when the text is not a JSON object.</summary>
        public static JObject LerObjeto(string json)
        {
            try
            {
                using (var leitor = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(leitor) as JObject;
            }
            catch (JsonException) { return null; }
        }

        public Task<Resultado<T>> Get<T>(string url, Dictionary<string, string> query, Reessai reessai, CancellationToken ct)
        {
            var sb = new StringBuilder(url);
            if (query != null)
                foreach (var kv in query)
                    sb.Append(sb.ToString().IndexOf('?') < 0 ? '?' : '&')
                      .Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            return Enviar<T>(new PedidoHttp { Metodo = "GET", Url = sb.ToString() }, reessai, ct);
        }

        public Task<Resultado<T>> Post<T>(string url, Dictionary<string, object> corpo, Reessai reessai, CancellationToken ct)
            => Enviar<T>(new PedidoHttp
            {
                Metodo = "POST", Url = url,
                Corpo = JsonConvert.SerializeObject(corpo ?? new Dictionary<string, object>(), Configuracao),
            }, reessai, ct);

        private async Task<Resultado<T>> Enviar<T>(PedidoHttp pedido, Reessai reessai, CancellationToken ct)
        {
            for (var tentativa = 1; ; tentativa++)
            {
                var r = await Tentar<T>(pedido, ct);
                if (r.Ok || tentativa >= Tentativas || !Reenviar(r, reessai)) return r;
                try { await _esperar(EsperaEntreTentativas, ct); }
                catch (OperationCanceledException) { return Resultado<T>.Falha(CodigosApi.Cancelado); }
            }
        }

        /// <summary>
        /// Completo resends after a dropped connection, a timeout or a 5xx; Somente503 only when the
        /// server says it is unavailable, since then nothing was done; Nenhum never.
        /// </summary>
        private static bool Reenviar<T>(Resultado<T> r, Reessai reessai)
        {
            if (reessai == Reessai.Somente503) return r.StatusHttp == 503;
            if (reessai != Reessai.Completo) return false;
            return r.Codigo == CodigosApi.SemConexao || r.Codigo == CodigosApi.TempoEsgotado || r.StatusHttp >= 500;
        }

        private async Task<Resultado<T>> Tentar<T>(PedidoHttp pedido, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return Resultado<T>.Falha(CodigosApi.Cancelado);
            RespostaHttp resposta;
            using (var limite = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limite.CancelAfter(Tempo);
                try { resposta = await _transporte.Enviar(pedido, limite.Token); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                { return Resultado<T>.Falha(CodigosApi.Cancelado, 0, default, "Pedido cancelado."); }
                catch (Exception e) when (e is OperationCanceledException || e is TimeoutException)
                { return Resultado<T>.Falha(CodigosApi.TempoEsgotado, 0, default, "O servidor não respondeu a tempo."); }
                catch (Exception e) when (e is HttpRequestException || e is IOException || e is SocketException)
                { return Resultado<T>.Falha(CodigosApi.SemConexao, 0, default, "Sem conexão com o servidor."); }
            }
            if (resposta == null) return Resultado<T>.Falha(CodigosApi.SemConexao, 0, default, "Sem conexão com o servidor.");
            return Interpretar<T>(resposta);
        }

        /// <summary>
        /// A 2xx whose body reads as T is a success, unless the body says ok=false; any other answer
        /// is a failure under the body's code (or message), with the status kept.
        /// </summary>
        private static Resultado<T> Interpretar<T>(RespostaHttp resposta)
        {
            var status = resposta.Status;
            T dados;
            try { dados = string.IsNullOrWhiteSpace(resposta.Corpo) ? default : Desserializar<T>(resposta.Corpo); }
            catch (JsonException) { dados = default; }
            var simples = dados as RespostaSimples;
            if (dados == null)
                return Resultado<T>.Falha(status == 503 ? CodigosApi.ServicoIndisponivel : CodigosApi.RespostaInvalida, status,
                    default, "Resposta ilegível do servidor.");
            if (status >= 200 && status < 300 && (simples == null || simples.Ok))
                return Resultado<T>.Sucesso(dados, status);
            var codigo = !string.IsNullOrEmpty(simples?.Codigo) ? simples.Codigo
                : !string.IsNullOrEmpty(simples?.Mensagem) ? simples.Mensagem : "http_" + status;
            return Resultado<T>.Falha(codigo, status, dados, simples?.Mensagem);
        }
    }
}
