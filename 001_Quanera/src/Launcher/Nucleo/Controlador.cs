/*
 * Central controller that the screens call. It holds the single Modelo M that every action changes
 * before notifying, and the IFonteDados that performs loading and account work and reports back
 * through callbacks. Startup runs Iniciar and then SplashTerminado to reach the login screen. The
 * sign-in paths (password, saved session, device code, new account, password reset) finish in
 * Entrou on success or in Falhou on a failure code, where an empty code means success. Entrou
 * resets the store when the account changes and moves to the start page through IrPara, which
 * closes menus and modals and asks the source for that page's data.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Liga as telas ao modelo e à fonte de dados: cada ação muda o Modelo (direto ou pela fonte) e
    /// notifica. As ações de cada página ficam em Controlador.&lt;Pagina&gt;.cs.
    /// </summary>
    public partial class Controlador
    {
        /// <summary>
        /// There is one Modelo per controller; the page partials read and write this same instance
        /// and announce changes through Notificar.
        /// </summary>
        public readonly Modelo M = new Modelo();
        /// <summary>
        /// The data source is fixed for the controller's lifetime because the field is readonly.
        /// </summary>
        public readonly IFonteDados Fonte;
        /// <summary>
        /// Guards Iniciar so that a second call keeps the state set by the first.
        /// </summary>
        private bool _iniciado;
        /// <summary>A senha digitada, guardada só enquanto o código do dispositivo é pedido.</summary>
        private string _senhaDispositivo = "";
        /// <summary>A conta das escolhas que a loja guarda.</summary>
        private ContaSalva _contaLoja;

        /// <summary>A conta que o modal "remover-conta" pede para confirmar.</summary>
        public ContaSalva ContaARemover;

        /// <summary>A interface se monta de novo no idioma novo.</summary>
        public event Action IdiomaMudou;

        public Controlador(LauncherApp app, IFonteDados fonte)
        {
            Fonte = fonte;
        }

        public void Toast(string texto)
        {
            M.Toast = texto;
            // Time.unscaledTime ignores Unity's time scale, so ToastAte falls four real seconds
            // after this call.
            M.ToastAte = Time.unscaledTime + 4;
            M.Notificar();
        }

        public void IrPara(Pagina p)
        {
            // Changing page clears the error, closes any modal and closes both dropdowns before
            // loading.
            M.Pagina = p;
            M.Erro = "";
            M.Modal = "";
            M.MenuConta = M.Servidores = false;
            // Each page asks the source for its own data and passes M.Notificar as the completion,
            // so the page redraws when the data arrives. Any page other than Inicio, Loja and
            // Comunidade loads the account.
            switch (p)
            {
                case Pagina.Inicio: Fonte.CarregarInicio(M, M.Notificar); break;
                case Pagina.Loja: Fonte.CarregarPacotes(M, M.Notificar); break;
                case Pagina.Comunidade: Fonte.CarregarTopicos(M, M.Notificar); break;
                // A conta traz os personagens e os pedidos de suporte.
                default: Fonte.CarregarConta(M, M.Notificar); break;
            }
            // This notifies right away as well, so the new page appears before its data arrives.
            M.Notificar();
        }

        public void AbrirModal(string nome)
        {
            M.Modal = nome;
            M.Erro = "";
            M.Notificar();
        }

        public void FecharModal()
        {
            M.Modal = "";
            M.Erro = "";
            M.Notificar();
        }

        /// <summary>A mensagem da tela para um código de falha da fonte.</summary>
        public static string Mensagem(string codigo)
        {
            // Several codes share one message. Codes not listed get the default message, which is
            // built with the code itself.
            switch (codigo)
            {
                case CodigosApi.CredenciaisInvalidas: return "E-mail ou senha incorretos.";
                case CodigosApi.CamposAusentes: return "Preencha todos os campos.";
                case CodigosApi.ContaJaExiste: return "Já existe uma conta com este e-mail.";
                // This code is a literal rather than a CodigosApi constant; its text matches the
                // 8-character minimum that CriarConta and EsqueciTrocar check locally.
                case "weak_password": return "A senha precisa de pelo menos 8 caracteres.";
                case CodigosApi.CodigoInvalido: return "Código inválido.";
                case CodigosApi.CodigoExpirado: return "Código expirado. Peça um novo.";
                case CodigosApi.MuitasTentativas: return "Muitas tentativas. Aguarde um pouco.";
                case CodigosApi.DispositivoNaoVerificado: return "Este dispositivo precisa ser verificado.";
                case CodigosApi.SemSessao:
                case CodigosApi.RefreshInvalido:
                case CodigosApi.RefreshReutilizado: return "A sessão expirou. Entre de novo.";
                case CodigosApi.ContaSancionada: return "Esta conta está suspensa.";
                case CodigosApi.PbeReservado: return "O PBE é reservado a contas convidadas.";
                case CodigosApi.LojaSoLive: return "A loja só abre no servidor live.";
                case CodigosApi.SemConexao:
                case CodigosApi.TempoEsgotado: return "Sem conexão com o servidor.";
                case CodigosApi.ServicoIndisponivel:
                case CodigosApi.BaseIndisponivel: return "Serviço indisponível. Tente mais tarde.";
                default: return L.F("Não foi possível concluir ({0}).", codigo);
            }
        }

        private void Falhou(string codigo)
        {
            // Busy is cleared together with setting the error, so the form can be used again as
            // soon as the message shows.
            M.Ocupado = false;
            M.Erro = Mensagem(codigo);
            M.Notificar();
        }

        // ---- início e splash

        /// <summary>
        /// Traz as contas salvas pela verificação do launcher. Com false o splash fica: na demonstração
        /// o LauncherApp anda a barra e chama SplashTerminado; com outra fonte a verificação o termina.
        /// </summary>
        public void Iniciar(bool pularSplash)
        {
            // Start also calls Iniciar after MontarParaTeste: the scene already applied stays.
            if (_iniciado) return;
            // The flag is set before the source call, so a repeat call while the check is still
            // pending also returns early.
            _iniciado = true;
            M.Tela = Tela.Splash;
            M.SplashProgresso = 0;
            M.SplashTexto = "Procurando atualizações do launcher…";
            // After the check, pularSplash or any source other than the demonstration ends the
            // splash at once. The demonstration without pularSplash only redraws and leaves the
            // splash running.
            bool demo = Fonte is FonteDemonstracao;
            Fonte.VerificarLauncher(M, ok =>
            {
                // A failed check only produces a warning; startup continues either way.
                if (!ok) Toast("Não foi possível verificar atualizações do launcher.");
                if (pularSplash || !demo) SplashTerminado();
                else M.Notificar();
            });
        }

        public void SplashTerminado()
        {
            // Calls made after the splash has ended are ignored, so a late or repeated call cannot
            // move the user back to the login screen.
            if (M.Tela != Tela.Splash) return;
            M.SplashProgresso = 110;
            M.Tela = Tela.Login;
            // With at least one saved account the login shows the account list; otherwise it shows
            // the new-login form.
            M.Vista = M.Contas.Count > 0 ? VistaLogin.Contas : VistaLogin.Nova;
            M.Erro = "";
            M.Notificar();
        }

        // ---- entrada

        public void MostrarVista(VistaLogin vista, ContaSalva conta)
        {
            M.Vista = vista;
            M.ContaEscolhida = conta;
            M.Erro = "";
            M.Ocupado = false;
            // Entering the forgot-password view restarts it at step 0.
            if (vista == VistaLogin.Esqueci) M.EtapaEsqueci = 0;
            // A given account prefills the login e-mail; a null account leaves the previous e-mail
            // in place.
            if (conta != null) M.EmailLogin = conta.Email;
            M.Notificar();
        }

        /// <summary>"Continuar como…": com sessão guardada entra direto; sem ela pede a senha.</summary>
        public void EscolherConta(ContaSalva conta)
        {
            if (conta == null) return;
            M.MenuConta = false;
            // A session open in this run (Conectada) switches back without the password.
            if (!conta.TemSessao && !conta.Conectada)
            {
                M.Tela = Tela.Login;
                MostrarVista(VistaLogin.Escolhida, conta);
                return;
            }
            // With a session the source tries to resume it, and an empty code signs in directly.
            M.Ocupado = true;
            Fonte.EntrarComSessao(M, conta, codigo =>
            {
                if (codigo == "") { Entrou(); return; }
                // The saved session is gone: the account asks for its password.
                M.Tela = Tela.Login;
                MostrarVista(VistaLogin.Escolhida, conta);
                // Falhou runs after MostrarVista because MostrarVista clears the error that Falhou
                // then sets.
                Falhou(codigo);
            });
        }

        public void Entrar(string email, string senha, bool lembrar)
        {
            // A null e-mail becomes "" and surrounding spaces are removed before the empty check;
            // the password is checked untrimmed.
            email = (email ?? "").Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(senha))
            {
                M.Erro = "Preencha o e-mail e a senha.";
                M.Notificar();
                return;
            }
            M.Erro = "";
            M.Ocupado = true;
            M.EmailLogin = email;
            M.Lembrar = lembrar;
            M.Notificar();
            // The source answers through one of two callbacks. The first carries a code ("" means
            // signed in); the second carries the number of seconds to wait when the device must be
            // verified with a code.
            Fonte.Entrar(M, email, senha, lembrar, codigo =>
            {
                if (codigo == "") Entrou(); else Falhou(codigo);
            }, segundos =>
            {
                // The password is kept only for the device step: VerificarDispositivo and
                // ReenviarCodigo send it again, and Entrou clears it.
                _senhaDispositivo = senha;
                M.Ocupado = false;
                M.Vista = VistaLogin.Dispositivo;
                // The resend wait is stored as an absolute UTC moment, so 60 seconds allows a
                // resend one minute after this call.
                M.ReenvioAte = DateTime.UtcNow.AddSeconds(segundos);
                M.Notificar();
            });
        }

        /// <summary>A senha da conta escolhida em "continuar como…".</summary>
        public void EntrarEscolhida(string senha)
        {
            // Signing in from a chosen saved account passes true for lembrar, and nothing happens
            // when no account is chosen.
            if (M.ContaEscolhida != null) Entrar(M.ContaEscolhida.Email, senha, true);
        }

        public void VerificarDispositivo(string codigo)
        {
            codigo = (codigo ?? "").Trim();
            if (codigo.Length == 0)
            {
                M.Erro = "Digite o código recebido.";
                M.Notificar();
                return;
            }
            M.Ocupado = true;
            // This reuses the e-mail, password and remember flag stored by Entrar, so it only has
            // meaning after Entrar reached the device step.
            Fonte.VerificarDispositivo(M, M.EmailLogin, _senhaDispositivo, codigo, M.Lembrar, r =>
            {
                if (r == "") Entrou(); else Falhou(r);
            });
        }

        public void ReenviarCodigo()
        {
            if (M.SegundosReenvio > 0) return;
            Fonte.ReenviarCodigoDispositivo(M, M.EmailLogin, _senhaDispositivo, M.Lembrar, (codigo, segundos) =>
            {
                // The new wait is stored whether the resend succeeded or failed.
                M.ReenvioAte = DateTime.UtcNow.AddSeconds(segundos);
                if (codigo == "") { M.Erro = ""; Toast(L.F("Enviamos um novo código para {0}.", M.EmailLogin)); }
                else Falhou(codigo);
            });
        }

        public void CriarConta(string email, string senha, string confirmacao, bool maiorIdade, bool termos)
        {
            email = (email ?? "").Trim();
            // The checks run in order and only the first failure is shown. For example, a
            // well-formed e-mail with the password "1234567" fails the length check. IndexOf('@')
            // <= 0 rejects both a missing @ and an @ in first position.
            string erro = email.Length == 0 || string.IsNullOrEmpty(senha) ? "Preencha o e-mail e a senha."
                : email.IndexOf('@') <= 0 ? "Digite um e-mail válido."
                : senha.Length < 8 ? "A senha precisa de pelo menos 8 caracteres."
                : senha != confirmacao ? "As senhas não coincidem."
                : !maiorIdade || !termos ? "Aceite as declarações obrigatórias para criar a conta." : "";
            M.Erro = erro;
            if (erro != "") { M.Notificar(); return; }
            M.Ocupado = true;
            M.Notificar();
            Fonte.CriarConta(M, email, senha, codigo =>
            {
                if (codigo != "") { Falhou(codigo); return; }
                Toast("Conta criada.");
                // After the account is created, the same credentials sign in through Entrar with
                // lembrar true, which may lead to the device step.
                Entrar(email, senha, true);
            });
        }

        /// <summary>Esqueci a senha, etapa 1: o e-mail recebe um código.</summary>
        public void EsqueciEnviar(string email)
        {
            email = (email ?? "").Trim();
            // This is the same @ rule as in CriarConta; an empty string also fails it because
            // IndexOf returns -1.
            if (email.IndexOf('@') <= 0)
            {
                M.Erro = "Digite um e-mail válido.";
                M.Notificar();
                return;
            }
            // The view switches before the source answers; the e-mail is stored and the step
            // advanced only on success.
            M.Vista = VistaLogin.Esqueci;
            Fonte.EsqueciEnviar(M, email, codigo =>
            {
                if (codigo != "") { Falhou(codigo); return; }
                M.EmailLogin = email;
                M.EtapaEsqueci = 1;
                M.Erro = "";
                M.Notificar();
            });
        }

        /// <summary>Etapa 2: o código recebido.</summary>
        public void EsqueciVerificar(string codigo)
        {
            codigo = (codigo ?? "").Trim();
            if (codigo.Length == 0) { M.Erro = "Digite o código recebido."; M.Notificar(); return; }
            Fonte.EsqueciVerificar(M, M.EmailLogin, codigo, r =>
            {
                if (r != "") { Falhou(r); return; }
                // The accepted code is kept for step 3, which sends it with the new password.
                M.CodigoEsqueci = codigo;
                M.EtapaEsqueci = 2;
                M.Erro = "";
                M.Notificar();
            });
        }

        /// <summary>Etapa 3: a senha nova; depois a entrada normal com o e-mail já preenchido.</summary>
        public void EsqueciTrocar(string senha, string confirmacao)
        {
            // These are the same password rules as in CriarConta, without the e-mail check.
            string erro = string.IsNullOrEmpty(senha) ? "Digite a nova senha."
                : senha.Length < 8 ? "A senha precisa de pelo menos 8 caracteres."
                : senha != confirmacao ? "As senhas não coincidem." : "";
            if (erro != "") { M.Erro = erro; M.Notificar(); return; }
            Fonte.EsqueciTrocar(M, M.EmailLogin, M.CodigoEsqueci, senha, r =>
            {
                if (r != "") { Falhou(r); return; }
                M.EtapaEsqueci = 0;
                M.CodigoEsqueci = "";
                M.Vista = VistaLogin.Nova;
                M.Erro = "";
                // No separate Notificar is needed: Toast notifies after these fields are set.
                Toast("Senha alterada. Entre com a nova senha.");
            });
        }

        private void Entrou()
        {
            // A successful sign-in ends the device step, so the stored password is dropped.
            _senhaDispositivo = "";
            M.Ocupado = false;
            M.Erro = "";
            M.MenuConta = false;
            // Outra conta recomeça a loja como a primeira entrada: nada escolhido, pacotes e itens de novo na moeda dela.
            if (M.ContaAtiva != _contaLoja)
            {
                // The comparison is by reference against the last account that used the store, so
                // signing back into the same account keeps its choices.
                _contaLoja = M.ContaAtiva;
                M.Pacotes.Clear();
                M.Itens.Clear();
                M.PacoteEscolhido = M.ItemEscolhido = "";
                M.LoteEscolhido = M.RecargaEscolhida = 0;
                M.ConsentEntrega = M.ConsentRegras = M.ConsentItemEntrega = M.ConsentItemRegras = M.UsarPontos = M.PagarComCarteira = false;
            }
            M.Vista = VistaLogin.Contas;
            M.Tela = Tela.App;
            // IrPara closes menus and modals and loads the start page.
            IrPara(Pagina.Inicio);
        }

        // ---- barra de título e menu da conta

        public void AlternarMenuConta()
        {
            M.MenuConta = !M.MenuConta;
            M.Notificar();
        }

        /// <summary>Troca para outra conta salva; a sessão da atual continua aberta.</summary>
        public void TrocarConta(ContaSalva conta)
        {
            // Null or the active account does nothing; any other account takes the same path as
            // "continuar como…".
            if (conta == null || conta == M.ContaAtiva) return;
            EscolherConta(conta);
        }

        public void Sair()
        {
            // The source is told only when an account is active; the local state returns to the
            // login screen either way.
            if (M.ContaAtiva != null) Fonte.Sair(M, M.ContaAtiva);
            M.ContaAtiva = null;
            M.MenuConta = false;
            M.Modal = "";
            M.Tela = Tela.Login;
            MostrarVista(M.Contas.Count > 0 ? VistaLogin.Contas : VistaLogin.Nova, null);
        }

        /// <summary>Pede confirmação no modal "remover-conta".</summary>
        public void PedirRemocao(ContaSalva conta)
        {
            // The account is held for the "remover-conta" modal until RemoverConta clears it.
            ContaARemover = conta;
            M.MenuConta = false;
            AbrirModal("remover-conta");
        }

        public void RemoverConta(ContaSalva conta)
        {
            if (conta == null) return;
            // Whether the account was active is read before the source removes it.
            bool ativa = conta == M.ContaAtiva;
            Fonte.RemoverConta(M, conta);
            ContaARemover = null;
            M.Modal = "";
            M.MenuConta = false;
            Toast(L.F("{0} foi removida deste computador.", conta.Email));
            // The login view is rebuilt when the active account was removed or the login screen is
            // showing, so the list follows M.Contas after the removal. Removing another account
            // from inside the app stays on the current page.
            if (ativa || M.Tela == Tela.Login)
            {
                M.Tela = Tela.Login;
                MostrarVista(M.Contas.Count > 0 ? VistaLogin.Contas : VistaLogin.Nova, null);
            }
        }

        public void Fechar()
        {
            // Preferences are saved before quitting is requested.
            Fonte.SalvarPreferencias(M);
            Application.Quit();
        }

        /// <summary>
        /// Win32 imports, called only when the platform check in Minimizar passes.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr janela, int modo);

        /// <summary>Só a janela do Windows se minimiza; nos outros sistemas avisa.</summary>
        public void Minimizar()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) ShowWindow(GetActiveWindow(), 6); // SW_MINIMIZE
            else Toast("Minimizar não está disponível neste sistema.");
        }
    }
}
