/*
 * Checks a parsed format-1 manifest and stops at the first rule that fails, giving a code and a
 * detail message. The checks run in this order: manifest present, format, product, version and
 * minimum version syntax, url_base prefix, and a non-empty file list. Each file's path, size,
 * SHA-256 and uniqueness are then checked, followed by the executable's presence among the files
 * and the declared total size. An unsupported format gets its own code, so callers can tell an
 * outdated launcher from a bad manifest. Success returns true with an empty code.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>Validation du manifeste avant tout accès disque : format, produit, versions, URL, chemins, tailles, SHA-256, doublons, exécutable et somme des tailles.</summary>
    public static class ValidadorManifeste
    {
        /// <summary>Format différent de celui supporté : le launcher doit être mis à jour.</summary>
        public const string CodigoFormatoDesconhecido = "manifeste_formato_desconhecido";
        /// <summary>
        /// Code for every failure other than an unsupported format.
        /// </summary>
        public const string CodigoInvalido = "manifeste_invalido";

        /// <summary>
        /// A version must start with a letter or digit and has 1 to 41 characters made of letters,
        /// digits, dots, underscores and hyphens.
        /// </summary>
        private static readonly Regex VersaoRe = new Regex(@"^[0-9A-Za-z][0-9A-Za-z._-]{0,40}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hexadecimal digits, in either case.
        /// </summary>
        private static readonly Regex Sha256Re = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <param name="prefixoUrlPermitido">
        /// Préfixe obligatoire de `url_base` ; null = préfixe de production.
        /// </param>
        public static bool Validar(ManifesteFormat1 m, string produtoEsperado, string prefixoUrlPermitido, out string codigo, out string detalhe)
        {
            // The code starts as invalid, so each early return except the format check carries it
            // without setting it again.
            codigo = CodigoInvalido;
            detalhe = "";
            if (m == null)
            {
                detalhe = "manifeste vide ou illisible";
                return false;
            }
            if (m.Formato != ManifesteFormat1.FormatoSuportado)
            {
                codigo = CodigoFormatoDesconhecido;
                detalhe = "format " + m.Formato + " inconnu : atualize o launcher";
                return false;
            }
            // A null or empty expected product skips the check; otherwise the match is exact and
            // case-sensitive.
            if (!string.IsNullOrEmpty(produtoEsperado) && m.Produto != produtoEsperado)
            {
                detalhe = "produit " + m.Produto + " au lieu de " + produtoEsperado;
                return false;
            }
            // The version is required, while version_minimale is optional but must match the same
            // pattern when present.
            if (string.IsNullOrEmpty(m.Versao) || !VersaoRe.IsMatch(m.Versao))
            {
                detalhe = "version refusée : " + m.Versao;
                return false;
            }
            if (!string.IsNullOrEmpty(m.VersaoMinima) && !VersaoRe.IsMatch(m.VersaoMinima))
            {
                detalhe = "version_minimale refusée : " + m.VersaoMinima;
                return false;
            }
            // A null argument selects the built-in production prefix; the prefix match ignores
            // case.
            string prefixo = prefixoUrlPermitido ?? "https://dl.jogo.example/";
            if (string.IsNullOrEmpty(m.UrlBase) || !m.UrlBase.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
            {
                detalhe = "url_base hors du domaine des téléchargements : " + m.UrlBase;
                return false;
            }
            if (m.Arquivos == null || m.Arquivos.Count == 0)
            {
                detalhe = "aucun fichier";
                return false;
            }
            // The set ignores case, so "Data/a.bin" and "data/A.bin" count as duplicates.
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long soma = 0;
            foreach (ArquivoManifeste f in m.Arquivos)
            {
                if (f == null)
                {
                    detalhe = "entrée de fichier nulle";
                    return false;
                }
                // Path rules are delegated to CaminhosInstalacao.Valido, and its reason is added
                // to the detail.
                if (!CaminhosInstalacao.Valido(f.Caminho, out string motCaminho))
                {
                    detalhe = "chemin refusé : " + f.Caminho + " (" + motCaminho + ")";
                    return false;
                }
                if (f.Tamanho < 0)
                {
                    detalhe = "taille négative : " + f.Caminho;
                    return false;
                }
                if (string.IsNullOrEmpty(f.Sha256) || !Sha256Re.IsMatch(f.Sha256))
                {
                    detalhe = "sha256 invalide : " + f.Caminho;
                    return false;
                }
                if (!vistos.Add(f.Caminho))
                {
                    detalhe = "chemin en double : " + f.Caminho;
                    return false;
                }
                // Sizes are summed only for entries that passed every check above, for the total
                // size comparison below.
                soma += f.Tamanho;
            }
            // The executable must equal one of the listed paths, matched without regard to case
            // through the same set.
            if (string.IsNullOrEmpty(m.Executavel) || !vistos.Contains(m.Executavel))
            {
                detalhe = "exécutable absent des fichiers : " + m.Executavel;
                return false;
            }
            // 0 = non déclaré ; sinon doit égaler la somme des tailles des fichiers.
            if (m.TamanhoTotal != 0 && m.TamanhoTotal != soma)
            {
                detalhe = "taille_totale " + m.TamanhoTotal + " ≠ somme " + soma;
                return false;
            }
            // The code is cleared only when every rule has passed.
            codigo = "";
            return true;
        }
    }
}
