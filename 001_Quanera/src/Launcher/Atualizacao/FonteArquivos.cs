using System.Threading;
using System.Threading.Tasks;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Phases of a game update, from idle to one of three end states.
    /// </summary>
    public enum FaseAtualizacao
    {
        Ocioso,
        LendoManifeste,
        Verificando,
        Baixando,
        Aplicando,
        Concluido,
        Erro,
        Cancelado,
    }

    /// <summary>
    /// Source of update files: small text reads and ranged downloads.
    /// </summary>
    public interface IFonteArquivos
    {
        /// <summary>Lê um texto pequeno, como o manifesto.</summary>
        Task<string> LerTexto(string url, CancellationToken ct);

        /// <summary>
        /// Inicia a leitura do recurso a partir de um byte. `inicio = 0` baixa tudo; um valor maior continua um download
        /// parado.
        /// </summary>
        Task<RespostaDownload> Abrir(string url, long inicio, CancellationToken ct);
    }
}
