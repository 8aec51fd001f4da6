/*
 * Builds the home page of the demo and moves the game through its states. CarregarInicio fills the
 * model with fixed highlights, cards, release notes and servers, then sets EstadoJogo from whether
 * the game is open for the active account. EntrarPbe marks the session as PBE, and Jogar starts
 * only on a server whose Pbe flag matches it. AtualizarJogo starts a download or a check, and
 * PausarJogo keeps in _antesDaPausa which of the two to resume.
 */
using System;
using System.Collections.Generic;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    public partial class FonteDemonstracao
    {
        /// <summary>O estado de onde a pausa saiu: Baixando ou Verificando.</summary>
        private EstadoJogo _antesDaPausa = EstadoJogo.Baixando;

        /// <summary>Os servidores como o servidor os manda: todos; a tela filtra o que a conta vê.</summary>
        private static List<Servidor> ServidoresDemo()
        {
            return new List<Servidor>
            {
                new Servidor { Id = "s1", Nome = "Brasil", Ms = 38 },
                new Servidor { Id = "s2", Nome = "Europa", Estado = "manutencao", VoltaEm = "18:00", Mensagem = "Manutenção semanal.", Ms = 0, Moeda = "EUR" },
                new Servidor { Id = "teste", Nome = "Teste interno", Ms = 12, SoStaff = true },
                new Servidor { Id = "pbe", Nome = "PBE", Ms = 95, Pbe = true },
            };
        }

        public void CarregarInicio(Modelo m, Action pronto)
        {
            m.Destaques = new List<Destaque>
            {
                new Destaque { Etiqueta = "Novidade", Titulo = "A versão 1.0.1 chegou", Texto = "Uma nova masmorra, a pesca em grupo e muitas correções.", Acao = "Ler as notas", Arte = "versao", Topico = 2 },
                new Destaque { Etiqueta = "Loja", Titulo = "Cristais com bônus", Texto = "Até 25% de cristais a mais em cada pacote nesta semana.", Acao = "Ver a loja", Arte = "cristais", Destino = Pagina.Loja },
                new Destaque { Etiqueta = "Comunidade", Titulo = "Conte a sua aventura", Texto = "Guias, perguntas e histórias dos jogadores no fórum.", Acao = "Ir ao fórum", Arte = "forum", Destino = Pagina.Comunidade },
            };
            // The index may come from an earlier, longer list; with three highlights here, an
            // index of 3 or more goes back to 0.
            if (m.DestaqueAtual >= m.Destaques.Count) m.DestaqueAtual = 0;
            // Null when there is no session or the account has no principal character (Abrir picks
            // the first character or null), and the first card then uses the generic text.
            string quem = Ativa(m)?.Conta.Principal?.Nome;
            m.Cartoes = new List<Cartao>
            {
                new Cartao { Etiqueta = "Loja", Titulo = "Pacotes de cristais", Destino = Pagina.Loja,
                    Texto = quem == null ? "Compre cristais para os seus personagens." : L.F("Compre cristais para {0} e os seus personagens.", quem) },
                new Cartao { Etiqueta = "Suporte", Titulo = "Precisa de ajuda?", Texto = "Abra um pedido e a equipe responde.", Destino = Pagina.Suporte },
                new Cartao { Etiqueta = "Fórum", Titulo = "Primeiros passos", Texto = "O guia rápido dos jogadores para começar bem.", Topico = 3 },
            };
            m.Notas = new List<NotaVersao>
            {
                new NotaVersao { Versao = "1.0.1", Data = "12/05/2025", Linhas = { ("novo", "Masmorra do Recife Afogado."), ("ajuste", "Pesca em grupo rende mais."), ("correcao", "O mapa não some mais ao trocar de canal.") } },
                new NotaVersao { Versao = "1.0.0", Data = "28/04/2025", Linhas = { ("correcao", "Quedas ao abrir o inventário cheio.") } },
            };
            m.ListaServidores = ServidoresDemo();
            // A server already chosen in this session is kept; only an empty id takes the one
            // saved in the preferences.
            if (string.IsNullOrEmpty(m.ServidorId)) m.ServidorId = m.Preferencias.Servidor;
            // Example of the last branch: one account starts playing, the user switches to another
            // whose JogoAberto is false, and the leftover Jogando becomes Pronto.
            if (!m.JogoAberto) m.EstadoJogo = EstadoJogo.Fechado;
            // O jogo aberto é o da conta: trocar de conta mostra o dela.
            else if (m.ContaAtiva != null && m.ContaAtiva.JogoAberto) m.EstadoJogo = EstadoJogo.Jogando;
            else if (m.EstadoJogo == EstadoJogo.Jogando) m.EstadoJogo = EstadoJogo.Pronto;
            pronto?.Invoke();
        }

        /// <summary>O PBE só abre para contas com acesso; a sessão passa a ser a do PBE.</summary>
        public void EntrarPbe(Modelo m, Action<string> fim)
        {
            if (m.ContaAtiva == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            // AcessoPbe is nullable; comparing it with true treats null the same as false, so
            // accounts created with no PBE value are refused.
            if (m.ContaAtiva.AcessoPbe != true) { fim?.Invoke(CodigosApi.PbeReservado); return; }
            m.ContaAtiva.Pbe = true;
            fim?.Invoke("");
        }

        /// <summary>Pronto passa a Jogando no servidor escolhido; a sessão tem de ser a do servidor.</summary>
        public void Jogar(Modelo m, Action<string> fim)
        {
            // Checks run in this order, and the first failure is the code reported: session, game
            // already open for this account, server missing or down, then PBE mismatch.
            if (m.ContaAtiva == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            if (m.ContaAtiva.JogoAberto) { fim?.Invoke(CodigosApi.JogoJaAberto); return; }
            var s = m.ListaServidores.Find(x => x.Id == m.ServidorId);
            if (s == null || s.Fora) { fim?.Invoke(CodigosApi.ServicoIndisponivel); return; }
            // Example: a session without PBE picking the server with id pbe fails here, and a PBE
            // session picking the first server fails the same way.
            if (s.Pbe != m.ContaAtiva.Pbe) { fim?.Invoke(LancadorJogo.CodigoServidorIncompativel); return; }
            m.EstadoJogo = EstadoJogo.Jogando;
            // The account flag is what CarregarInicio reads when the account is switched, and what
            // Sair clears.
            m.ContaAtiva.JogoAberto = true;
            m.DetalheProgresso = "";
            fim?.Invoke("");
        }

        /// <summary>
        /// Começa o download (ou a verificação de todos os arquivos); o andamento corre em
        /// LauncherApp.Update.
        /// </summary>
        public void AtualizarJogo(Modelo m, bool verificarTudo)
        {
            // Any other state, including Pausado and Pronto, restarts the work from Progresso 0.
            if (m.EstadoJogo == EstadoJogo.Fechado || m.EstadoJogo == EstadoJogo.Jogando) return;
            m.EstadoJogo = verificarTudo ? EstadoJogo.Verificando : EstadoJogo.Baixando;
            m.Progresso = 0;
            m.DetalheProgresso = verificarTudo ? "Verificando 2.614 arquivos" : "Baixando Quanera 1.0.1 (3,2 GB)";
        }

        public void PausarJogo(Modelo m, bool pausar)
        {
            // Pausing only acts while downloading or checking, and resuming only from Pausado;
            // every other combination leaves the state unchanged.
            if (pausar && (m.EstadoJogo == EstadoJogo.Baixando || m.EstadoJogo == EstadoJogo.Verificando))
            {
                // Saved before switching to Pausado, so resuming returns to the download or the
                // check that was interrupted instead of always to Baixando.
                _antesDaPausa = m.EstadoJogo;
                m.EstadoJogo = EstadoJogo.Pausado;
            }
            else if (!pausar && m.EstadoJogo == EstadoJogo.Pausado) m.EstadoJogo = _antesDaPausa;
        }
    }
}
