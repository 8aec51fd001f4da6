using System;

namespace Quanera.Launcher.Contas
{
    /// <summary>Uma sessão em memória: o jeton de acesso, até quando vale e o refresh, se houver.</summary>
    public sealed class SessaoAberta
    {
        public string Email { get; set; }
        public string ContaId { get; set; }
        public string Papel { get; set; }
        public bool? AcessoPbe { get; set; }
        public string Token { get; set; }
        public bool Pbe { get; set; }
        public DateTimeOffset ExpiraEm { get; set; }
        /// <summary>Whether the account's credential is kept on disk for the next start.</summary>
        public bool Lembrar { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>The same key as GerenciadorContas.Chave(Email, Pbe).</summary>
        public string Chave => GerenciadorContas.Chave(Email, Pbe);

        /// <summary>
        /// True when there is a token and it expires strictly after agora + margem; no margin
        /// (null) is the same as zero.
        /// </summary>
        public bool Valida(DateTimeOffset agora, TimeSpan? margem = null)
            => !string.IsNullOrEmpty(Token) && ExpiraEm > agora + (margem ?? TimeSpan.Zero);
    }
}
