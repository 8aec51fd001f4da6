/*
 * Declares two enums of play and account states, and an interface that turns a secret string into
 * a protected string and back.
 */
using System;namespace Quanera.Launcher.Contas
{
	public enum AcaoAoJogar
	{
		Minimizar,
		Fechar,
		ContinuarAberto,
	}

	public enum EstadoConta
	{
		Ativa,
		Conectada,
		PedeSenha,
		JogoAberto,
	}

	public interface IProtecaoSegredo
	{
		bool Disponivel { get; }
		string Proteger(string segredo);
		string Desproteger(string protegido);
	}

}
