namespace Quanera.Launcher.Rede
{
    /// <summary>Um pedido HTTP: método, URL completa e corpo JSON (nulo num GET).</summary>
    public sealed class PedidoHttp
    {
        public string Metodo { get; set; }
        public string Url { get; set; }
        public string Corpo { get; set; }
    }

    /// <summary>A resposta: o status HTTP e o corpo em texto.</summary>
    public sealed class RespostaHttp
    {
        public int Status { get; set; }
        public string Corpo { get; set; }
    }
}
