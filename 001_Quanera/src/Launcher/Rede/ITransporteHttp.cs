using System.Threading;
using System.Threading.Tasks;
using Quanera.Shared;

namespace Quanera.Launcher.Rede
{
	/// <summary>Envia um pedido HTTP e devolve a resposta.</summary>
	public interface ITransporteHttp
	{
		/// <summary>
		/// Cancellation through ct ends the request.
		/// </summary>
		Task<RespostaHttp> Enviar(PedidoHttp pedido, CancellationToken ct);
	}
}
