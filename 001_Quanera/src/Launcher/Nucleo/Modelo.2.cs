using Quanera.Launcher.Contas;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Main pages of the app screen.
    /// </summary>
    public enum Pagina
    {
        Inicio,
        Loja,
        Comunidade,
        Suporte,
        Conta,
    }

    /// <summary>As telas de alto nível do launcher.</summary>
    public enum Tela
    {
        /// <summary>
        /// Tela flows Splash, then Login, then App.
        /// </summary>
        Splash,
        Login,
        App,
    }

    /// <summary>As sub-vistas do ecrã de entrada.</summary>
    public enum VistaLogin
    {
        /// <summary>"Vai continuar como …" + botão Iniciar sessão.</summary>
        Contas,

        /// <summary>Vista simplificada (password + Iniciar sessão) para a conta escolhida.</summary>
        Escolhida,

        /// <summary>Formulário "Iniciar sessão" + "Lembrar-me".</summary>
        Nova,

        /// <summary>Formulário "Criar Conta" + declarações obrigatórias.</summary>
        Criar,

        /// <summary>Recuperação: email → código → nova senha.</summary>
        Esqueci,

        /// <summary>Trusted-device challenge: email, password and emailed/authenticator code.</summary>
        Dispositivo,
    }
}
