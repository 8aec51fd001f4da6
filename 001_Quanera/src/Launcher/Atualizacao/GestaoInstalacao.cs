using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Static helpers for the install folder: uninstall limited to the manifest, game process
    /// detection, folder picker, folder validation and the per-user startup entry.
    /// </summary>
    public static class GestaoInstalacao
    {
        /// <summary>Tira do disco o que o manifesto nomeia e mais nada: mod do jogador, save, screenshot e até um
        /// .dll solto da pasta principal ficam.</summary>
        public static int Desinstalar(string raiz, out int falhas)
        {
            falhas = 0;
            var completa = CaminhosInstalacao.RaizCompleta(raiz);
            var estado = EstadoInstalacao.Ler(completa);
            var pastas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var removidos = 0;
            foreach (var relativo in estado.Arquivos)
            {
                string caminho;
                try
                {
                    caminho = CaminhosInstalacao.Resolver(completa, relativo);
                }
                catch (InvalidDataException)
                {
                    continue; // um caminho que escapa da raiz não se apaga
                }
                try
                {
                    if (File.Exists(caminho))
                    {
                        File.Delete(caminho);
                        removidos++;
                    }
                    // Collects every ancestor folder strictly below the root; stopping at the
                    // root's length keeps the root itself and anything above it out of the set.
                    for (var pasta = Path.GetDirectoryName(caminho); pasta != null && pasta.Length > completa.Length;
                        pasta = Path.GetDirectoryName(pasta))
                    {
                        pastas.Add(pasta);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    falhas++;
                }
            }
            if (falhas > 0)
            {
                return removidos; // ficou arquivo no disco (em uso?): mantém a base para tentar de novo
            }
            // Base e pedaços de download só saem quando a desinstalação terminou: se alguma falhou, manter o
            // estado deixa a próxima tentativa retomar do que ficou, em vez de começar às cegas.
            try
            {
                // Reached only when every listed file was deleted, so the saved state is never
                // lost while files remain on disk.
                var quanera = Path.Combine(completa, ".quanera");
                if (Directory.Exists(quanera))
                {
                    Directory.Delete(quanera, recursive: true);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                falhas++;
            }
            // As pastas que eram do jogo saem de dentro para fora, e só se o mod do jogador as deixou vazias;
            // o que ele pôs lá dentro fica, como a pasta.
            foreach (var pasta in pastas.OrderByDescending(p => p.Length))
            {
                try
                {
                    if (Directory.Exists(pasta) && !Directory.EnumerateFileSystemEntries(pasta).Any())
                    {
                        Directory.Delete(pasta);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // sobrou lixo: para ali, sem mostrar erro
                }
            }
            // Só sai a raiz que ficou vazia.
            try
            {
                if (Directory.Exists(completa) && !Directory.EnumerateFileSystemEntries(completa).Any())
                {
                    Directory.Delete(completa);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // fica o que não deu para limpar
            }
            return removidos;
        }

        /// <summary>Procura o jogo pelo nome do processo.</summary>
        public static bool JogoEmExecucao()
        {
            try
            {
                var processos = Process.GetProcessesByName("Quanera");
                foreach (var processo in processos)
                {
                    processo.Dispose();
                }
                // Each process is disposed before the count is read; only the array length is used
                // afterwards.
                return processos.Length > 0;
            }
            catch (Exception)
            {
                return false; // sem como olhar a lista de processos, não barra
            }
        }

        /// <summary>Pasta real, escolhida no diálogo do Windows aberto pelo PowerShell.</summary>
        public static Task<string> EscolherPasta(string inicial)
        {
            return Task.Run(() =>
            {
                // The start path travels as Base64 so quotes or special characters in it cannot
                // break the PowerShell string literal.
                var ini = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(inicial ?? ""));
                var script =
                    "Add-Type -AssemblyName System.Windows.Forms;" +
                    "$d=New-Object System.Windows.Forms.FolderBrowserDialog;" +
                    "$d.Description='Pasta de instalação do Quanera';" +
                    $"$d.SelectedPath=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{ini}'));" +
                    "$w=New-Object System.Windows.Forms.Form -Property @{TopMost=$true};" +
                    "if($d.ShowDialog($w) -eq 'OK'){[Console]::OutputEncoding=[Text.Encoding]::UTF8;[Console]::Write($d.SelectedPath)}";
                // Runs the dialog in a separate PowerShell with -STA because the Windows Forms
                // dialog requires a single-threaded apartment; -EncodedCommand expects UTF-16LE
                // Base64, hence Encoding.Unicode.
                var inicio = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                        @"WindowsPowerShell\v1.0\powershell.exe"),
                    Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -EncodedCommand " +
                        Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };
                try
                {
                    using var processo = Process.Start(inicio);
                    // Output is read to the end before waiting, so a full pipe cannot block the
                    // child. Cancelling writes nothing, which becomes null.
                    var escolhida = processo.StandardOutput.ReadToEnd().Trim();
                    processo.WaitForExit();
                    return string.IsNullOrEmpty(escolhida) ? null : escolhida;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>Devolve a mensagem de erro para a pasta escolhida, ou null se dá para instalar nela.</summary>
        public static string ValidarPasta(string pasta)
        {
            if (string.IsNullOrWhiteSpace(pasta) || !Path.IsPathRooted(pasta))
            {
                return "Escolha uma pasta válida.";
            }
            string completa;
            try
            {
                completa = Path.GetFullPath(pasta);
            }
            catch (Exception)
            {
                return "Escolha uma pasta válida.";
            }
            // A drive root like "C:\" equals its own path root and is refused.
            if (Path.GetPathRoot(completa) == completa)
            {
                return "Escolha uma pasta, não a raiz do disco.";
            }
            try
            {
                Directory.CreateDirectory(completa);
                // A randomly named test file proves write access without touching any existing
                // file.
                var teste = Path.Combine(completa, ".quanera-teste-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(teste, "");
                File.Delete(teste);
            }
            catch (Exception)
            {
                return "Sem permissão para escrever nessa pasta. Escolha outra.";
            }
            return null;
        }

        // Uma entrada na chave Run da conta atual.
        public static bool IniciarComWindows(bool ativar, string executavel)
        {
            if (ativar && string.IsNullOrEmpty(executavel))
            {
                return false;
            }
            // A quote inside the path would end the quoted value passed to reg.exe, so such paths
            // are refused.
            if (ativar && executavel.IndexOf('"') >= 0)
            {
                return false;
            }
            var acao = ativar
                ? $"add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v QuaneraLauncher /t REG_SZ /d \"\\\"{executavel}\\\"\" /f"
                : "delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v QuaneraLauncher /f";
            var inicio = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe"),
                Arguments = acao,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            try
            {
                using var processo = Process.Start(inicio);
                // Waits at most 5 seconds; reading ExitCode afterwards throws if the process is
                // still running, which lands in the catch as false.
                processo.WaitForExit(5_000);
                // Disabling always reports success, since reg.exe also fails when the entry was
                // already absent.
                return processo.ExitCode == 0 || !ativar;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
