// Stand-in for the game's site API (AdressesQuanera.SiteApi "/site-api/": news, servers), the
// release notes of each channel (AdressesQuanera.NotasJeu "/jeu/notas_CANAL.json"), the launcher's
// manifest (AdressesQuanera.ManifesteLauncher "/launcher/CANAL.json") and its installer, a script that says it ran.
// The content is in-memory state that tests may change.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Integrations;
using Quanera.Launcher.Rede.Contratos;
using Quanera.Shared;

namespace ServidorQuanera
{
    public sealed partial class Servidor
    {
        public List<Novidade> Novidades = new List<Novidade>();
        public Dictionary<string, RespostaNotas> Notas = new Dictionary<string, RespostaNotas>();
        public List<EstadoServidor> Servidores = new List<EstadoServidor>();
        /// <summary>jogo_aberto; compras_abertas is ComprasAbertas (Servidor.Loja.cs).</summary>
        public bool JogoAberto = true;
        /// <summary>The launcher version the manifest offers and its minimum (`--launcher VERSAO [MINIMA]`; else this launcher's).</summary>
        public string VersaoLauncher = FonteServidor.VersaoLauncher, VersaoMinima = "1.0.0";
        public const string ArquivoInstalador = "instalar-launcher.sh";

        partial void RotasSite()
        {
            var a = new List<string>(Environment.GetCommandLineArgs()) { "--" };
            int i = a.IndexOf("--launcher");
            if (i >= 0 && i + 2 < a.Count) (VersaoLauncher, VersaoMinima) = (a[i + 1], a[i + 2].StartsWith("--") ? VersaoMinima : a[i + 2]);
            Novidades.Add(Noticia("v101", 2, "2025-05-12", "A versão 1.0.1 chegou", "Uma nova masmorra, a pesca em grupo e muitas correções.",
                ("en", "Version 1.0.1 is here", "A new dungeon, group fishing and many fixes."),
                ("fr", "La version 1.0.1 est arrivée", "Un nouveau donjon, la pêche en groupe et de nombreuses corrections.")));
            Novidades.Add(Noticia("cristais", 0, "2025-05-10", "Cristais com bônus", "Até 25% de cristais a mais em cada pacote nesta semana.",
                ("en", "Bonus crystals", "Up to 25% more crystals in every pack this week.")));
            Novidades.Add(Noticia("boasvindas", 1, "2025-05-01", "Bem-vindos ao fórum", "As regras e os primeiros tópicos da comunidade.",
                ("en", "Welcome to the forum", "The rules and the community's first threads.")));
            Novidades.Add(Noticia("guia", 3, "2025-04-28", "Primeiros passos", "O guia rápido dos jogadores para começar bem.",
                ("en", "First steps", "The players' quick guide to a good start.")));
            Novidades.Add(Noticia("manutencao", 0, "2025-04-25", "Manutenção semanal", "Toda quarta-feira, das 6h às 8h."));
            var notas = new RespostaNotas { Ok = true, Atual = "1.0.1" };
            notas.Versoes.Add(new NotasDeVersao
            {
                Versao = "1.0.1", Data = "12/05/2025",
                Notas = new Dictionary<string, string>
                {
                    ["pt_BR"] = "novo: Masmorra do Recife Afogado.\najuste: Pesca em grupo rende mais.\ncorrecao: O mapa não some mais ao trocar de canal.",
                    ["en"] = "novo: The Drowned Reef dungeon.\najuste: Group fishing yields more.\ncorrecao: The map no longer vanishes when changing channel.",
                },
            });
            notas.Versoes.Add(new NotasDeVersao
            {
                Versao = "1.0.0", Data = "28/04/2025",
                Notas = new Dictionary<string, string> { ["pt_BR"] = "correcao: Quedas ao abrir o inventário cheio." },
            });
            Notas[AdressesQuanera.CanalLive] = notas;
            Notas[AdressesQuanera.CanalPbe] = new RespostaNotas
            {
                Ok = true, Atual = "1.1.0-pbe",
                Versoes = { new NotasDeVersao { Versao = "1.1.0-pbe", Data = "20/05/2025", Notas = new Dictionary<string, string> { ["pt_BR"] = "novo: Classe em teste: a Lanceira." } } },
            };
            Servidores.Add(new EstadoServidor { Id = "s1", Nome = "Brasil", Estado = "online" });
            Servidores.Add(new EstadoServidor { Id = "s2", Nome = "Europa", Estado = "manutencao", VoltaEm = "18:00", Mensagem = "Manutenção semanal." });
            Servidores.Add(new EstadoServidor { Id = "teste", Nome = "Teste interno", Estado = "online", SoEquipe = true });
            Servidores.Add(new EstadoServidor { Id = "pbe", Nome = "PBE", Estado = "online" });

            Rota("/site-api/novidades.php", c => new RespostaNovidades { Ok = true, Novidades = Novidades });
            Rota("/site-api/servidores.php", c => new RespostaServidores
            {
                Ok = true, JogoAberto = JogoAberto, ComprasAbertas = ComprasAbertas, Servidores = Servidores,
            });
            foreach (var canal in new[] { AdressesQuanera.CanalLive, AdressesQuanera.CanalPbe })
            {
                var k = canal;
                Rota("/jeu/notas_" + k + ".json", c => Notas.TryGetValue(k, out var n) ? (object)n : Recusar(c, 404, "not_found"));
                Rota("/launcher/" + k + ".json", c => ManifesteLauncher(k));
                Rota("/launcher/" + k + "/" + ArquivoInstalador, c => { c.Bytes = Instalador(); return null; });
            }
        }

        private static Novidade Noticia(string id, long topico, string data, string titulo, string resumo,
            params (string Idioma, string Titulo, string Resumo)[] traducoes)
        {
            var n = new Novidade { Id = id, Topico = topico, Data = data, Titulo = titulo, Resumo = resumo };
            n.Corpo.Add(resumo);
            foreach (var t in traducoes) n.Traducoes[t.Idioma] = new TraducaoNovidade { Titulo = t.Titulo, Resumo = t.Resumo };
            return n;
        }

        /// <summary>The launcher's manifest for VersaoLauncher: one executable whose bytes (and hash) follow the version.</summary>
        private ManifesteFormat1 ManifesteLauncher(string canal)
        {
            var exe = Encoding.UTF8.GetBytes("Quanera Launcher " + VersaoLauncher + " (" + canal + ")");
            var m = new ManifesteFormat1
            {
                Formato = ManifesteFormat1.FormatoSuportado, Produto = "launcher", Canal = canal,
                Versao = VersaoLauncher, VersaoMinima = VersaoMinima, Executavel = "QuaneraLauncher.exe",
                UrlBase = AdressesQuanera.Telechargements + "launcher/" + canal + "/" + VersaoLauncher + "/",
                PublicadoEm = "2025-05-12T00:00:00Z", TamanhoTotal = exe.Length,
            };
            m.Arquivos.Add(new ArquivoManifeste
            {
                Caminho = "QuaneraLauncher.exe", Tamanho = exe.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant(),
            });
            byte[] b = Instalador();
            m.Instalador = new InstaladorManifeste
            {
                Nome = ArquivoInstalador, Url = AdressesQuanera.Telechargements + "launcher/" + canal + "/" + ArquivoInstalador,
                Tamanho = b.Length, Sha256 = Convert.ToHexString(SHA256.HashData(b)),
            };
            return m;
        }

        private byte[] Instalador() => Encoding.UTF8.GetBytes("#!/bin/sh\necho \"[Instalador] Quanera Launcher " + VersaoLauncher + " instalado.\"\n");
    }
}
