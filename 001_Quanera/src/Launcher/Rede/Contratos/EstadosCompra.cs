namespace Quanera.Launcher.Rede.Contratos
{
    /// <summary>
    /// Valores de purchase.Estado e purchase.Tipo — sempre checar contra aqui,
    /// nunca digitar a string à mão.
    /// </summary>
    public static class EstadosCompra
    {
        /// <summary>
        /// Status values as sent on the wire; string comparison is exact and case-sensitive, so
        /// "Paid" never matches Pago.
        /// </summary>
        public const string Pendente = "pending";
        public const string Pago = "paid";
        public const string Falhou = "failed";
        public const string Contestado = "disputed";

        /// <summary>
        /// These belong to purchase.Tipo, not Estado; never compare a status against them.
        /// </summary>
        public const string TipoCristais = "crystals";
        public const string TipoRecarga = "wallet_topup";
        public const string TipoItens = "items";
    }
}
