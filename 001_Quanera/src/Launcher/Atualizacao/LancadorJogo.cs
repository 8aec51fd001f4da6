/*
 * Launches the game client for a signed-in account and keeps at most one running game per account
 * key. Lancar checks the session, that the server's PBE flag matches, token validity, any game
 * already open for the account, and the executable. It then writes a session ticket file, starts
 * the process with the ticket path and language as arguments, and records it in a dictionary keyed
 * by account. Jogos, JanelasAbertas and JogoAberto all call Atualizar first, which drops exited
 * processes and deletes their tickets, so a closed game frees its account. Tickets are also
 * deleted after a fixed wait, or swept before a launch once older than the ticket validity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Shared;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Lanceur du jeu : écrit le ticket single‑use, lance le client, et maintient le registre « jeu ouvert par compte ».
    /// </summary>
    public sealed class LancadorJogo
    {
        /// <summary>
        /// Failure code returned with status 403 when the session's PBE flag differs from the
        /// chosen server's.
        /// </summary>
        public const string CodigoServidorIncompativel = "servidor_conta_incompativel";

        /// <summary>Marge de sécurité sur l'expiration du `token` au lancement.</summary>
        public static readonly TimeSpan MargemToken = TimeSpan.FromMinutes(5);

        /// <summary>Durée d'attente avant l'effacement du ticket non consommé.</summary>
        public static readonly TimeSpan EsperaConsumo = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Injected clock, defaulting to UtcNow; it supplies the token check time, the ticket write
        /// time, IniciadoEm and the cleanup cutoff.
        /// </summary>
        private readonly Func<DateTimeOffset> _agora;
        private readonly string _pastaSessoes;
        /// <summary>
        /// Keyed by the session's Chave; an entry lives until Atualizar sees its process has
        /// exited.
        /// </summary>
        private readonly Dictionary<string, JogoEmExecucao> _jogos = new Dictionary<string, JogoEmExecucao>();

        public LancadorJogo(Func<DateTimeOffset> agora = null, string pastaSessoes = null)
        {
            _agora = agora ?? (() => DateTimeOffset.UtcNow);
            _pastaSessoes = pastaSessoes ?? SessaoLancamentoJogo.PastaPadrao();
        }

        public IReadOnlyCollection<JogoEmExecucao> Jogos { get { Atualizar(); return _jogos.Values; } }

        public int JanelasAbertas { get { Atualizar(); return _jogos.Count; } }

        public bool JogoAberto(string chaveConta)
        {
            Atualizar();
            // A null key returns false instead of reaching ContainsKey, which would throw.
            return chaveConta != null && _jogos.ContainsKey(chaveConta);
        }

        /// <summary>Écrit le ticket puis lance le client. Ligne de commande : `--asa-sessao/--asa-lang`.</summary>
        public Resultado<JogoEmExecucao> Lancar(SessaoAberta sessao, ServidorJogo servidor, string idioma, string executavel)
        {
            // Failures carry a code and an HTTP-like status; local file and process errors use
            // status 0.
            if (sessao == null || string.IsNullOrEmpty(sessao.Token))
                return Resultado<JogoEmExecucao>.Falha("sem_sessao", 401);

            // A null server falls back to ServidoresJogo.Brasil before the PBE comparison.
            if (servidor == null)
                servidor = ServidoresJogo.Brasil;

            // Une session PBE ne lance que sur un serveur PBE, et inversement.
            if (sessao.Pbe != servidor.Pbe)
                return Resultado<JogoEmExecucao>.Falha(
                    CodigoServidorIncompativel,
                    403,
                    detalhe: servidor.Pbe
                        ? "O PBE usa uma conta separada: entre com a sua conta do PBE."
                        : "Entre com a sua conta normal para jogar neste servidor.");

            // The session judges its own validity from the current time and the five-minute
            // margin, so a token close to expiry is refused before launch.
            if (!sessao.Valida(_agora(), MargemToken))
                return Resultado<JogoEmExecucao>.Falha("auth required", 401);

            // Returns 409 while the account's process is still running; JogoAberto prunes exited
            // games first, so a closed game does not block a relaunch.
            if (JogoAberto(sessao.Chave))
                return Resultado<JogoEmExecucao>.Falha("jogo_ja_aberto", 409);

            if (string.IsNullOrEmpty(executavel) || !File.Exists(executavel))
                return Resultado<JogoEmExecucao>.Falha("executavel_ausente", 404);

            // Stale tickets are swept before the new one is written, so they do not accumulate in
            // the session folder.
            LimparSessoesAntigas();

            string arquivo;
            try
            {
                // Writes the ticket into the session folder with the current time and returns its
                // path, which is passed to the client and kept for later deletion.
                arquivo = SessaoLancamentoJogo.Escrever(new SessaoLancamentoJogo
                {
                    Token = sessao.Token,
                    AccountId = sessao.ContaId,
                    ServerId = servidor.Id,
                    Host = servidor.Hote,
                    Port = servidor.Porta,
                    Pbe = servidor.Pbe,
                    Lang = Idiomas.Normalizar(idioma)
                }, _pastaSessoes, _agora());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only IO and access errors are turned into a result; any other exception
                // propagates to the caller.
                return Resultado<JogoEmExecucao>.Falha("erro_sessao", 0, detalhe: "Não foi possível preparar a sessão do jogo : " + e.Message);
            }

            Process processo;
            try
            {
                // With UseShellExecute false the executable runs directly, and its own folder is
                // the working directory.
                processo = Process.Start(new ProcessStartInfo
                {
                    FileName = executavel,
                    Arguments = MontarArgumentos(arquivo, idioma),
                    WorkingDirectory = Path.GetDirectoryName(executavel),
                    UseShellExecute = false
                });
            }
            catch (Exception e)
            {
                // The ticket holds the token, so it is removed when the client never starts.
                ApagarSemFalhar(arquivo);
                return Resultado<JogoEmExecucao>.Falha("erro_lancamento", 0, detalhe: "Não foi possível abrir o jogo : " + e.Message);
            }

            // Process.Start can return null without throwing; this is handled like a start
            // failure.
            if (processo == null)
            {
                ApagarSemFalhar(arquivo);
                return Resultado<JogoEmExecucao>.Falha("erro_lancamento", 0, detalhe: "Não foi possível abrir o jogo.");
            }

            JogoEmExecucao jogo = new JogoEmExecucao
            {
                ChaveConta = sessao.Chave,
                Email = sessao.Email,
                Pid = processo.Id,
                ServidorId = servidor.Id,
                IniciadoEm = _agora(),
                Processo = processo,
                ArquivoSessao = arquivo
            };
            // The key cannot already be present here, because JogoAberto rejected an open game for
            // this account.
            _jogos[jogo.ChaveConta] = jogo;

            // Le ticket encore présent après l'attente est effacé.
            _ = Task.Delay(EsperaConsumo).ContinueWith(_ => ApagarSemFalhar(arquivo));

            return Resultado<JogoEmExecucao>.Sucesso(jogo);
        }

        /// <summary>`--asa-sessao "FICHIER" --asa-lang pt_BR`.</summary>
        public static string MontarArgumentos(string arquivoSessao, string idioma)
        {
            // The path is quoted so spaces survive, e.g. `--asa-sessao "C:\Jogo\sessao-1.json"
            // --asa-lang ` followed by the normalized language.
            return "--asa-sessao \"" + arquivoSessao + "\" --asa-lang " + Idiomas.Normalizar(idioma);
        }

        /// <summary>Évalue les jeux ouverts : un processus sorti libère le verrou de compte.</summary>
        public void Atualizar()
        {
            // Dead keys are collected first and removed after the loop, because removing from a
            // Dictionary during foreach throws.
            List<string> mortos = null;
            foreach (KeyValuePair<string, JogoEmExecucao> par in _jogos)
            {
                bool estaMorto;
                // HasExited throws InvalidOperationException when no process is associated; that
                // case counts as ended.
                try { estaMorto = par.Value.Processo == null || par.Value.Processo.HasExited; }
                catch (InvalidOperationException) { estaMorto = true; }

                if (estaMorto)
                {
                    // Encerrado is set on the shared object, so callers still holding the
                    // JogoEmExecucao can see that it ended.
                    par.Value.Encerrado = true;
                    if (mortos == null)
                        mortos = new List<string>();
                    mortos.Add(par.Key);
                }
            }

            if (mortos == null)
                return;

            foreach (string chave in mortos)
            {
                JogoEmExecucao jogo = _jogos[chave];
                // Deletes the leftover ticket and disposes the Process, ignoring any failure from
                // Dispose.
                ApagarSemFalhar(jogo.ArquivoSessao);
                try
                {
                    if (jogo.Processo != null)
                        jogo.Processo.Dispose();
                }
                catch (Exception) { }
                _jogos.Remove(chave);
            }
        }

        /// <summary>Efface les tickets expirés du dossier des sessions.</summary>
        private void LimparSessoesAntigas()
        {
            try
            {
                if (!Directory.Exists(_pastaSessoes))
                    return;

                // Files last written before now minus the ticket validity are deleted; their write
                // times are read in UTC to match this cutoff.
                DateTime limite = _agora().UtcDateTime - SessaoLancamentoJogo.Validade;
                // Only files named like tickets are considered, so other files in the folder are
                // left alone.
                string[] arquivos = Directory.GetFiles(_pastaSessoes, "sessao-*.json");
                for (int i = 0; i < arquivos.Length; i++)
                {
                    DateTime gravado = File.GetLastWriteTimeUtc(arquivos[i]);
                    if (gravado < limite)
                        ApagarSemFalhar(arquivos[i]);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private static void ApagarSemFalhar(string caminho)
        {
            try
            {
                // A null or empty path and a file that is already gone are both no-ops.
                if (!string.IsNullOrEmpty(caminho) && File.Exists(caminho))
                    File.Delete(caminho);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
