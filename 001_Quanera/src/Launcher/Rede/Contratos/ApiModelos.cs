/*
 * Defines the shapes that Newtonsoft.Json fills from the launcher's API replies: login and
 * password change, forum categories, threads and posts, store, packs, wallet, checkout, points,
 * redemption and support tickets. Most reply classes derive from RespostaSimples and add only
 * properties whose JSON keys are fixed by JsonProperty. Several boolean fields go through the
 * BoolFlexivel converter, while others are plain bool or bool?. List and dictionary properties
 * start as empty collections, so a key missing from the reply leaves an empty collection rather
 * than null. JetonQuanera is the only logic: it decodes a token's payload locally and checks its
 * expiry against a safety margin.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Quanera.Launcher.Rede.Contratos
{
    /// <summary>
    /// Resposta de login. O jogo usa <see cref="Token"/> nas demais chamadas;
    /// o launcher guarda o par para renovar sem pedir o código por e-mail outra vez.
    /// </summary>
    public sealed class RespostaLogin : RespostaSimples
    {
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("account_id")] public string AccountId { get; set; }
        [JsonProperty("role")] public string Role { get; set; }

        /// <summary>Token de renovação silenciosa.</summary>
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// Kept as the raw long from "refresh_expires"; it stays 0 when the reply omits it, and
        /// nothing in this class converts it to a date.
        /// </summary>
        [JsonProperty("refresh_expires")] public long RefreshExpiraUnix { get; set; }

        /// <summary>
        /// A conta tem acesso ao servidor de pré-visualização (PBE). <c>null</c> quando a resposta não traz o campo.
        /// </summary>
        [JsonProperty("pbe")] public bool? AcessoPbe { get; set; }

        /// <summary>Etapa 1 (código enviado por e-mail): nada autentica ainda. <c>null</c> quando a resposta não traz o campo.</summary>
        [JsonProperty("enviado")] public bool? CodigoEnviado { get; set; }

        /// <summary>Segundos até poder pedir outro código.</summary>
        [JsonProperty("reenvio_em")] public int ReenvioEm { get; set; }
    }

    /// <summary>
    /// Reply to a password change; SessoesEncerradas is the count under "revoked" and stays 0 when
    /// the key is absent.
    /// </summary>
    public sealed class RespostaTrocarSenha : RespostaSimples
    {
        [JsonProperty("revoked")] public int SessoesEncerradas { get; set; }
    }

    /// <summary>
    /// Leitura local do payload do token (JWT), só para decidir se ele ainda é candidato a uma
    /// renovação — NUNCA para confiar numa identidade: a assinatura só o servidor verifica.
    /// </summary>
    public static class JetonQuanera
    {
        /// <summary>
        /// Result of Ler. The strings are "" when their claim is missing, and Expira is the Unix
        /// epoch when "exp" is missing or not an integer.
        /// </summary>
        public sealed class Carga
        {
            public string AccountId;
            public string Env;
            public DateTimeOffset Expira;
        }

        /// <summary>
        /// Returns null for a null or empty token, a token without a non-empty second segment,
        /// invalid Base64, or a payload that LerObjeto does not turn into an object; otherwise it
        /// returns a Carga built without any signature check. Example: for "aaa.bbb.ccc", ponto is
        /// 3 and fim is 7, so the Substring call takes 3 characters from index 4, giving "bbb".
        /// </summary>
        public static Carga Ler(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            // With no dot, ponto is -1 and the next search starts at 0 and also finds nothing, so
            // fim is -1. With one dot, fim is -1. With ".." at the start, ponto is 0 and fim is 1.
            // All three fail the check below.
            var ponto = token.IndexOf('.');
            var fim = token.IndexOf('.', ponto + 1);
            // Without two dots (header.payload.signature), or with nothing between them, there is
            // no payload to read, so the token is rejected as unreadable.
            if (fim <= ponto + 1) return null;
            // Only FormatException is caught, which is what Convert.FromBase64String throws on bad
            // characters or bad length; other exceptions raised inside the block pass to the
            // caller.
            try
            {
                // Only the payload, between the first and second dots, is decoded. It arrives in
                // the URL-safe Base64 alphabet, so '-' and '_' are mapped back to '+' and '/' before
                // Convert.FromBase64String can accept it.
                var parte = token.Substring(ponto + 1, fim - ponto - 1).Replace('-', '+').Replace('_', '/');
                while (parte.Length % 4 != 0) parte += "=";
                // The loop above pads the segment to a multiple of four; for example, 10
                // characters get two '=' to reach 12. Encoding.UTF8.GetString replaces invalid
                // byte sequences instead of throwing, so a bad payload surfaces later as
                // unparsable JSON.
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(parte));
                // A null from LerObjeto means the text was not a usable JSON object, and the token
                // is then treated as unreadable.
                var payload = ApiQuanera.LerObjeto(json);
                if (payload == null) return null;
                // "exp" counts only when it is a JSON integer. A string or fractional value falls
                // back to 0, which makes Expira 1970-01-01, so Valido reports such a token as
                // expired.
                long exp = payload["exp"] != null && payload["exp"].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                    ? (long)payload["exp"]
                    : 0;
                // account_id and env are taken with ToString whatever their JSON type, so a
                // numeric account_id becomes its digits as text.
                return new Carga
                {
                    AccountId = payload["account_id"] != null ? payload["account_id"].ToString() : "",
                    Env = payload["env"] != null ? payload["env"].ToString() : "",
                    Expira = DateTimeOffset.FromUnixTimeSeconds(exp),
                };
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// True only when the payload is readable and its expiry lies strictly after agora plus
        /// marge. Example: a token expiring 10 minutes from agora passes with a 5-minute marge and
        /// fails with a 15-minute one. An unreadable token always gives false.
        /// </summary>
        public static bool Valido(string token, DateTimeOffset agora, TimeSpan marge)
        {
            var carga = Ler(token);
            return carga != null && carga.Expira > agora + marge;
        }
    }

    public sealed class RespostaCategorias : RespostaSimples
    {
        /// <summary>
        /// Starts empty, so a reply without "categories" yields an empty list rather than null.
        /// </summary>
        [JsonProperty("categories")] public List<CategoriaForum> Categorias { get; set; } = new List<CategoriaForum>();
    }

    /// <summary>Categoria do fórum.</summary>
    public sealed class CategoriaForum
    {
        [JsonProperty("slug")] public string Slug { get; set; }
        [JsonProperty("name")] public string Nome { get; set; }
        /// <summary>
        /// The boolean flags across these forum and support classes use BoolFlexivel, while the
        /// store flags further down are deserialized as plain bool or bool?.
        /// </summary>
        [JsonProperty("is_events")] [JsonConverter(typeof(BoolFlexivel))] public bool Eventos { get; set; }
        [JsonProperty("staff_only")] [JsonConverter(typeof(BoolFlexivel))] public bool SoEquipe { get; set; }

        /// <summary>Quantidade de tópicos.</summary>
        [JsonProperty("threads")] public int Topicos { get; set; }
        /// <summary>
        /// Left as the raw string from the reply; nothing here parses it into a date.
        /// </summary>
        [JsonProperty("last_activity")] public string UltimaAtividade { get; set; }
    }

    public sealed class RespostaTopicos : RespostaSimples
    {
        /// <summary>Slug da categoria.</summary>
        [JsonProperty("category")] public string Categoria { get; set; }
        [JsonProperty("staff_only")] [JsonConverter(typeof(BoolFlexivel))] public bool SoEquipe { get; set; }
        /// <summary>
        /// Pagina, Paginas and Total are copied as sent; this class does not check that Pagina
        /// falls within 1..Paginas or that Topicos matches Total.
        /// </summary>
        [JsonProperty("page")] public int Pagina { get; set; }
        [JsonProperty("pages")] public int Paginas { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("threads")] public List<TopicoResumo> Topicos { get; set; } = new List<TopicoResumo>();
    }

    /// <summary>Uma linha da lista de tópicos.</summary>
    public sealed class TopicoResumo
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("title")] public string Titulo { get; set; }
        [JsonProperty("author_name")] public string Autor { get; set; }
        [JsonProperty("author_role")] public string CargoAutor { get; set; }
        [JsonProperty("reply_count")] public int Respostas { get; set; }
        [JsonProperty("views")] public int Visualizacoes { get; set; }
        [JsonProperty("votes")] public int Votos { get; set; }
        [JsonProperty("is_pinned")] [JsonConverter(typeof(BoolFlexivel))] public bool Fixado { get; set; }
        [JsonProperty("is_locked")] [JsonConverter(typeof(BoolFlexivel))] public bool Fechado { get; set; }
        [JsonProperty("lang")] public string Idioma { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
        [JsonProperty("updated_at")] public string AtualizadoEm { get; set; }
    }

    public sealed class RespostaTopico : RespostaSimples
    {
        /// <summary>
        /// Null when the reply has no "thread" object, while Mensagens still defaults to an empty
        /// list.
        /// </summary>
        [JsonProperty("thread")] public TopicoDetalhe Topico { get; set; }
        [JsonProperty("posts")] public List<MensagemForum> Mensagens { get; set; } = new List<MensagemForum>();
        /// <summary>true quando a conta já votou nesta thread.</summary>
        [JsonProperty("voted")] [JsonConverter(typeof(BoolFlexivel))] public bool Votou { get; set; }

        /// <summary>Idioma pedido na leitura.</summary>
        [JsonProperty("tr")] public string TraducaoPedida { get; set; }
        /// <summary>true quando o conteúdo veio traduzido.</summary>
        [JsonProperty("translated")] [JsonConverter(typeof(BoolFlexivel))] public bool Traduzido { get; set; }
    }

    public sealed class TopicoDetalhe
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("category_id")] public long CategoriaId { get; set; }
        /// <summary>
        /// Here the account id is a long, whereas RespostaLogin.AccountId and Carga.AccountId hold
        /// it as a string, so comparing them needs a conversion.
        /// </summary>
        [JsonProperty("account_id")] public long ContaId { get; set; }
        [JsonProperty("author_name")] public string Autor { get; set; }
        [JsonProperty("author_role")] public string CargoAutor { get; set; }
        [JsonProperty("title")] public string Titulo { get; set; }
        [JsonProperty("body")] public string Corpo { get; set; }
        [JsonProperty("is_locked")] [JsonConverter(typeof(BoolFlexivel))] public bool Fechado { get; set; }
        [JsonProperty("staff_only")] [JsonConverter(typeof(BoolFlexivel))] public bool SoEquipe { get; set; }
        [JsonProperty("views")] public int Visualizacoes { get; set; }
        [JsonProperty("reply_count")] public int Respostas { get; set; }
        [JsonProperty("votes")] public int Votos { get; set; }
        [JsonProperty("lang")] public string Idioma { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
        [JsonProperty("updated_at")] public string AtualizadoEm { get; set; }
    }

    public sealed class MensagemForum
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("account_id")] public long ContaId { get; set; }
        [JsonProperty("author_name")] public string Autor { get; set; }
        [JsonProperty("author_role")] public string CargoAutor { get; set; }
        [JsonProperty("body")] public string Corpo { get; set; }
        [JsonProperty("lang")] public string Idioma { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
    }

    public sealed class RespostaCriarTopico : RespostaSimples
    {
        [JsonProperty("thread_id")] public long TopicoId { get; set; }
    }

    public sealed class RespostaResponderForum : RespostaSimples
    {
        [JsonProperty("posted")] [JsonConverter(typeof(BoolFlexivel))] public bool Publicado { get; set; }
    }

    public sealed class RespostaVoto : RespostaSimples
    {
        [JsonProperty("voted")] [JsonConverter(typeof(BoolFlexivel))] public bool Votou { get; set; }
        [JsonProperty("votes")] public int Votos { get; set; }
    }

    public sealed class RespostaStatusLoja : RespostaSimples
    {
        /// <summary>
        /// A missing "shop_open" reads as false because the property is a plain bool.
        /// </summary>
        [JsonProperty("shop_open")] public bool LojaAberta { get; set; }
        [JsonProperty("block")] public string Bloqueio { get; set; }
        [JsonProperty("consent_version")] public string VersaoConsentimento { get; set; }
        /// <summary>
        /// Nullable, so a reply that omits "compras_abertas" (null) can be told apart from an
        /// explicit false.
        /// </summary>
        [JsonProperty("compras_abertas")] public bool? ComprasAbertas { get; set; }
    }

    public sealed class RespostaPersonagens : RespostaSimples
    {
        [JsonProperty("characters")] public List<PersonagemConta> Personagens { get; set; } = new List<PersonagemConta>();
    }

    public sealed class PersonagemConta
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("name")] public string Nome { get; set; }
        [JsonProperty("class_id")] public string Classe { get; set; }
        [JsonProperty("level")] public int Nivel { get; set; }
        [JsonProperty("online")] [JsonConverter(typeof(BoolFlexivel))] public bool Online { get; set; }
    }

    public sealed class RespostaPacotes : RespostaSimples
    {
        [JsonProperty("currency")] public string Moeda { get; set; }
        [JsonProperty("country")] public string Pais { get; set; }
        /// <summary>
        /// Null when the reply has no "vat_rate", which is different from a rate of 0.
        /// </summary>
        [JsonProperty("vat_rate")] public double? TaxaIva { get; set; }
        [JsonProperty("packs")] public List<PacoteCristais> Pacotes { get; set; } = new List<PacoteCristais>();
    }

    public sealed class PacoteCristais
    {
        [JsonProperty("code")] public string Codigo { get; set; }
        [JsonProperty("currency")] public string Moeda { get; set; }
        /// <summary>
        /// Money values are whole cents in a long. This class does not compute or check that net
        /// plus tax equals amount_cents.
        /// </summary>
        [JsonProperty("net_cents")] public long LiquidoCentavos { get; set; }
        [JsonProperty("tax_cents")] public long ImpostoCentavos { get; set; }
        [JsonProperty("amount_cents")] public long TotalCentavos { get; set; }
        [JsonProperty("price_label")] public string RotuloPreco { get; set; }
        [JsonProperty("crystals")] public long Cristais { get; set; }
        [JsonProperty("bonus")] public long Bonus { get; set; }
        /// <summary>
        /// TotalCristais is read from "total" as sent; it is not derived here from Cristais and
        /// Bonus.
        /// </summary>
        [JsonProperty("total")] public long TotalCristais { get; set; }
        [JsonProperty("pontos")] public long Pontos { get; set; }
    }

    public sealed class RespostaItensLoja : RespostaSimples
    {
        [JsonProperty("open")] public bool Aberta { get; set; }
        [JsonProperty("currency")] public string Moeda { get; set; }
        [JsonProperty("country")] public string Pais { get; set; }
        [JsonProperty("itens")] public List<ItemLoja> Itens { get; set; } = new List<ItemLoja>();
    }

    public sealed class ItemLoja
    {
        [JsonProperty("item_id")] public string ItemId { get; set; }
        [JsonProperty("nome")] public string Nome { get; set; }
        [JsonProperty("raridade")] public string Raridade { get; set; }
        [JsonProperty("icone")] public string Icone { get; set; }
        [JsonProperty("lotes")] public List<LoteItem> Lotes { get; set; } = new List<LoteItem>();
    }

    public sealed class LoteItem
    {
        [JsonProperty("preco_id")] public long PrecoId { get; set; }
        [JsonProperty("lote")] public int Quantidade { get; set; }
        [JsonProperty("preco_cents")] public long PrecoCentavos { get; set; }
        [JsonProperty("tax_cents")] public long ImpostoCentavos { get; set; }
        [JsonProperty("total_cents")] public long TotalCentavos { get; set; }
        [JsonProperty("price_label")] public string RotuloPreco { get; set; }
    }

    public sealed class RespostaCarteira : RespostaSimples
    {
        /// <summary>
        /// Balances keyed by the currency string exactly as the server sends it; lookups through
        /// Saldo use the dictionary's default comparer, which is case-sensitive for string keys.
        /// </summary>
        [JsonProperty("wallets")] public Dictionary<string, long> Saldos { get; set; } = new Dictionary<string, long>();
        [JsonProperty("history")] public List<MovimentoCarteira> Movimentos { get; set; } = new List<MovimentoCarteira>();
        [JsonProperty("purchases")] public List<CompraConta> Compras { get; set; } = new List<CompraConta>();

        /// <summary>
        /// Returns 0 when Saldos is null, moeda is null, or the currency is absent. The null check
        /// on moeda matters because Dictionary.TryGetValue throws ArgumentNullException for a null
        /// key. Example: with {"BRL": 500}, Saldo("BRL") is 500 and Saldo("EUR") is 0.
        /// </summary>
        public long Saldo(string moeda) => Saldos != null && moeda != null && Saldos.TryGetValue(moeda, out var valor) ? valor : 0;
    }

    public sealed class MovimentoCarteira
    {
        [JsonProperty("kind")] public string Tipo { get; set; }
        [JsonProperty("currency")] public string Moeda { get; set; }
        /// <summary>
        /// Signed amount in cents; this class does not constrain the sign per Tipo.
        /// </summary>
        [JsonProperty("delta_cents")] public long DeltaCentavos { get; set; }
        [JsonProperty("ref")] public string Referencia { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
    }

    public sealed class CompraConta
    {
        [JsonProperty("pack_code")] public string CodigoPacote { get; set; }
        [JsonProperty("currency")] public string Moeda { get; set; }
        [JsonProperty("amount_cents")] public long TotalCentavos { get; set; }
        [JsonProperty("crystals")] public long Cristais { get; set; }
        [JsonProperty("bonus")] public long Bonus { get; set; }
        [JsonProperty("source")] public string Origem { get; set; }
        [JsonProperty("kind")] public string Tipo { get; set; }
        [JsonProperty("status")] public string Estado { get; set; }
        /// <summary>
        /// 0 when the purchase has no "character_id", since the property is not nullable.
        /// </summary>
        [JsonProperty("character_id")] public long PersonagemId { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
    }

    public sealed class RespostaHistorico : RespostaSimples
    {
        [JsonProperty("items")] public List<ItemHistorico> Itens { get; set; } = new List<ItemHistorico>();
        [JsonProperty("wallets")] public Dictionary<string, long> Saldos { get; set; } = new Dictionary<string, long>();
    }

    public sealed class ItemHistorico
    {
        /// <summary>
        /// Nullable, so an entry without "id" is null rather than 0.
        /// </summary>
        [JsonProperty("id")] public long? Id { get; set; }
        [JsonProperty("cristais")] public long Cristais { get; set; }
        [JsonProperty("date")] public string Data { get; set; }
        [JsonProperty("price_label")] public string RotuloPreco { get; set; }
        [JsonProperty("status")] public string Estado { get; set; }
        [JsonProperty("kind")] public string Tipo { get; set; }
        [JsonProperty("source")] public string Origem { get; set; }
    }

    public sealed class RespostaCheckout : RespostaSimples
    {
        /// <summary>Link da página de pagamento — abre no navegador.</summary>
        [JsonProperty("checkout_url")] public string UrlCheckout { get; set; }
        [JsonProperty("purchase_id")] public long CompraId { get; set; }
        [JsonProperty("net_cents")] public long LiquidoCentavos { get; set; }
        [JsonProperty("tax_cents")] public long ImpostoCentavos { get; set; }
        [JsonProperty("amount_cents")] public long TotalCentavos { get; set; }
        [JsonProperty("country")] public string Pais { get; set; }
        /// <summary>
        /// When the reply includes this flag, it goes through BoolFlexivel like the forum flags.
        /// </summary>
        [JsonProperty("paid_with_points")] [JsonConverter(typeof(BoolFlexivel))] public bool PagoComPontos { get; set; }
        [JsonProperty("points_used")] public long PontosQuaneraUsados { get; set; }
        [JsonProperty("discount_cents")] public long DescontoCentavos { get; set; }
        [JsonProperty("points_balance")] public long SaldoPontosQuanera { get; set; }
    }

    public sealed class RespostaGasto : RespostaSimples
    {
        [JsonProperty("balance_cents")] public long SaldoCentavos { get; set; }
        [JsonProperty("crystals")] public long Cristais { get; set; }
        [JsonProperty("pontos")] public long Pontos { get; set; }
        /// <summary>
        /// ConcessaoId and the points fields stay 0 when the reply omits them, because none of them
        /// is nullable.
        /// </summary>
        [JsonProperty("grant_id")] public long ConcessaoId { get; set; }
        [JsonProperty("points_used")] public long PontosQuaneraUsados { get; set; }
        [JsonProperty("discount_cents")] public long DescontoCentavos { get; set; }
        [JsonProperty("points_balance")] public long SaldoPontosQuanera { get; set; }
    }

    public sealed class RespostaMarketingEu : RespostaSimples
    {
        /// <summary>
        /// Null when the reply has no "points" object; callers reading Saldo must check for that
        /// first.
        /// </summary>
        [JsonProperty("points")] public PontosQuaneraConta Pontos { get; set; }
    }

    public sealed class PontosQuaneraConta
    {
        [JsonProperty("balance")] public long Saldo { get; set; }
        [JsonProperty("next_expiry")] public string ProximaExpiracao { get; set; }
        [JsonProperty("next_expiry_amount")] public long QuantidadeExpirando { get; set; }
        /// <summary>
        /// Keyed by whatever strings the server sends under "value"; empty, not null, when the key
        /// is missing.
        /// </summary>
        [JsonProperty("value")] public Dictionary<string, long> Valor { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>
    /// Does not derive from RespostaSimples; its two flags are plain bools and Versao is a free
    /// string.
    /// </summary>
    public sealed class Consentimento
    {
        [JsonProperty("terms")] public bool Termos { get; set; }
        [JsonProperty("waiver")] public bool Renuncia { get; set; }
        [JsonProperty("version")] public string Versao { get; set; }
    }

    public sealed class RespostaResgate : RespostaSimples
    {
        [JsonProperty("kind")] public string Tipo { get; set; }
        [JsonProperty("creator")] public string Criador { get; set; }
        /// <summary>
        /// Reino is a string under "realm_id", unlike the numeric ids elsewhere in this file.
        /// </summary>
        [JsonProperty("realm_id")] public string Reino { get; set; }
    }

    /// <summary>Categorias e estados do formulário de suporte.</summary>
    public static class CategoriasSuporte
    {
        public const string Pagamento = "pagamento";
        public const string Conta = "conta";
        public const string Perda = "perda";
        public const string Denuncia = "denuncia";
        public const string Privacidade = "privacidade";
        public const string Outro = "outro";

        /// <summary>
        /// Holds the six category constants in declaration order for code that needs to iterate
        /// over them; the array is static readonly, so the reference is fixed but its elements can
        /// still be reassigned.
        /// </summary>
        public static readonly string[] Todas =
        {
            Pagamento, Conta, Perda, Denuncia, Privacidade, Outro,
        };

        /// <summary>
        /// The three status values as plain strings; the Estado properties on PedidoSuporte and
        /// PedidoDetalhe are also strings, so a comparison between them is ordinary string
        /// equality.
        /// </summary>
        public const string EstadoAguardandoEquipe = "waiting_staff";
        public const string EstadoRespondido = "answered";
        public const string EstadoFechado = "closed";

        /// <summary>
        /// MensagemMin and MensagemMax are only constants; nothing in this file applies them to a
        /// message body.
        /// </summary>
        public const int MensagemMin = 10;
        public const int MensagemMax = 4000;
    }

    public sealed class RespostaCriarPedido : RespostaSimples
    {
        [JsonProperty("ticket_id")] public long PedidoId { get; set; }
    }

    public sealed class RespostaPedidos : RespostaSimples
    {
        /// <summary>
        /// Equipe comes through BoolFlexivel and is false when the reply omits "staff".
        /// </summary>
        [JsonProperty("staff")] [JsonConverter(typeof(BoolFlexivel))] public bool Equipe { get; set; }
        [JsonProperty("tickets")] public List<PedidoSuporte> Pedidos { get; set; } = new List<PedidoSuporte>();
    }

    public sealed class PedidoSuporte
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("category")] public string Categoria { get; set; }
        [JsonProperty("status")] public string Estado { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
        [JsonProperty("updated_at")] public string AtualizadoEm { get; set; }
        /// <summary>true quando quem falou por último, nesse pedido, foi a equipe.</summary>
        [JsonProperty("last_from_staff")] [JsonConverter(typeof(BoolFlexivel))] public bool UltimaDaEquipe { get; set; }
        /// <summary>
        /// Nullable, so tickets whose reply lacks "account_id" show null instead of 0.
        /// </summary>
        [JsonProperty("account_id")] public long? ContaId { get; set; }
    }

    public sealed class RespostaPedido : RespostaSimples
    {
        [JsonProperty("ticket")] public PedidoDetalhe Pedido { get; set; }
        [JsonProperty("messages")] public List<MensagemSuporte> Mensagens { get; set; } = new List<MensagemSuporte>();
    }

    public sealed class PedidoDetalhe
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("category")] public string Categoria { get; set; }
        [JsonProperty("status")] public string Estado { get; set; }
        /// <summary>
        /// PersonagemId and CompraId are non-nullable longs and read as 0 when the ticket has no
        /// linked character or purchase.
        /// </summary>
        [JsonProperty("character_id")] public long PersonagemId { get; set; }
        [JsonProperty("purchase_id")] public long CompraId { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
        [JsonProperty("updated_at")] public string AtualizadoEm { get; set; }
        [JsonProperty("closed_at")] public string FechadoEm { get; set; }
        [JsonProperty("account_id")] public long? ContaId { get; set; }
    }

    public sealed class MensagemSuporte
    {
        /// <summary>
        /// DaEquipe is false when the message omits "from_staff"; ContaId below can be null for the
        /// same reason.
        /// </summary>
        [JsonProperty("from_staff")] [JsonConverter(typeof(BoolFlexivel))] public bool DaEquipe { get; set; }
        [JsonProperty("body")] public string Corpo { get; set; }
        [JsonProperty("created_at")] public string CriadoEm { get; set; }
        [JsonProperty("account_id")] public long? ContaId { get; set; }
    }
}
