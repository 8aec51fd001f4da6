/*
 * Keeps the demo accounts in memory and answers the sign-in side of IFonteDados: the launcher
 * check, password sign-in with an emailed device code, remembered sessions, account creation, the
 * forgotten-password code, sign-out and removal. Every successful sign-in here ends in Abrir,
 * which copies the account into the model; Ativa finds the account behind the model's session and
 * is used by the page files. Accounts are matched by e-mail, and the code and resend dictionaries
 * are keyed by the e-mail as stored in the account.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Quanera.Launcher.Rede;
using Quanera.Launcher.Rede.Contratos;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// Dados de demonstração em memória: cada operação calcula a resposta a partir da entrada, como
    /// o servidor faria. As operações de cada página ficam em FonteDemonstracao.&lt;Pagina&gt;.cs.
    /// Erros chegam a <c>fim</c> como códigos de CodigosApi; sucesso é "".
    /// </summary>
    public partial class FonteDemonstracao : IFonteDados
    {
        /// <summary>Uma conta da demonstração, com o que o servidor guardaria dela.</summary>
        private class ContaDemo
        {
            /// <summary>
            /// The same ContaSalva instance goes into m.Contas and m.ContaAtiva, so flags set on it
            /// later (Conectada, TemSessao, JogoAberto) are seen by the model without copying.
            /// </summary>
            public ContaSalva Conta;
            public string Senha = "";
            public List<Personagem> Personagens = new List<Personagem>();
            public string Moeda = "BRL";
            /// <summary>
            /// Both are whole numbers; the wallet is in cents of the account's currency, and the
            /// shop discounts one point per cent.
            /// </summary>
            public long CarteiraCents, Pontos;
            public List<Transacao> Historico = new List<Transacao>();
            public List<PedidoAberto> Pedidos = new List<PedidoAberto>();
            /// <summary>Salva neste computador (aparece em "continuar como…").</summary>
            public bool Salva;
            /// <summary>Este computador ainda não é conhecido: a entrada pede o código do e-mail.</summary>
            public bool PedeCodigo;
        }

        /// <summary>O código que a demonstração "envia" por e-mail (dispositivo e senha esquecida).</summary>
        public const string CodigoDispositivo = "424242", CodigoEsqueci = "135790";
        /// <summary>
        /// Length of the resend window, opened when Entrar asks for the code and again on each
        /// resend.
        /// </summary>
        public const int SegundosReenvio = 30;

        private readonly List<ContaDemo> _contas = new List<ContaDemo>();
        /// <summary>
        /// E-mail to pending forgot-password code; the key is the e-mail as stored in the account,
        /// not as typed, since lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, string> _codigosEsqueci = new Dictionary<string, string>();
        /// <summary>
        /// E-mail to the UTC time from which another device code may be sent.
        /// </summary>
        private readonly Dictionary<string, DateTime> _reenvioLiberado = new Dictionary<string, DateTime>();

        public FonteDemonstracao()
        {
            // Dates are relative to now so histories and tickets always look recent; the four
            // accounts cover a saved staff account with a session, a saved EUR account with PBE
            // access, a saved account without a session, and an unsaved one that asks for the
            // device code.
            var agora = DateTime.UtcNow;
            var voce = Nova(1001, "voce@mail.example", "quanera123", "staff", null, true, true);
            voce.Moeda = "BRL";
            voce.CarteiraCents = 12550;
            voce.Pontos = 2400;
            voce.Personagens.Add(new Personagem { Id = 501, Nome = "Aurélia", ClasseId = "sacerdotisa", Genero = "f", Nivel = 87, Renascimento = 1, Online = false });
            voce.Personagens.Add(new Personagem { Id = 502, Nome = "Borin", ClasseId = "guerreiro", Genero = "m", Nivel = 64 });
            voce.Personagens.Add(new Personagem { Id = 503, Nome = "Lisandra", ClasseId = "arqueira", Genero = "f", Nivel = 23 });
            voce.Historico.Add(new Transacao { Data = agora.AddDays(-3), Cents = 9990, Item = "2.900 cristais", Personagem = "Aurélia", Metodo = "Cartão", Rotulo = "Cristais" });
            voce.Historico.Add(new Transacao { Data = agora.AddDays(-12), Cents = 5000, Item = "Recarga da carteira", Metodo = "Pix", Rotulo = "Carteira" });
            voce.Historico.Add(new Transacao { Data = agora.AddDays(-30), Cents = 4490, Item = "5× Seiva Celeste", Personagem = "Borin", Metodo = "Carteira", Rotulo = "Itens" });
            voce.Pedidos.Add(Pedido(18, "Cristais não chegaram", CategoriasSuporte.EstadoAguardandoEquipe, agora.AddDays(-2),
                ("Aurélia", "", "Comprei 2.900 cristais e eles não apareceram no personagem.", false),
                ("Equipe Quanera", "Suporte", "Já localizamos a compra; a entrega sai em até 24 horas.", true)));
            voce.Pedidos.Add(Pedido(11, "Troca de nome do personagem", CategoriasSuporte.EstadoFechado, agora.AddDays(-40),
                ("Borin", "", "É possível trocar o nome do Borin?", false),
                ("Equipe Quanera", "Suporte", "Sim: o item Pergaminho do nome está na loja.", true)));

            var ana = Nova(1002, "ana@mail.example", "aurelia2024", "player", true, true, true);
            ana.Moeda = "EUR";
            ana.CarteiraCents = 2000;
            ana.Pontos = 600;
            ana.Personagens.Add(new Personagem { Id = 601, Nome = "Selene", ClasseId = "maga", Genero = "f", Nivel = 71, Online = true });
            ana.Personagens.Add(new Personagem { Id = 602, Nome = "Tarik", ClasseId = "ladino", Genero = "m", Nivel = 40 });
            ana.Historico.Add(new Transacao { Data = agora.AddDays(-7), Cents = 1999, Moeda = "EUR", Item = "2.900 cristais", Personagem = "Selene", Metodo = "Cartão", Rotulo = "Cristais" });
            // Pending, like the purchases that Checkout leaves open.
            ana.Historico.Add(new Transacao { Data = agora.AddDays(-1), Cents = 999, Moeda = "EUR", Item = "1.100 cristais", Personagem = "Tarik", Metodo = "Cartão", Rotulo = "Cristais", Estado = "pendente" });
            ana.Pedidos.Add(Pedido(21, "Erro ao abrir o jogo", CategoriasSuporte.EstadoAguardandoEquipe, agora.AddHours(-5),
                ("Selene", "", "O jogo fecha logo depois da tela de carregamento.", false)));
            ana.Pedidos.Add(Pedido(15, "Convite para o PBE", CategoriasSuporte.EstadoRespondido, agora.AddDays(-20),
                ("Selene", "", "Como participo dos testes do PBE?", false),
                ("Equipe Quanera", "Moderação", "Seu convite foi liberado; o servidor aparece na lista.", true)));

            var bruno = Nova(1003, "bruno@mail.example", "bruno2024", "player", null, true, false);
            bruno.CarteiraCents = 0;
            bruno.Pontos = 150;
            bruno.Personagens.Add(new Personagem { Id = 701, Nome = "Kael", ClasseId = "guerreiro", Genero = "m", Nivel = 12 });
            bruno.Personagens.Add(new Personagem { Id = 702, Nome = "Mira", ClasseId = "sacerdotisa", Genero = "f", Nivel = 5 });
            bruno.Historico.Add(new Transacao { Data = agora.AddDays(-60), Cents = 490, Item = "100 cristais", Personagem = "Kael", Metodo = "Pix", Rotulo = "Cristais" });
            bruno.Pedidos.Add(Pedido(9, "Personagem preso no mapa", CategoriasSuporte.EstadoFechado, agora.AddDays(-55),
                ("Kael", "", "Meu personagem ficou preso atrás da muralha.", false),
                ("Equipe Quanera", "Suporte", "Movemos o Kael para a cidade.", true)));
            bruno.Pedidos.Add(Pedido(24, "Recarga pelo Pix", CategoriasSuporte.EstadoAguardandoEquipe, agora.AddDays(-1),
                ("Kael", "", "A recarga pelo Pix ainda não entrou na carteira.", false)));

            var codigo = Nova(1004, "codigo@mail.example", "codigo123", "player", null, false, false);
            codigo.PedeCodigo = true;
            codigo.CarteiraCents = 500;
            codigo.Personagens.Add(new Personagem { Id = 801, Nome = "Yara", ClasseId = "arqueira", Genero = "f", Nivel = 33 });
            codigo.Historico.Add(new Transacao { Data = agora.AddDays(-9), Cents = 500, Item = "Recarga da carteira", Metodo = "Pix", Rotulo = "Carteira" });
            codigo.Pedidos.Add(Pedido(30, "Código de verificação", CategoriasSuporte.EstadoFechado, agora.AddDays(-8),
                ("Yara", "", "Não recebi o código de verificação.", false),
                ("Equipe Quanera", "Suporte", "Verifique a pasta de spam; reenviamos o código.", true)));
        }

        /// <summary>
        /// pbe null means no PBE access for EntrarPbe; salva lists the account on the launcher,
        /// sessao lets it sign in from that list. The account is appended with no duplicate check;
        /// CriarConta checks first through Achar.
        /// </summary>
        private ContaDemo Nova(long id, string email, string senha, string papel, bool? pbe, bool salva, bool sessao)
        {
            var c = new ContaDemo
            {
                Conta = new ContaSalva { Id = id, Email = email, Papel = papel, AcessoPbe = pbe, TemSessao = sessao },
                Senha = senha,
                Salva = salva,
            };
            _contas.Add(c);
            return c;
        }

        private static PedidoAberto Pedido(long id, string assunto, string estado, DateTime data,
            params (string Autor, string Cargo, string Corpo, bool Equipe)[] mensagens)
        {
            // Id 18 gives the code #00018.
            var p = new PedidoAberto { Id = id, Codigo = "#" + id.ToString("D5"), Assunto = assunto, Estado = estado };
            foreach (var m in mensagens)
            {
                p.Mensagens.Add(new MensagemFio { Autor = m.Autor, Cargo = m.Cargo, Corpo = m.Corpo, Equipe = m.Equipe, Data = data });
                // Each message is three hours after the one before it; the first keeps the given
                // date, which Abrir uses as the ticket date.
                data = data.AddHours(3);
            }
            return p;
        }

        /// <summary>A conta demo da sessão aberta, ou null.</summary>
        private ContaDemo Ativa(Modelo m)
        {
            // Exact, case-sensitive match against the session's e-mail; the session holds the
            // account's own ContaSalva, so the spelling is the stored one.
            return m.ContaAtiva == null ? null : _contas.Find(c => c.Conta.Email == m.ContaAtiva.Email);
        }

        private ContaDemo Achar(string email)
        {
            // Null becomes empty and spaces are trimmed; the comparison ignores case, so an
            // address typed in other capitals finds the same account.
            string e = (email ?? "").Trim();
            return _contas.Find(c => string.Equals(c.Conta.Email, e, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Abre a sessão: a conta vira a ativa e o modelo recebe o que ela tem.</summary>
        private void Abrir(Modelo m, ContaDemo c, bool lembrar)
        {
            var conta = c.Conta;
            // Conectada is set on every opening; TemSessao and Salva only when the user asked to
            // be remembered.
            conta.Conectada = true;
            if (lembrar) conta.TemSessao = true;
            conta.Principal = c.Personagens.Count > 0 ? c.Personagens[0] : null;
            if (lembrar && !c.Salva) c.Salva = true;
            // A saved account not yet in the list goes to its front; an account already listed
            // keeps its place.
            if (c.Salva && !m.Contas.Contains(conta)) m.Contas.Insert(0, conta);
            m.ContaAtiva = conta;
            // Personagens here and Historico below are the account's own lists, not copies, unlike
            // the copies SincronizarLoja makes for the shop.
            m.Personagens = c.Personagens;
            m.PersonagemId = conta.Principal != null ? conta.Principal.Id : 0;
            m.Moeda = c.Moeda;
            m.CarteiraCents = c.CarteiraCents;
            m.PontosQuanera = c.Pontos;
            m.Historico = c.Historico;
            // Tickets become summaries dated by their first message, or by now when they have
            // none.
            m.Pedidos = c.Pedidos.ConvertAll(p => new Pedido
            {
                Id = p.Id, Codigo = p.Codigo, Assunto = p.Assunto, Estado = p.Estado,
                Data = p.Mensagens.Count > 0 ? p.Mensagens[0].Data : DateTime.UtcNow,
            });
        }

        public void VerificarLauncher(Modelo m, Action<bool> fim)
        {
            // The launcher is up to date; the saved accounts come in with it.
            m.Contas.Clear();
            // Rebuilt from scratch on each call, so an account unsaved by RemoverConta drops out;
            // the principal is refreshed as the first character.
            foreach (var c in _contas)
                if (c.Salva)
                {
                    c.Conta.Principal = c.Personagens.Count > 0 ? c.Personagens[0] : null;
                    m.Contas.Add(c.Conta);
                }
            fim?.Invoke(true);
        }

        public void Entrar(Modelo m, string email, string senha, bool lembrar, Action<string> fim, Action<int> pedirCodigo = null)
        {
            var c = Achar(email);
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(senha)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            // An unknown computer is asked for the emailed code first; the password is checked with it.
            if (c != null && c.PedeCodigo)
            {
                // The device step needs the pedirCodigo callback; without it the sign-in stops
                // with DispositivoNaoVerificado. With it, fim is not called here and the flow
                // continues in VerificarDispositivo.
                if (pedirCodigo == null) { fim?.Invoke(CodigosApi.DispositivoNaoVerificado); return; }
                _reenvioLiberado[c.Conta.Email] = DateTime.UtcNow.AddSeconds(SegundosReenvio);
                pedirCodigo(SegundosReenvio);
                return;
            }
            // An unknown e-mail and a wrong password get the same code.
            if (c == null || c.Senha != senha) { fim?.Invoke(CodigosApi.CredenciaisInvalidas); return; }
            Abrir(m, c, lembrar);
            fim?.Invoke("");
        }

        public void ReenviarCodigoDispositivo(Modelo m, string email, string senha, bool lembrar, Action<string, int> fim)
        {
            var c = Achar(email);
            // Only accounts still waiting for the device code may ask for a resend.
            if (c == null || !c.PedeCodigo) { fim?.Invoke(CodigosApi.SemSessao, 0); return; }
            var agora = DateTime.UtcNow;
            if (_reenvioLiberado.TryGetValue(c.Conta.Email, out var liberado) && liberado > agora)
            {
                // The remaining wait is rounded up: 12.3 seconds left reports 13.
                fim?.Invoke(CodigosApi.MuitasTentativas, (int)Math.Ceiling((liberado - agora).TotalSeconds));
                return;
            }
            _reenvioLiberado[c.Conta.Email] = agora.AddSeconds(SegundosReenvio);
            fim?.Invoke("", SegundosReenvio);
        }

        public void VerificarDispositivo(Modelo m, string email, string senha, string codigo, bool lembrar, Action<string> fim)
        {
            var c = Achar(email);
            // The password is checked here, before the device code, rather than in Entrar.
            if (c == null || c.Senha != senha) { fim?.Invoke(CodigosApi.CredenciaisInvalidas); return; }
            if ((codigo ?? "").Trim() != CodigoDispositivo) { fim?.Invoke(CodigosApi.CodigoInvalido); return; }
            // A remembered computer is trusted from now on.
            if (lembrar) c.PedeCodigo = false;
            Abrir(m, c, lembrar);
            fim?.Invoke("");
        }

        public void EntrarComSessao(Modelo m, ContaSalva conta, Action<string> fim)
        {
            var c = conta == null ? null : Achar(conta.Email);
            // By precedence the two negations are joined with && inside the ||, so the account is
            // refused only when both flags are false. The lookup goes by e-mail, so any ContaSalva
            // with the same address works.
            if (c == null || !c.Conta.TemSessao && !c.Conta.Conectada) { fim?.Invoke(CodigosApi.SemSessao); return; }
            // Passing TemSessao as lembrar leaves the remembered state as it was.
            Abrir(m, c, c.Conta.TemSessao);
            fim?.Invoke("");
        }

        public void CriarConta(Modelo m, string email, string senha, Action<string> fim)
        {
            email = (email ?? "").Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(senha)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            if (Achar(email) != null) { fim?.Invoke(CodigosApi.ContaJaExiste); return; }
            // The new id is one above the highest in use and never below 1001; with ids 1001 to
            // 1004 it is 1005.
            long id = 1001;
            foreach (var c in _contas) id = Math.Max(id, c.Conta.Id + 1);
            // The new account is neither saved nor signed in, has no characters and asks for no
            // device code; the user still has to sign in.
            Nova(id, email, senha, "player", null, false, false);
            fim?.Invoke("");
        }

        public void EsqueciEnviar(Modelo m, string email, Action<string> fim)
        {
            // Requires an @ after at least one character; a leading @ or none gives
            // CamposAusentes.
            if (string.IsNullOrEmpty(email) || email.IndexOf('@') <= 0) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            // As a server would, an unknown address gets the same answer, but no code exists for it.
            var c = Achar(email);
            // Asking again replaces the stored code with the same fixed value.
            if (c != null) _codigosEsqueci[c.Conta.Email] = CodigoEsqueci;
            fim?.Invoke("");
        }

        private bool CodigoEsqueciValido(string email, string codigo)
        {
            var c = Achar(email);
            // Valid only if a code was sent to this account and the trimmed input equals it.
            return c != null && _codigosEsqueci.TryGetValue(c.Conta.Email, out var certo) && certo == (codigo ?? "").Trim();
        }

        public void EsqueciVerificar(Modelo m, string email, string codigo, Action<string> fim)
        {
            // Only checks; the code stays valid for EsqueciTrocar.
            fim?.Invoke(CodigoEsqueciValido(email, codigo) ? "" : CodigosApi.CodigoInvalido);
        }

        public void EsqueciTrocar(Modelo m, string email, string codigo, string senha, Action<string> fim)
        {
            // The code is checked before the new password, so an empty password keeps the code
            // usable; c cannot be null below, since a valid code requires Achar to find the
            // account.
            if (!CodigoEsqueciValido(email, codigo)) { fim?.Invoke(CodigosApi.CodigoInvalido); return; }
            if (string.IsNullOrEmpty(senha)) { fim?.Invoke(CodigosApi.CamposAusentes); return; }
            var c = Achar(email);
            c.Senha = senha;
            // Removing the code makes it good for one change only.
            _codigosEsqueci.Remove(c.Conta.Email);
            // A new password closes the saved sessions of that account.
            c.Conta.TemSessao = false;
            fim?.Invoke("");
        }

        public void Sair(Modelo m, ContaSalva conta)
        {
            if (conta == null) return;
            // Clears the flags on the instance passed in; the model's session ends only if it is
            // that same instance. The account stays listed, and EntrarComSessao then refuses it
            // because both session flags are false.
            conta.TemSessao = false;
            conta.Conectada = false;
            conta.JogoAberto = false;
            if (m.ContaAtiva == conta) m.ContaAtiva = null;
        }

        public void RemoverConta(Modelo m, ContaSalva conta)
        {
            if (conta == null) return;
            Sair(m, conta);
            // Salva false keeps VerificarLauncher from listing it again; a later sign-in with
            // lembrar sets it back.
            m.Contas.Remove(conta);
            var c = Achar(conta.Email);
            if (c != null) c.Salva = false;
        }

        public void Marcar(string evento, string ecran = null, string rede = null)
        {
            // Events only go to the Unity console log.
            Debug.Log("[demonstração] evento " + evento + (ecran != null ? " tela=" + ecran : "") + (rede != null ? " rede=" + rede : ""));
        }

        /// <summary>
        /// Hands the address to Unity's Application.OpenURL; the shop's checkout link also goes
        /// through here.
        /// </summary>
        public void AbrirLink(string url) { Application.OpenURL(url); }

        /// <summary>Sem os arquivos do site, a imagem fica pendente.</summary>
        public void CarregarImagem(string url, Action<byte[]> fim) { fim?.Invoke(null); }
    }
}
