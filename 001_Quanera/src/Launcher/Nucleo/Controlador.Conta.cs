/*
 * Handles account actions and launcher preferences: password change, code redemption, settings
 * tabs, language, download limit, play action, start with Windows, automatic updates, game folder
 * and uninstall. Input is checked locally before Fonte is called. Callbacks clear M.Ocupado, turn
 * error codes into text through MensagemConta, and on success close the modal or show a toast. The
 * preference setters here write to M.Preferencias and then persist through SalvarPreferencias,
 * which also shows a "saved" toast.
 */
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>Conta, preferências, desinstalação e idioma.</summary>
    public partial class Controlador
    {
        public void AbrirTrocarSenha() { AbrirModal("senha"); }

        public void TrocarSenha(string atual, string nova)
        {
            if (string.IsNullOrEmpty(atual) || string.IsNullOrEmpty(nova))
            {
                M.Erro = "Preencha a senha atual e a nova.";
                M.Notificar();
                return;
            }
            // The length check runs only once both fields are filled. For example, a 7-character
            // new password stops here, shows the error, and never reaches the server.
            if (nova.Length < 8) { M.Erro = "A senha precisa de pelo menos 8 caracteres."; M.Notificar(); return; }
            // Busy is set and announced before the call, and the callback clears it on both the
            // error path and the success path.
            M.Ocupado = true;
            M.Notificar();
            Fonte.TrocarSenha(M, atual, nova, erro =>
            {
                M.Ocupado = false;
                if (!string.IsNullOrEmpty(erro)) { M.Erro = MensagemConta(erro); M.Notificar(); return; }
                FecharModal();
                Toast("Senha alterada.");
            });
        }

        /// <summary>O fim recebe o código de erro ("" quando deu certo) e o que foi creditado.</summary>
        public void ResgatarCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                M.Erro = "Digite um código.";
                M.Notificar();
                return;
            }
            // The code is trimmed before it is sent. premio is only used in the success toast.
            Fonte.ResgatarCodigo(M, codigo.Trim(), (erro, premio) =>
            {
                // Success leaves M.Erro as "", and that empty value is what selects the toast
                // branch below.
                M.Erro = string.IsNullOrEmpty(erro) ? "" : MensagemConta(erro);
                if (M.Erro.Length == 0) Toast(L.F("Código resgatado: {0}.", premio));
                else M.Notificar();
            });
        }

        public void AbaConfig(string aba)
        {
            M.AbaConfig = aba;
            M.Erro = "";
            M.Notificar();
        }

        /// <summary>Define o idioma, salva-o e pede à interface que se monte de novo.</summary>
        public void MudarIdioma(string idioma)
        {
            // The value stored is L.Atual, not the argument, so the saved language is whatever
            // L.Definir settled on.
            L.Definir(idioma);
            M.Idioma = L.Atual;
            M.Preferencias.Idioma = L.Atual;
            SalvarPreferencias();
            // This runs after saving. With no subscriber, the null-conditional call does nothing.
            IdiomaMudou?.Invoke();
        }

        public void DefinirLimite(int indice)
        {
            // indice is a position in PreferenciasLauncher.LimitesPropostos, not a byte count.
            M.Preferencias.LimiteBytesPorSegundo = PreferenciasLauncher.LimitesPropostos[indice];
            SalvarPreferencias();
        }

        public void DefinirAcaoAoJogar(AcaoAoJogar acao)
        {
            M.Preferencias.AcaoAoJogar = acao;
            SalvarPreferencias();
        }

        public void DefinirIniciarComWindows(bool ativar)
        {
            M.Preferencias.IniciarComWindows = ativar;
            SalvarPreferencias();
        }

        public void DefinirAtualizarAutomaticamente(bool ativar)
        {
            M.Preferencias.AtualizarAutomaticamente = ativar;
            SalvarPreferencias();
        }

        /// <summary>
        /// O fim da fonte recebe null quando nenhuma pasta foi escolhida, "" quando a pasta mudou, ou
        /// a mensagem de GestaoInstalacao.ValidarPasta.
        /// </summary>
        public void EscolherPastaJogo()
        {
            M.Erro = "";
            Fonte.EscolherPastaJogo(M, erro =>
            {
                // Only the "" outcome saves the preferences. A validation message is shown and
                // nothing is saved.
                if (erro == null) Toast("Nenhuma pasta escolhida.");
                else if (erro.Length > 0) { M.Erro = erro; M.Notificar(); }
                else SalvarPreferencias();
            });
        }

        public void ConfirmarDesinstalacao() { AbrirModal("desinstalar"); }

        /// <summary>Volta da confirmação para os ajustes, na aba em que estava.</summary>
        public void CancelarDesinstalacao() { AbrirModal("config"); }

        public void DesinstalarJogo()
        {
            // The callback clears busy on both paths. After a failure the confirmation modal stays
            // open and shows the message.
            M.Ocupado = true;
            Fonte.DesinstalarJogo(M, erro =>
            {
                M.Ocupado = false;
                if (!string.IsNullOrEmpty(erro)) { M.Erro = MensagemConta(erro); M.Notificar(); return; }
                FecharModal();
                Toast("Quanera foi desinstalado.");
            });
        }

        private void SalvarPreferencias()
        {
            // The preferences are saved first and the toast comes after.
            Fonte.SalvarPreferencias(M);
            Toast("Preferências salvas.");
        }

        private static string MensagemConta(string codigo)
        {
            // Only these two codes get account-specific text. Every other code goes to the shared
            // Mensagem.
            if (codigo == CodigosApi.SenhaAtualIncorreta) return "A senha atual está incorreta.";
            if (codigo == CodigosApi.JogoJaAberto) return "Feche o jogo antes de desinstalar.";
            return Mensagem(codigo);
        }
    }
}
