// Stand-in for the game's account service (AdressesQuanera.AuthLive "/auth/" and AuthPbe "/auth-pbe/"):
// accounts in memory, passwords and e-mailed codes checked, signed access tokens (JWT) whose payload
// JetonQuanera reads (account_id, env, exp), refresh tokens that rotate and can be revoked. The
// "e-mail" is the console (and UltimoCodigo for tests).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace ServidorQuanera
{
    public sealed class ContaServidor
    {
        public long Id;
        public string Email = "", Senha = "", Papel = "player";
        public bool AcessoPbe;
        /// <summary>A device it does not know gets a code by e-mail before the sign-in.</summary>
        public bool PedeCodigo;
        public HashSet<string> Dispositivos = new HashSet<string>();
    }

    public sealed partial class Servidor
    {
        public const int SegundosReenvio = 30;
        public readonly List<ContaServidor> Contas = new List<ContaServidor>();
        public TimeSpan DuracaoToken = TimeSpan.FromHours(1);
        private readonly byte[] _segredo = RandomNumberGenerator.GetBytes(32);
        private readonly Dictionary<string, Refresh> _refresh = new Dictionary<string, Refresh>();
        /// <summary>Codes by "dispositivo:email" or "esqueci:email".</summary>
        private readonly Dictionary<string, Codigo> _codigos = new Dictionary<string, Codigo>();

        /// <summary>The refresh token issued with each access token, so a session can be told from the others.</summary>
        private readonly Dictionary<string, string> _parDoToken = new Dictionary<string, string>();

        /// <summary>Revokes the account's live refresh tokens except the one issued with <paramref name="token"/>; how many.</summary>
        public int EncerrarOutrasSessoes(ContaServidor conta, string token)
        {
            _parDoToken.TryGetValue(token ?? "", out var manter);
            int n = 0;
            foreach (var kv in _refresh)
                if (kv.Value.Conta == conta.Id && !kv.Value.Revogado && !kv.Value.Girado && kv.Key != manter) { kv.Value.Revogado = true; n++; }
            return n;
        }

        private sealed class Refresh
        {
            public long Conta;
            public string Env;
            public DateTimeOffset Expira;
            /// <summary>Girado: traded for a new pair (using it again is reuse); Revogado: signed out.</summary>
            public bool Girado, Revogado;
        }

        private sealed class Codigo
        {
            public string Valor;
            public DateTimeOffset Expira, ReenvioEm;
        }

        partial void RotasAuth()
        {
            Nova(1001, "voce@mail.example", "quanera123", "staff", false, false);
            Nova(1002, "ana@mail.example", "aurelia2024", "player", true, false);
            Nova(1003, "bruno@mail.example", "bruno2024", "player", false, false);
            Nova(1004, "codigo@mail.example", "codigo123", "player", false, true);

            Rota("/auth/login.php", Entrar);
            Rota("/auth/resend.php", Reenviar);
            Rota("/auth/verify.php", Verificar);
            Rota("/auth/register.php", Registrar);
            Rota("/auth/forgot.php", EsqueciEnviar);
            Rota("/auth/forgot_verify.php", c => CodigoCerto(c, "esqueci", out _) ? new RespostaSimples { Ok = true } : RecusaCodigo(c, "esqueci"));
            Rota("/auth/reset.php", EsqueciTrocar);
            Rota("/auth-pbe/login.php", EntrarPbe);
            foreach (var env in new[] { "live", "pbe" })
            {
                var b = env == "live" ? "/auth/" : "/auth-pbe/";
                Rota(b + "refresh.php", c => Renovar(c, env));
                Rota(b + "logout.php", c =>
                {
                    if (_refresh.TryGetValue(c.Texto("refresh_token") ?? "", out var r) && r.Env == env) r.Revogado = true;
                    return new RespostaSimples { Ok = true };
                });
            }
        }

        private void Nova(long id, string email, string senha, string papel, bool pbe, bool pedeCodigo)
            => Contas.Add(new ContaServidor { Id = id, Email = email, Senha = senha, Papel = papel, AcessoPbe = pbe, PedeCodigo = pedeCodigo });

        public ContaServidor Achar(string email)
            => Contas.Find(c => string.Equals(c.Email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>A refusal: the status, and the body's code and message.</summary>
        public static RespostaSimples Recusar(Chamada c, int status, string codigo, string mensagem = null)
        {
            c.Status = status;
            return new RespostaSimples { Ok = false, Codigo = codigo, Mensagem = mensagem ?? codigo };
        }

        /// <summary>The account of a token this server signed and that has not expired, or null.</summary>
        public ContaServidor ContaDoToken(string token, out string env)
        {
            env = null;
            var partes = (token ?? "").Split('.');
            if (partes.Length != 3 || partes[2] != Assinar(partes[0] + "." + partes[1])) return null;
            var carga = JetonQuanera.Ler(token);
            if (carga == null || carga.Expira <= DateTimeOffset.UtcNow) return null;
            env = carga.Env;
            return Contas.Find(x => x.Id.ToString() == carga.AccountId);
        }

        private string Assinar(string parte)
        {
            using (var h = new HMACSHA256(_segredo)) return B64(h.ComputeHash(Encoding.ASCII.GetBytes(parte)));
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>A new access token and refresh token for the account on env (live or pbe).</summary>
        private RespostaLogin Sessao(ContaServidor conta, string env)
        {
            var agora = DateTimeOffset.UtcNow;
            var carga = JsonConvert.SerializeObject(new
            {
                account_id = conta.Id.ToString(), env, role = conta.Papel, exp = (agora + DuracaoToken).ToUnixTimeSeconds(),
                jti = B64(RandomNumberGenerator.GetBytes(9)),
            });
            var parte = B64(Encoding.ASCII.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(carga));
            var refresh = B64(RandomNumberGenerator.GetBytes(32));
            var r = new Refresh { Conta = conta.Id, Env = env, Expira = agora.AddDays(30) };
            _refresh[refresh] = r;
            var token = parte + "." + Assinar(parte);
            _parDoToken[token] = refresh;
            return new RespostaLogin
            {
                Ok = true, Token = token, AccountId = conta.Id.ToString(), Role = conta.Papel,
                RefreshToken = refresh, RefreshExpiraUnix = r.Expira.ToUnixTimeSeconds(), AcessoPbe = conta.AcessoPbe,
            };
        }

        /// <summary>The account whose e-mail and password the body carries, or null after a refusal.</summary>
        private ContaServidor Credenciais(Chamada c, out object recusa)
        {
            recusa = null;
            string email = c.Texto("email"), senha = c.Texto("password");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(senha))
            { recusa = Recusar(c, 400, null, CodigosApi.CamposAusentes); return null; }
            var conta = Achar(email);
            if (conta == null || conta.Senha != senha) { recusa = Recusar(c, 401, null, CodigosApi.CredenciaisInvalidas); return null; }
            return conta;
        }

        private object Entrar(Chamada c)
        {
            var conta = Credenciais(c, out var recusa);
            if (conta == null) return recusa;
            if (conta.PedeCodigo && !conta.Dispositivos.Contains(c.Texto("device_id") ?? "")) return EnviarCodigo(conta, "dispositivo");
            return Sessao(conta, "live");
        }

        private RespostaLogin EnviarCodigo(ContaServidor conta, string tipo)
        {
            var agora = DateTimeOffset.UtcNow;
            var codigo = new Codigo
            {
                Valor = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"),
                Expira = agora.AddMinutes(10), ReenvioEm = agora.AddSeconds(SegundosReenvio),
            };
            _codigos[tipo + ":" + conta.Email] = codigo;
            Console.WriteLine($"[e-mail para {conta.Email}] código ({tipo}): {codigo.Valor}");
            return new RespostaLogin { Ok = true, CodigoEnviado = true, ReenvioEm = SegundosReenvio };
        }

        /// <summary>The code last "e-mailed" to the address (tipo "dispositivo" or "esqueci"), or null.</summary>
        public string UltimoCodigo(string email, string tipo = "dispositivo")
        {
            lock (_trava) return _codigos.TryGetValue(tipo + ":" + (Achar(email)?.Email ?? ""), out var c) ? c.Valor : null;
        }

        private object Reenviar(Chamada c)
        {
            var conta = Credenciais(c, out var recusa);
            if (conta == null) return recusa;
            if (!conta.PedeCodigo || conta.Dispositivos.Contains(c.Texto("device_id") ?? "")) return Recusar(c, 400, CodigosApi.SemSessao);
            if (_codigos.TryGetValue("dispositivo:" + conta.Email, out var antigo) && antigo.ReenvioEm > DateTimeOffset.UtcNow)
            {
                c.Status = 429;
                return new RespostaLogin
                {
                    Ok = false, Codigo = CodigosApi.MuitasTentativas,
                    ReenvioEm = (int)Math.Ceiling((antigo.ReenvioEm - DateTimeOffset.UtcNow).TotalSeconds),
                };
            }
            return EnviarCodigo(conta, "dispositivo");
        }

        private bool CodigoCerto(Chamada c, string tipo, out ContaServidor conta)
        {
            conta = Achar(c.Texto("email"));
            return conta != null && _codigos.TryGetValue(tipo + ":" + conta.Email, out var codigo)
                && codigo.Expira > DateTimeOffset.UtcNow && codigo.Valor == (c.Texto("code") ?? "").Trim();
        }

        private object RecusaCodigo(Chamada c, string tipo)
        {
            var conta = Achar(c.Texto("email"));
            bool expirado = conta != null && _codigos.TryGetValue(tipo + ":" + conta.Email, out var codigo) && codigo.Expira <= DateTimeOffset.UtcNow;
            return Recusar(c, 400, null, expirado ? CodigosApi.CodigoExpirado : CodigosApi.CodigoInvalido);
        }

        private object Verificar(Chamada c)
        {
            var conta = Credenciais(c, out var recusa);
            if (conta == null) return recusa;
            if (!CodigoCerto(c, "dispositivo", out _)) return RecusaCodigo(c, "dispositivo");
            _codigos.Remove("dispositivo:" + conta.Email);
            if ((bool?)c.Corpo["remember"] == true) conta.Dispositivos.Add(c.Texto("device_id") ?? "");
            return Sessao(conta, "live");
        }

        private object EntrarPbe(Chamada c)
        {
            var conta = ContaDoToken(c.Texto("token"), out var env);
            if (conta == null || env != "live") return Recusar(c, 401, CodigosApi.AuthRequerida);
            if (!conta.AcessoPbe) return Recusar(c, 403, CodigosApi.PbeReservado);
            return Sessao(conta, "pbe");
        }

        private object Renovar(Chamada c, string env)
        {
            if (!_refresh.TryGetValue(c.Texto("refresh_token") ?? "", out var r) || r.Env != env || r.Revogado || r.Expira <= DateTimeOffset.UtcNow)
                return Recusar(c, 401, CodigosApi.RefreshInvalido);
            if (r.Girado)
            {
                // A rotated token used again: someone else holds the pair, so every session of the account ends.
                foreach (var x in _refresh.Values) if (x.Conta == r.Conta) x.Revogado = true;
                return Recusar(c, 401, CodigosApi.RefreshReutilizado);
            }
            var conta = Contas.Find(x => x.Id == r.Conta);
            if (conta == null) return Recusar(c, 401, CodigosApi.RefreshInvalido);
            r.Girado = true;
            return Sessao(conta, env);
        }

        private object Registrar(Chamada c)
        {
            string email = (c.Texto("email") ?? "").Trim(), senha = c.Texto("password");
            if (email.Length == 0 || string.IsNullOrEmpty(senha)) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
            if (email.IndexOf('@') <= 0) return Recusar(c, 400, "invalid_email", "Invalid e-mail");
            if (senha.Length < 8) return Recusar(c, 400, "weak_password", "Password too short");
            if (Achar(email) != null) return Recusar(c, 409, null, CodigosApi.ContaJaExiste);
            long id = 1000;
            foreach (var x in Contas) id = Math.Max(id, x.Id);
            Nova(id + 1, email, senha, "player", false, false);
            return new RespostaSimples { Ok = true };
        }

        /// <summary>An unknown address gets the same answer, but no code exists for it.</summary>
        private object EsqueciEnviar(Chamada c)
        {
            var email = (c.Texto("email") ?? "").Trim();
            if (email.IndexOf('@') <= 0) return Recusar(c, 400, null, CodigosApi.CamposAusentes);
            var conta = Achar(email);
            if (conta != null) EnviarCodigo(conta, "esqueci");
            return new RespostaSimples { Ok = true };
        }

        private object EsqueciTrocar(Chamada c)
        {
            if (!CodigoCerto(c, "esqueci", out var conta)) return RecusaCodigo(c, "esqueci");
            var senha = c.Texto("password");
            if (string.IsNullOrEmpty(senha) || senha.Length < 8) return Recusar(c, 400, "weak_password", "Password too short");
            conta.Senha = senha;
            _codigos.Remove("esqueci:" + conta.Email);
            return new RespostaTrocarSenha { Ok = true, SessoesEncerradas = EncerrarOutrasSessoes(conta, null) };
        }
    }
}
