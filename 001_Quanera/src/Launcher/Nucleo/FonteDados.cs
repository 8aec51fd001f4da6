using System;
using Quanera.Shared;

namespace Quanera.Launcher.Nucleo
{
    public enum AbaLoja
    {
        Cristais,
        Itens,
        Carteira,
        Historico,
    }

    /// <summary>O que o botão principal do Jogar mostra.</summary>
    public enum EstadoJogo
    {
        Verificando,
        Baixando,
        Pausado,
        Pronto,
        Jogando,
        Erro,
        Instalar,
        Fechado,
    }

	/// <summary>A fonte de dados do launcher: conta, loja, fórum, suporte e jogo.</summary>
	public interface IFonteDados
    {
        /// <summary>
        /// Each operation reports completion through its callback. Action&lt;string&gt; carries a
        /// result or error code.
        /// </summary>
        void CarregarInicio(Modelo m, Action pronto);
        /// <summary>
        /// pedirCodigo is called when the server asks for device verification.
        /// </summary>
        void Entrar(Modelo m, string email, string senha, bool lembrar, Action<string> fim, Action<int> pedirCodigo = null);
        /// <summary>
        /// The callback receives a code and a number.
        /// </summary>
        void ReenviarCodigoDispositivo(Modelo m, string email, string senha, bool lembrar, Action<string, int> fim);
        void EntrarPbe(Modelo m, Action<string> fim);
        void VerificarDispositivo(Modelo m, string email, string senha, string codigo, bool lembrar, Action<string> fim);
        void EntrarComSessao(Modelo m, ContaSalva conta, Action<string> fim);
        void CriarConta(Modelo m, string email, string senha, Action<string> fim);
        void EsqueciEnviar(Modelo m, string email, Action<string> fim);
        void EsqueciVerificar(Modelo m, string email, string codigo, Action<string> fim);
        void EsqueciTrocar(Modelo m, string email, string codigo, string senha, Action<string> fim);
        void Sair(Modelo m, ContaSalva conta);
        void RemoverConta(Modelo m, ContaSalva conta);
        void CarregarConta(Modelo m, Action pronto);
        void CarregarPacotes(Modelo m, Action pronto);
        void CarregarTopicos(Modelo m, Action pronto);
        void ComprarCristais(Modelo m, Action<string> fim);
        void Recarregar(Modelo m, Action<string> fim);
        void ComprarItem(Modelo m, Action<string> fim);

        /// <summary>Abre um pedido para a equipa.</summary>
        void EnviarPedido(Modelo m, string categoria, long personagemId, long compraId, string mensagem, Action<string> fim);

        /// <summary>Prepara e arranca o jogo.</summary>
        void Jogar(Modelo m, Action<string> fim);

        /// <summary>Carrega uma publicação do fórum.</summary>
        void CarregarTopico(Modelo m, long id, Action<string> fim);
		void ResponderTopico(Modelo m, long id, string corpo, Action<string> fim);
		void CriarTopico(Modelo m, string categoria, string titulo, string corpo, Action<string> fim);

		/// <summary>Carrega um pedido de suporte.</summary>
		void CarregarPedido(Modelo m, long id, Action<string> fim);
		void ResponderPedido(Modelo m, long id, string mensagem, Action<string> fim);
		void EncerrarPedido(Modelo m, long id, Action<string> fim);

		/// <summary>Troca a senha da conta iniciada.</summary>
		void TrocarSenha(Modelo m, string atual, string nova, Action<string> fim);
		/// <summary>
		/// Calls its callback with two strings.
		/// </summary>
		void ResgatarCodigo(Modelo m, string codigo, Action<string, string> fim);
		void SalvarPreferencias(Modelo m);

		/// <summary>Verifica a versão do launcher.</summary>
		void VerificarLauncher(Modelo m, Action<bool> fim);
		/// <summary>
		/// Records an analytics event, optionally with screen and network.
		/// </summary>
		void Marcar(string evento, string ecran = null, string rede = null);

		/// <summary>Abre um link.</summary>
		void AbrirLink(string url);
		/// <summary>Os bytes de uma imagem do fórum; null quando não vêm.</summary>
		void CarregarImagem(string url, Action<byte[]> fim);
        /// <summary>
        /// verificarTudo requests a full file check.
        /// </summary>
        void AtualizarJogo(Modelo m, bool verificarTudo);
        void PausarJogo(Modelo m, bool pausar);
        void EscolherPastaJogo(Modelo m, Action<string> fim);
        void DesinstalarJogo(Modelo m, Action<string> fim);
    }
}
