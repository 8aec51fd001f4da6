using System;
using System.IO;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Resposta de <see cref="IFonteArquivos.Abrir"/>: o conteúdo a partir de <see cref="Inicio"/>, o byte que a fonte
    /// de fato respeitou (0 quando ela ignorou o pedido de continuar). Dispose fecha o fluxo e a resposta.
    /// </summary>
    public sealed class RespostaDownload : IDisposable
    {
        public Stream Conteudo { get; }
        public long Inicio { get; }
        private readonly IDisposable _dono;

        public RespostaDownload(Stream conteudo, long inicio, IDisposable dono = null)
        {
            Conteudo = conteudo ?? throw new ArgumentNullException(nameof(conteudo));
            Inicio = inicio;
            _dono = dono;
        }

        public void Dispose()
        {
            Conteudo.Dispose();
            _dono?.Dispose();
        }
    }
}
