namespace Quanera.Launcher.Rede
{
    /// <summary>
    /// Desfecho de uma chamada: os dados com o status HTTP, ou o código da falha. Os códigos do
    /// cliente (CodigosApi) vêm com status 0.
    /// </summary>
    public sealed class Resultado<T>
    {
        public bool Ok { get; private set; }
        public T Dados { get; private set; }
        public string Codigo { get; private set; }
        public int StatusHttp { get; private set; }
        public string Mensagem { get; private set; }

        /// <summary>
        /// The server no longer accepts the session: a 401, or a code that asks to sign in again.
        /// </summary>
        public bool SessaoExpirada => !Ok && (StatusHttp == 401 || Codigo == CodigosApi.AuthRequerida
            || Codigo == CodigosApi.RefreshInvalido || Codigo == CodigosApi.RefreshReutilizado);

        public static Resultado<T> Sucesso(T dados, int status = 200)
            => new Resultado<T> { Ok = true, Dados = dados, StatusHttp = status };

        /// <summary>The data stays attached to a failure when the caller still needs it.</summary>
        public static Resultado<T> Falha(string codigo, int status = 0, T dados = default, string mensagem = null)
            => new Resultado<T> { Codigo = codigo, StatusHttp = status, Dados = dados, Mensagem = mensagem };

        public static Resultado<T> Falha(string codigo, int status, string detalhe)
            => Falha(codigo, status, default, detalhe);

        /// <summary>Passes the outcome on under another type; data that is not a U is dropped.</summary>
        public Resultado<U> Converter<U>()
            => new Resultado<U>
            {
                Ok = Ok, Dados = Dados is U u ? u : default, Codigo = Codigo, StatusHttp = StatusHttp, Mensagem = Mensagem,
            };
    }
}
