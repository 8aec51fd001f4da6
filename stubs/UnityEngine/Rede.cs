// Stand-in for UnityEngine.Networking.UnityWebRequest (GET only): file:// URLs and plain paths are
// read from disk at once; http(s) goes through HttpClient on a worker thread, so isDone turns true
// while the caller spins without frames.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation
    {
        internal volatile bool feito;
        public bool isDone => feito;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// UGUI's Result also has DataProcessingError (4); this stub has no such value, so no
        /// request here ever ends with it.
        /// </summary>
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3 }

        static readonly HttpClient Cliente = new HttpClient();
        readonly string _url;
        readonly CancellationTokenSource _cancelar = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        volatile int _resultado;

        UnityWebRequest(string url) { _url = url; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public Result result => (Result)_resultado;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest already sent");
            _op = new UnityWebRequestAsyncOperation();
            if (_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || _url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Task.Run(Baixar);
            else
                Ler();
            return _op;
        }

        void Ler()
        {
            var caminho = _url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(new Uri(_url).LocalPath) : _url;
            try
            {
                downloadHandler.data = File.ReadAllBytes(caminho);
                Terminar(Result.Success);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Terminar(Result.ConnectionError);
            }
        }

        async Task Baixar()
        {
            try
            {
                using (var resp = await Cliente.GetAsync(_url, _cancelar.Token).ConfigureAwait(false))
                {
                    downloadHandler.data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    Terminar(resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError);
                }
            }
            catch (Exception)
            {
                Terminar(Result.ConnectionError);
            }
        }

        void Terminar(Result r)
        {
            lock (_cancelar)
            {
                if (_op.feito) return;
                _resultado = (int)r;
                _op.feito = true;
            }
        }

        /// <summary>Ends the request at once as a connection error.</summary>
        public void Abort()
        {
            _cancelar.Cancel();
            if (_op != null) Terminar(Result.ConnectionError);
        }

        public void Dispose()
        {
            _cancelar.Cancel();
            _cancelar.Dispose();
        }
    }
}
