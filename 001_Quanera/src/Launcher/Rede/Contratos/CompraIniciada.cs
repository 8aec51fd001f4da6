namespace Quanera.Launcher.Rede.Contratos
{
    /// <summary>Compra criada pelo checkout: o id para acompanhá-la, os valores e a página de pagamento.</summary>
    public sealed class CompraIniciada
    {
        public long CompraId { get; set; }
        /// <summary>EstadosCompra.TipoCristais, TipoRecarga or TipoItens.</summary>
        public string Tipo { get; set; }
        public string Moeda { get; set; }
        public string Pais { get; set; }
        public string UrlCheckout { get; set; }
        public long TotalCentavos { get; set; }
        public long LiquidoCentavos { get; set; }
        public long ImpostoCentavos { get; set; }
        public bool PagoComPontos { get; set; }
        public long PontosQuaneraUsados { get; set; }
        public long DescontoCentavos { get; set; }
        public long SaldoPontosQuanera { get; set; }
        /// <summary>True once the checkout page was handed to the browser.</summary>
        public bool NavegadorAberto { get; set; }
    }
}
