/*
 * Builds the login screen and its forms. Construir makes the title and panel once. Atualizar
 * rebuilds the form only when a signature changes: the view, the forgot-password step, the chosen
 * account and, on the accounts view, each saved account's flags. Each Montar method lays controls
 * out top-down through small helpers that place a control at the running _y and move it down.
 * Buttons read their fields when clicked and pass the values to the Controlador. The error line
 * and the resend countdown are updated on every refresh without a rebuild.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Quanera.Launcher.Nucleo;
using Quanera.Shared;
using Quanera.Launcher.UI.Kit;

namespace Quanera.Launcher.UI.Telas
{
    /// <summary>
    /// A tela de entrada e as suas seis vistas (VistaLogin). A vista só se monta de novo quando o
    /// que ela mostra muda; os campos são lidos no clique.
    /// </summary>
    public class TelaLogin
    {
        /// <summary>
        /// Left margin and width shared by every control in the form.
        /// </summary>
        private const float X = 28, W = 384;
        private readonly Controlador _c;
        private RectTransform _form;
        private TextMeshProUGUI _erro;
        /// <summary>
        /// Set only when the device view is built; Montar resets it to null so the countdown never
        /// touches a link from an earlier view.
        /// </summary>
        private BotaoTexto _reenviar;
        private string _assinatura;
        /// <summary>
        /// Running vertical position: each helper places its control at _y and then advances it by
        /// that control's step.
        /// </summary>
        private float _y;
        public RectTransform Raiz { get; private set; }

        public TelaLogin(Controlador c) { _c = c; }

        public void Construir(RectTransform corpo)
        {
            Raiz = K.Esticar(K.Rect(corpo, "Login"));
            K.Titulo(Raiz, "Quanera", 44, true, TextAlignmentOptions.Center, 6).Literal().rectTransform.Pos(420, 24, 440, 56);
            var placa = K.Placa(Raiz, "Entrada").Pos(420, 96, 440, 600);
            _form = K.Esticar(K.Rect(placa, "Form"));
            // Clearing the signature forces the next Atualizar to build the form; since a built
            // signature is never null, the first refresh always builds it and so creates _erro
            // before it is used.
            _assinatura = null;
        }

        public void Atualizar()
        {
            var m = _c.M;
            var sb = new StringBuilder();
            // With no chosen account the null email appends nothing.
            sb.Append(m.Vista).Append('|').Append(m.EtapaEsqueci).Append('|').Append(m.ContaEscolhida?.Email);
            if (m.Vista == VistaLogin.Contas)
                foreach (var c in m.Contas)
                    sb.Append('|').Append(c.Email).Append(c.TemSessao).Append(c.Conectada).Append(c.JogoAberto);
            // A rebuild creates new fields that hold only their initial values, so anything typed
            // would be lost; that is why typed input stays out of the signature.
            if (sb.ToString() != _assinatura)
            {
                _assinatura = sb.ToString();
                Montar(m);
            }
            // While the controller is busy the wait message replaces any error.
            _erro.text = m.Ocupado ? "Aguarde…" : m.Erro;
            if (_reenviar != null)
            {
                int s = m.SegundosReenvio;
                // For example, with SegundosReenvio at 12 the link is disabled and reads "Reenviar
                // código em 12 s"; at 0 it is active with the plain label.
                _reenviar.Ativo = s == 0;
                _reenviar.Rotulo.text = s > 0 ? L.F("Reenviar código em {0} s", s) : "Reenviar código";
            }
        }

        /// <summary>O estado de uma conta salva, como o menu da conta também mostra.</summary>
        public static string Estado(ContaSalva c)
        {
            // Checked in order, so an account that is both connected and running the game shows
            // "Jogo aberto".
            return c.JogoAberto ? "Jogo aberto" : c.Conectada ? "Conectada" : c.TemSessao ? "Sessão salva" : "Senha necessária";
        }

        // ---- montagem

        private void Montar(Modelo m)
        {
            K.Limpar(_form);
            _reenviar = null;
            // Each view starts 28 units below the top of the panel.
            _y = 28;
            switch (m.Vista)
            {
                case VistaLogin.Contas: MontarContas(m); break;
                case VistaLogin.Escolhida: MontarEscolhida(m); break;
                case VistaLogin.Nova: MontarNova(m); break;
                case VistaLogin.Criar: MontarCriar(); break;
                case VistaLogin.Esqueci: MontarEsqueci(m); break;
                case VistaLogin.Dispositivo: MontarDispositivo(m); break;
            }
            // The error line goes below the last control, at the final _y.
            _erro = K.Texto(_form, "", 13, Paleta.Erro);
            _erro.rectTransform.Pos(X, _y, W, 36);
        }

        private void Titulo(string texto)
        {
            K.Titulo(_form, texto, 26).rectTransform.Pos(X, _y, W, 34);
            _y += 48;
        }

        private void Texto(string texto, bool literal = false)
        {
            var t = K.Texto(_form, texto, 14, Paleta.Texto2);
            if (literal) t.Literal();
            t.rectTransform.Pos(X, _y, W, 40);
            _y += 44;
        }

        private TMP_InputField Campo(string placeholder, bool senha = false, string valor = "")
        {
            var f = K.Campo(_form, X, _y, W, 40, placeholder, senha);
            f.text = valor ?? "";
            _y += 52;
            return f;
        }

        private Toggle Caixa(string texto, bool valor)
        {
            var t = K.Caixa(_form, texto, X, _y, W);
            t.isOn = valor;
            // Advances by the checkbox's own height plus 12, not a fixed step like the other
            // helpers.
            _y += K.AlturaCaixa(t) + 12;
            return t;
        }

        private BotaoLamina Botao(string texto, UnityEngine.Events.UnityAction acao)
        {
            var b = K.Botao(_form, texto, X, _y, W, 44);
            b.AoClicar.AddListener(acao);
            _y += 60;
            return b;
        }

        private BotaoTexto Link(string texto, UnityEngine.Events.UnityAction acao)
        {
            var b = K.BotaoSec(_form, texto, X, _y);
            b.AoClicar.AddListener(acao);
            _y += 30;
            return b;
        }

        private void Voltar(VistaLogin vista)
        {
            Link("← Voltar", () => _c.MostrarVista(vista, null));
        }

        /// <summary>
        /// Back target for the create and forgot views: the saved accounts if there are any,
        /// otherwise the new-login view.
        /// </summary>
        private VistaLogin Inicial => _c.M.Contas.Count > 0 ? VistaLogin.Contas : VistaLogin.Nova;

        private void MontarContas(Modelo m)
        {
            K.Etiqueta(_form, "Contas salvas").rectTransform.Pos(X, _y, W, 16);
            _y += 26;
            Titulo("Vai continuar como…");
            foreach (var conta in m.Contas)
            {
                // Copied per iteration so each row's Continuar and Remover act on their own
                // account.
                var c = conta;
                var linha = K.Bordure(_form, "Conta", Paleta.FundoLinha, Paleta.BordaFina).rectTransform.Pos(X, _y, W, 64);
                // Shows the main character's name and level when there is one, otherwise the
                // email.
                string nome = c.Principal != null ? L.F("{0} · nível {1}", c.Principal.Nome, c.Principal.Nivel) : c.Email;
                K.Texto(linha, nome, 15, Paleta.Texto, Peso.SemiBold).Literal().rectTransform.Pos(12, 8, 220, 22);
                K.Texto(linha, c.Email, 12, Paleta.Texto3).Literal().rectTransform.Pos(12, 30, 220, 16);
                K.Texto(linha, Estado(c), 12, c.Conectada ? Paleta.Positivo : Paleta.Texto2).rectTransform.Pos(12, 46, 220, 16);
                K.Botao(linha, "Continuar", 236, 10, 136, 32, 15).AoClicar.AddListener(() => _c.EscolherConta(c));
                K.BotaoSec(linha, "Remover", 300, 44, 11).AoClicar.AddListener(() => _c.PedirRemocao(c));
                _y += 74;
            }
            _y += 8;
            Link("Entrar com outra conta", () => _c.MostrarVista(VistaLogin.Nova, null));
            Link("Criar conta", () => _c.MostrarVista(VistaLogin.Criar, null));
        }

        private void MontarEscolhida(Modelo m)
        {
            Titulo("Continuar como");
            Texto(m.ContaEscolhida?.Email ?? "", true);
            var senha = Campo("Senha", true);
            Botao("Iniciar sessão", () => _c.EntrarEscolhida(senha.text));
            Link("Esqueci a senha", () => _c.MostrarVista(VistaLogin.Esqueci, null));
            Voltar(VistaLogin.Contas);
        }

        private void MontarNova(Modelo m)
        {
            Titulo("Iniciar sessão");
            var email = Campo("E-mail", false, m.EmailLogin);
            var senha = Campo("Senha", true);
            var lembrar = Caixa("Lembrar-me neste computador", m.Lembrar);
            Botao("Iniciar sessão", () => _c.Entrar(email.text, senha.text, lembrar.isOn));
            Link("Esqueci a senha", () => _c.MostrarVista(VistaLogin.Esqueci, null));
            Link("Criar conta", () => _c.MostrarVista(VistaLogin.Criar, null));
            // Back to the accounts list only when there is a list to return to.
            if (m.Contas.Count > 0) Voltar(VistaLogin.Contas);
        }

        private void MontarCriar()
        {
            Titulo("Criar conta");
            var email = Campo("E-mail");
            var senha = Campo("Senha (8 caracteres ou mais)", true);
            var confirmar = Campo("Confirme a senha", true);
            var idade = Caixa("Declaro que tenho 16 anos ou mais.", false);
            var termos = Caixa("Li e aceito os <link=termos><u>Termos de Uso</u></link> e a Política de Privacidade.", false);
            // Makes the link tag in the label open the rules page; ticking the box is what records
            // acceptance.
            K.AddLabelLink(termos, () => _c.Fonte.AbrirLink(AdressesQuanera.RulesPage));
            Botao("Criar conta", () => _c.CriarConta(email.text, senha.text, confirmar.text, idade.isOn, termos.isOn));
            Voltar(Inicial);
        }

        private void MontarEsqueci(Modelo m)
        {
            Titulo("Esqueci a senha");
            // Step 0 asks for the email, step 1 for the code, and any other value for the new
            // password.
            if (m.EtapaEsqueci == 0)
            {
                Texto("Digite o e-mail da conta. Enviaremos um código para criar uma nova senha.");
                var email = Campo("E-mail", false, m.ContaEscolhida?.Email ?? m.EmailLogin);
                Botao("Enviar código", () => _c.EsqueciEnviar(email.text));
            }
            else if (m.EtapaEsqueci == 1)
            {
                // The message names m.EmailLogin, not the text of a field.
                Texto(L.F("Se houver uma conta com {0}, ela recebeu um código.", m.EmailLogin), true);
                var codigo = Campo("Código");
                Botao("Verificar código", () => _c.EsqueciVerificar(codigo.text));
            }
            else
            {
                Texto("Escolha a nova senha.");
                var senha = Campo("Nova senha (8 caracteres ou mais)", true);
                var confirmar = Campo("Confirme a nova senha", true);
                Botao("Trocar senha", () => _c.EsqueciTrocar(senha.text, confirmar.text));
            }
            Voltar(Inicial);
        }

        private void MontarDispositivo(Modelo m)
        {
            Titulo("Verificar dispositivo");
            Texto(L.F("Este computador ainda não é conhecido. Enviamos um código para {0}.", m.EmailLogin), true);
            var codigo = Campo("Código");
            Botao("Verificar", () => _c.VerificarDispositivo(codigo.text));
            // The placeholder label is replaced right away, because Atualizar sets the countdown
            // text just after Montar returns.
            _reenviar = Link("Reenviar código em 00 s", _c.ReenviarCodigo);
            Voltar(VistaLogin.Nova);
        }
    }
}
