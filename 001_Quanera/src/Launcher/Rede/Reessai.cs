/*
 * Declares the three values of the Reessai enum, with no behavior attached.
 */
namespace Quanera.Launcher.Rede
{
	public enum Reessai
	{
		Completo,
		Somente503,
		Nenhum,
	}
}
