/*
 * Wraps the shop endpoints in one class that shares a ContextoServicos with the other services.
 * Read calls post the live session token, while pack, item and top-up purchases go through
 * Checkout, which builds one request body, posts it and returns the Stripe URL, opening it if
 * asked. AguardarCompra then polls the history until the purchase is settled, using
 * CorrespondenciaCompra to pick the matching entry. GastarCarteira spends wallet balance, and
 * after a transient failure it compares the wallet before and after the attempt to learn whether
 * the spend already landed before sending again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Rede
{
    public sealed class ServicoLoja
    {
        /// <summary>
        /// Checkout URLs are accepted or opened only when they start with this exact prefix,
        /// compared ordinally and so case-sensitively.
        /// </summary>
        public const string PrefixoCheckoutStripe = "https://checkout.stripe.com/";
        /// <summary>
        /// Ceiling used by AguardarCompra when the caller passes no limit.
        /// </summary>
        public static readonly TimeSpan EsperaPadrao = TimeSpan.FromMinutes(20);
        private readonly ContextoServicos _c;
        internal ServicoLoja(ContextoServicos c) { _c = c; }

        /// <summary>
        /// Status, Personagens, Carteira and Historico all go through PostComToken, so they fail
        /// locally without a live session and otherwise use the Completo retry policy.
        /// </summary>
        public Task<Resultado<RespostaStatusLoja>> Status(CancellationToken ct = default)
            => PostComToken<RespostaStatusLoja>("status.php", null, Reessai.Completo, ct);

        public Task<Resultado<RespostaPersonagens>> Personagens(CancellationToken ct = default)
            => PostComToken<RespostaPersonagens>("characters.php", null, Reessai.Completo, ct);

        /// <summary>
        /// Pacotes and Itens are plain GETs with no token; a null currency falls back to BRL and is
        /// upper-cased, so "eur" is sent as "EUR".
        /// </summary>
        public Task<Resultado<RespostaPacotes>> Pacotes(string moeda, CancellationToken ct = default)
            => _c.Api.Get<RespostaPacotes>("https://api.gamehub.example/shop/packs.php",
                new Dictionary<string, string> { ["currency"] = (moeda ?? "BRL").ToUpperInvariant() }, Reessai.Completo, ct);

        public Task<Resultado<RespostaItensLoja>> Itens(string moeda, CancellationToken ct = default)
            => _c.Api.Get<RespostaItensLoja>("https://api.gamehub.example/shop/items.php",
                new Dictionary<string, string> { ["currency"] = (moeda ?? "BRL").ToUpperInvariant() }, Reessai.Completo, ct);

        public Task<Resultado<RespostaCarteira>> Carteira(CancellationToken ct = default)
            => PostComToken<RespostaCarteira>("wallet.php", null, Reessai.Completo, ct);

        public Task<Resultado<RespostaHistorico>> Historico(CancellationToken ct = default)
            => PostComToken<RespostaHistorico>("history.php", null, Reessai.Completo, ct);

        /// <summary>
        /// Crystal pack purchase: a null pack code is sent as an empty string, a null server id as
        /// "s1", and the points flag becomes "max" or 0 through PedidoPontos.
        /// </summary>
        public Task<Resultado<CompraIniciada>> PagarComCartao(string codigoPacote, string moeda, long personagemId,
            Consentimento consentimento, bool abrirNavegador = true, string servidorId = "s1", bool usarPontosQuanera = false,
            CancellationToken ct = default)
            => Checkout(new Dictionary<string, object>
            {
                ["kind"] = "crystals",
                ["pack_code"] = codigoPacote ?? "",
                ["character_id"] = personagemId,
                ["server_id"] = servidorId ?? "s1",
                ["points"] = PedidoPontos(usarPontosQuanera),
            }, moeda, consentimento, abrirNavegador, ct);

        /// <summary>
        /// Wallet top-up: the amount is passed through exactly as given.
        /// </summary>
        public Task<Resultado<CompraIniciada>> RecarregarCarteira(int valor, string moeda, Consentimento consentimento,
            bool abrirNavegador = true, CancellationToken ct = default)
            => Checkout(new Dictionary<string, object>
            {
                ["kind"] = "wallet_topup",
                ["amount"] = valor,
            }, moeda, consentimento, abrirNavegador, ct);

        /// <summary>
        /// Item purchase by price id; unlike PagarComCartao, it sends no server id.
        /// </summary>
        public Task<Resultado<CompraIniciada>> ComprarItens(long precoId, string moeda, long personagemId,
            Consentimento consentimento, bool abrirNavegador = true, bool usarPontosQuanera = false,
            CancellationToken ct = default)
            => Checkout(new Dictionary<string, object>
            {
                ["kind"] = "items",
                ["preco_id"] = precoId,
                ["character_id"] = personagemId,
                ["points"] = PedidoPontos(usarPontosQuanera),
            }, moeda, consentimento, abrirNavegador, ct);

        /// <summary>
        /// The extra keys are copied over the token body before currency and consent are written,
        /// so those two always come from the parameters. Every caller puts "kind" in extra as a
        /// string, and the casts below rely on it.
        /// </summary>
        private async Task<Resultado<CompraIniciada>> Checkout(Dictionary<string, object> extra, string moeda,
            Consentimento consentimento, bool abrirNavegador, CancellationToken ct)
        {
            // A missing, PBE or expired session returns the 401 or 403 failure before any
            // telemetry or request.
            if (!_c.TokenLive<CompraIniciada>(out var token, out var falha)) return falha;
            var corpo = ContextoServicos.Corpo(token);
            foreach (var kv in extra) corpo[kv.Key] = kv.Value;
            var moedaNorm = (moeda ?? "BRL").ToUpperInvariant();
            corpo["currency"] = moedaNorm;
            corpo["consent"] = CorpoConsentimento(consentimento);
            // Telemetry is sent before the request, so it counts attempts, including ones that
            // then fail.
            _c.Marcar?.Invoke("purchase_started", (string)extra["kind"]);
            // Posted with the Somente503 policy, unlike the read calls, which use Completo.
            var r = await _c.Api.Post<RespostaCheckout>("https://api.gamehub.example/shop/checkout.php", corpo, Reessai.Somente503, ct);
            if (!r.Ok) return r.Converter<CompraIniciada>();
            var d = r.Dados;
            var c = new CompraIniciada
            {
                CompraId = d.CompraId, Tipo = (string)extra["kind"], Moeda = moedaNorm,
                TotalCentavos = d.TotalCentavos, LiquidoCentavos = d.LiquidoCentavos, ImpostoCentavos = d.ImpostoCentavos,
                Pais = d.Pais, UrlCheckout = d.UrlCheckout,
                PagoComPontos = d.PagoComPontos, PontosQuaneraUsados = d.PontosQuaneraUsados,
                DescontoCentavos = d.DescontoCentavos, SaldoPontosQuanera = d.SaldoPontosQuanera,
            };
            // Pago com Pontos Quanera: não há checkout para abrir.
            if (d.PagoComPontos) return Resultado<CompraIniciada>.Sucesso(c, r.StatusHttp);
            // For card payments, a URL outside the Stripe prefix gives "checkout_url_invalida",
            // and the failure still carries the built purchase with its id and totals.
            if (!UrlCheckoutValida(d.UrlCheckout)) return Resultado<CompraIniciada>.Falha("checkout_url_invalida", r.StatusHttp, c);
            // NavegadorAberto stays at its default when abrirNavegador is false; AbrirCheckout can
            // be called later with the same purchase.
            if (abrirNavegador) c.NavegadorAberto = AbrirCheckout(c);
            return Resultado<CompraIniciada>.Sucesso(c, r.StatusHttp);
        }

        /// <summary>
        /// Checks the prefix again, so only Stripe checkout URLs reach the browser delegate. It
        /// returns false for a null purchase or a bad URL, and true once the URL is handed over.
        /// </summary>
        public bool AbrirCheckout(CompraIniciada compra)
        {
            if (compra == null || !UrlCheckoutValida(compra.UrlCheckout)) return false;
            _c.AbrirNavegador(compra.UrlCheckout); return true;
        }

        public static bool UrlCheckoutValida(string url)
            => !string.IsNullOrEmpty(url) && url.StartsWith(PrefixoCheckoutStripe, StringComparison.Ordinal);

        /// <summary>"max" = usar todos os pontos disponíveis; 0 = não usar pontos.</summary>
        private static object PedidoPontos(bool usar) => usar ? "max" : (object)0;

        /// <summary>
        /// A null consent sends terms and waiver as false and the version as an empty string.
        /// </summary>
        private static Dictionary<string, object> CorpoConsentimento(Consentimento c)
            => new() { ["terms"] = c != null && c.Termos, ["waiver"] = c != null && c.Renuncia, ["version"] = c?.Versao ?? "" };

        /// <summary>Confirmação local: vigia o histórico até aparecer a compra paga (ou dar erro).
        /// Localiza a compra por id e, à falta dele, por fingerprint.
        /// Nos primeiros 2 min a cada 3 s, depois a cada 10 s; teto de 20 min por omissão. Sempre limitado e cancelável.</summary>
        public async Task<Resultado<ItemHistorico>> AguardarCompra(CompraIniciada compra,
            TimeSpan? limite = null, CancellationToken ct = default)
        {
            if (compra == null) throw new ArgumentNullException(nameof(compra));
            var inicio = _c.Agora();
            var fim = inicio + (limite ?? EsperaPadrao);
            // Starts null, is fixed by Encontrar on the first fingerprint match and persists
            // across polls, so later rounds accept only an entry with that date.
            string chaveData = null;
            // Keeps the last request failure so that a timeout can report it instead of a generic
            // not-found.
            Resultado<ItemHistorico> ultimaFalha = null;
            while (true)
            {
                // Checked before every poll, so a cancel between rounds ends the wait without
                // another request.
                if (ct.IsCancellationRequested) return Resultado<ItemHistorico>.Falha("cancelado");
                var r = await Historico(ct);
                if (r.Ok)
                {
                    var item = CorrespondenciaCompra.Encontrar(r.Dados, compra, ref chaveData);
                    // Pending entries keep the loop going and any other state ends it. "paid" is
                    // success, and every other state fails with code "compra_" plus the state:
                    // "failed" gets the not-completed message and every remaining state gets the
                    // dispute message.
                    if (item != null && item.Estado != "pending")
                        return item.Estado == "paid"
                            ? Resultado<ItemHistorico>.Sucesso(item, r.StatusHttp)
                            : Resultado<ItemHistorico>.Falha("compra_" + item.Estado, r.StatusHttp, item,
                                item.Estado == "failed" ? "O pagamento não foi concluído." : "Esta compra foi contestada.");
                }
                else
                {
                    // An expired session or a 403 ends the wait at once; any other error is
                    // remembered and polling continues.
                    if (r.SessaoExpirada || r.StatusHttp == 403) return r.Converter<ItemHistorico>();
                    ultimaFalha = r.Converter<ItemHistorico>();
                }
                var agora = _c.Agora();
                // At the deadline, the remembered error is returned only if one exists and no
                // fingerprint match ever fixed a date; otherwise the result is
                // "compra_nao_encontrada". A remembered error is not cleared by later successful
                // polls.
                if (agora >= fim)
                    return ultimaFalha != null && chaveData == null
                        ? ultimaFalha : Resultado<ItemHistorico>.Falha("compra_nao_encontrada");
                // Measured from the start: a poll finishing at 90 s waits 3 s before the next, and
                // one finishing at 130 s waits 10 s.
                var intervalo = (agora - inicio) < TimeSpan.FromMinutes(2) ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(10);
                // A cancel during the wait becomes a "cancelado" failure instead of an exception.
                try { await _c.Esperar(intervalo, ct); }
                catch (OperationCanceledException) { return Resultado<ItemHistorico>.Falha("cancelado"); }
            }
        }

        public async Task<Resultado<RespostaGasto>> GastarCarteira(string codigoPacote, string moeda, long personagemId,
            Consentimento consentimento, string servidorId = "s1", bool usarPontosQuanera = false,
            CancellationToken ct = default)
        {
            // Live only, sem exceções.
            if (!_c.TokenLive<RespostaGasto>(out var token, out var falha)) return falha;
            // Carteira antes do gasto: comparada depois para provar se o gasto foi aplicado.
            var antes = await Carteira(ct);
            // Without a baseline wallet nothing could prove a spend, so nothing is sent.
            if (!antes.Ok) return antes.Converter<RespostaGasto>();
            var moedaNorm = (moeda ?? "BRL").ToUpperInvariant();
            var corpo = ContextoServicos.Corpo(token);
            corpo["pack_code"] = codigoPacote ?? "";
            corpo["currency"] = moedaNorm;
            corpo["character_id"] = personagemId;
            corpo["server_id"] = servidorId ?? "s1";
            corpo["consent"] = CorpoConsentimento(consentimento);
            corpo["points"] = PedidoPontos(usarPontosQuanera);
            Resultado<RespostaGasto> r = null;
            for (var envio = 1; envio <= 3; envio++)
            {
                // spend.php NÃO é sem efeito: aplica o movimento mesmo quando expira a espera.
                r = await _c.Api.Post<RespostaGasto>("https://api.gamehub.example/shop/spend.php", corpo, Reessai.Nenhum, ct);
                // Transient means no HTTP status (unless the code is "cancelado") or any 5xx. For
                // example, a 502, or a timeout reported as status 0, triggers the wallet check,
                // while a 409 is returned as it is.
                var transiente = (r.StatusHttp == 0 && r.Codigo != "cancelado") || r.StatusHttp >= 500;
                if (r.Ok || !transiente) return r;
                // If the follow-up wallet read fails, the original error is returned rather than
                // sending the spend again.
                var depois = await Carteira(ct);
                if (!depois.Ok) return r;
                // A matching new top entry shows that the earlier send was applied. A success with
                // status 200 is then built from the new balance in the requested currency and the
                // entry's crystals, with points set to 0.
                var nova = CorrespondenciaCompra.NovaCompraCarteira(antes.Dados, depois.Dados, codigoPacote, personagemId);
                if (nova != null)
                {
                    return Resultado<RespostaGasto>.Sucesso(new RespostaGasto
                    {
                        Ok = true, SaldoCentavos = depois.Dados.Saldo(moedaNorm),
                        Cristais = nova.Cristais, Pontos = 0,
                    }, 200);
                }
                // At most three sends, with ApiQuanera.EsperaEntreTentativas between them; after
                // the third transient failure, the last result is returned.
                if (envio < 3) { try { await _c.Esperar(ApiQuanera.EsperaEntreTentativas, ct); } catch (OperationCanceledException) { return Resultado<RespostaGasto>.Falha("cancelado"); } }
            }
            return r;
        }

        /// <summary>
        /// Builds the token body, merges any extra keys over it and posts to the shop path named by
        /// arquivo. Without a live session it returns the local failure as an already completed
        /// task.
        /// </summary>
        private Task<Resultado<T>> PostComToken<T>(string arquivo, Dictionary<string, object> extra,
            Reessai reessai, CancellationToken ct)
        {
            if (!_c.TokenLive<T>(out var token, out var falha)) return Task.FromResult(falha);
            var corpo = ContextoServicos.Corpo(token);
            if (extra != null) foreach (var kv in extra) corpo[kv.Key] = kv.Value;
            return _c.Api.Post<T>("https://api.gamehub.example/shop/" + arquivo, corpo, reessai, ct);
        }
    }

    public static class CorrespondenciaCompra
    {
        /// <summary>"R$ 1.234,56" / "€ -22,01" como o histórico devolve o preço: BRL → "R$ ", demais → "€ ",
        /// milhares com ponto e decimais com vírgula.</summary>
        public static string RotuloPrecoPhp(long centavos, string moeda)
        {
            var simb = string.Equals(moeda, "BRL", StringComparison.OrdinalIgnoreCase) ? "R$ " : "€ ";
            // Formats the absolute value with invariant separators; for example, 123456 cents
            // becomes "1,234.56".
            var v = (Math.Abs(centavos) / 100m).ToString("#,##0.00", CultureInfo.InvariantCulture);
            // Swaps the separators through a placeholder so the two replacements do not collide:
            // "1,234.56" becomes "1.234,56".
            v = v.Replace(",", "\u0001").Replace(".", ",").Replace("\u0001", ".");
            // The minus sign goes after the symbol, so -2201 cents in EUR gives "€ -22,01".
            return simb + (centavos < 0 ? "-" : "") + v;
        }

        /// <summary>Encontra a compra no histórico: pelo id e, nos itens sem id, por fingerprint
        /// tipo + origem stripe + rótulo do preço. A chave de data é fixada na PRIMEIRA correspondência
        /// e depois só corresponde um item com a mesma data.</summary>
        public static ItemHistorico Encontrar(RespostaHistorico historico, CompraIniciada compra, ref string chaveData)
        {
            if (historico == null || historico.Itens == null || compra == null) return null;
            // The whole list is checked for an id match before any fingerprint, so an exact id
            // wins even when a fingerprint entry comes earlier.
            foreach (var it in historico.Itens)
                if (it.Id.HasValue && it.Id.Value == compra.CompraId) return it;
            // The label has to equal the history text exactly; every currency other than BRL is
            // rendered with "€ ".
            var rotulo = RotuloPrecoPhp(compra.TotalCentavos, compra.Moeda);
            foreach (var it in historico.Itens)
            {
                // An item with another id is another purchase, however alike.
                if (it.Id.HasValue || it.Tipo != compra.Tipo || it.Origem != "stripe" || it.RotuloPreco != rotulo) continue;
                // The first fingerprint match fixes the date through the ref parameter.
                if (chaveData == null) { chaveData = it.Data; return it; }
                // Once a date is fixed, a look-alike entry with another date is skipped.
                if (it.Data == chaveData) return it;
            }
            return null;
        }

        /// <summary>A compra nova de uma conta: a entrada no topo das compras (carteira ou pontos) tem
        /// o pacote, o personagem e estado paid, e a contagem cresceu ou a entrada de topo anterior mudou.</summary>
        public static CompraConta NovaCompraCarteira(RespostaCarteira antes, RespostaCarteira depois,
            string codigoPacote, long personagemId)
        {
            // An empty or missing purchase list after the spend means there is nothing to
            // attribute.
            if (depois == null || depois.Compras == null || depois.Compras.Count == 0) return null;
            var topo = depois.Compras[0];
            // Only the top entry is examined: it must come from the wallet or points, have the
            // same pack and character, and be paid.
            if (!((topo.Origem == "wallet" || topo.Origem == "points") && topo.CodigoPacote == codigoPacote
                  && topo.PersonagemId == personagemId && topo.Estado == "paid")) return null;
            var anteriores = antes?.Compras ?? new List<CompraConta>();
            // A missing or empty earlier list, or a longer list now, is treated as new; for
            // example, 3 entries before and 4 after.
            if (anteriores.Count == 0 || depois.Compras.Count > anteriores.Count) return topo;
            var velho = anteriores[0];
            // When the count did not grow, the top entry counts as new only if any of these fields
            // differs from the earlier top entry.
            return velho.CriadoEm != topo.CriadoEm || velho.CodigoPacote != topo.CodigoPacote
                   || velho.Origem != topo.Origem || velho.PersonagemId != topo.PersonagemId
                   || velho.TotalCentavos != topo.TotalCentavos ? topo : null;
        }
    }
}
