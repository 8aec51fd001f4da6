namespace Quanera.Launcher.Rede
{
    /// <summary>
    /// Códigos de falha da API do servidor e do próprio cliente.
    /// </summary>
    public static class CodigosApi
    {
        // ── Falhas do cliente, fora do modelo de resposta ──
        public const string SemConexao = "sem_conexao";
        /// <summary>
        /// Client-side codes are lower_snake and never come from the server.
        /// </summary>
        public const string TempoEsgotado = "tempo_esgotado";
        public const string Cancelado = "cancelado";
        public const string RespostaInvalida = "resposta_invalida";
        public const string CheckoutUrlInvalida = "checkout_url_invalida";

        // ── Login / sessão ──
        public const string SemSessao = "sem_sessao";
        public const string CompraNaoEncontrada = "compra_nao_encontrada";
        public const string JogoJaAberto = "jogo_ja_aberto";
        public const string ExecutavelAusente = "executavel_ausente";

        // Valores de `message` nas respostas do servidor.
        public const string CredenciaisInvalidas = "Invalid credentials";
        public const string CamposAusentes = "Missing fields";
        public const string ContaJaExiste = "Account already exists";
        public const string CodigoInvalido = "Código inválido";
        public const string CodigoExpirado = "Código expirado";
        public const string BaseIndisponivel = "DB connection failed";

        // ── Códigos `code` das respostas do servidor ──
        public const string RefreshInvalido = "refresh_invalid";  // sessão revogada/expirada ⇒ entrar de novo
        public const string RefreshReutilizado = "refresh_reused";   // outro aparelho já gastou este refresh ⇒ entrar de novo
        public const string SenhaAtualIncorreta = "wrong_password";     // trocar senha recusada

        public const string MuitasTentativas = "too_many_attempts";
        public const string DispositivoNaoVerificado = "device_unverified";
        public const string PbeReservado = "pbe_reservado";
        /// <summary>
        /// Contains a space, unlike the other codes. It must match the server value verbatim.
        /// </summary>
        public const string AuthRequerida = "auth required";
        public const string LojaSoLive = "shop_live_only";
        public const string ContaSancionada = "account_sanctioned";
        public const string ConsentimentoExigido = "consent_required";
        public const string ConsentimentoDesatualizado = "consent_outdated";
        public const string SaldoInsuficiente = "insufficient_funds";
        public const string LojaItensFechada = "items_shop_closed";
        public const string PrecoMudou = "price_changed";
        public const string PaisDesconhecido = "country_unknown";
        public const string ServicoIndisponivel = "service_unavailable";

        // Pedidos de suporte.
        /// <summary>O personagem indicado não pertence à conta.</summary>
        public const string PersonagemDeOutraConta = "character not owned";
        public const string PedidoFechado = "ticket_closed";
        public const string MuitosPedidosAbertos = "too_many_open";
        public const string MuitosPedidosHoje = "too_many_today";
    }
}
