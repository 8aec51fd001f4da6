// Stand-in for the game's web API and download server: answers the launcher's calls on 127.0.0.1
// from in-memory state, in the shapes of Quanera.Launcher.Rede.Contratos. Every URL the launcher
// calls reaches it through --servidor, so a route is the URL's path ("/shop/packs.php").
// Each area registers its routes in Servidor.<Area>.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServidorQuanera
{
    /// <summary>One request as a route sees it, and what the route answers beside its JSON.</summary>
    public sealed class Chamada
    {
        public JObject Corpo = new JObject();
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public int Status = 200;
        /// <summary>Raw bytes to send instead of JSON (downloads).</summary>
        public byte[] Bytes;
        public string Texto(string chave) => (string)Corpo[chave] ?? (Query.TryGetValue(chave, out var v) ? v : null);
    }

    public sealed partial class Servidor
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly Dictionary<string, Func<Chamada, object>> _rotas = new Dictionary<string, Func<Chamada, object>>();
        private readonly object _trava = new object();

        public Servidor(int porta)
        {
            _http.Prefixes.Add($"http://127.0.0.1:{porta}/");
            RotasAuth();
            RotasSite();
            RotasLoja();
            RotasForum();
            RotasSuporte();
            RotasConta();
            RotasJogo();
        }

        partial void RotasAuth();
        partial void RotasSite();
        partial void RotasLoja();
        partial void RotasForum();
        partial void RotasSuporte();
        partial void RotasConta();
        partial void RotasJogo();

        private void Rota(string caminho, Func<Chamada, object> tratar) { _rotas[caminho] = tratar; }

        /// <summary>Starts answering on a background thread.</summary>
        public void Iniciar()
        {
            _http.Start();
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Responder(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Parar() { _http.Stop(); }

        private void Responder(HttpListenerContext ctx)
        {
            var c = new Chamada();
            object resposta;
            try
            {
                foreach (string k in ctx.Request.QueryString.AllKeys)
                    if (k != null) c.Query[k] = ctx.Request.QueryString[k];
                if (ctx.Request.HasEntityBody)
                {
                    string corpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    if (corpo.TrimStart().StartsWith("{")) c.Corpo = JObject.Parse(corpo);
                }
                if (_rotas.TryGetValue(ctx.Request.Url.AbsolutePath, out var tratar))
                {
                    // One request at a time changes the state.
                    lock (_trava) resposta = tratar(c);
                }
                else { c.Status = 404; resposta = new { ok = false, code = "not_found" }; }
            }
            catch (Exception e) { c.Status = 500; resposta = new { ok = false, code = "server_error", message = e.Message }; }
            try
            {
                Faixa(ctx.Request, ctx.Response, c);
                byte[] dados = c.Bytes ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resposta));
                ctx.Response.StatusCode = c.Status;
                if (c.Bytes == null) ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = dados.Length;
                ctx.Response.OutputStream.Write(dados, 0, dados.Length);
                ctx.Response.Close();
            }
            catch (Exception) { /* the client went away */ }
        }
    }
}
