using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;

namespace Quanera.Launcher.Nucleo
{
    public partial class FonteDemonstracao
    {
        /// <summary>Os códigos promocionais da demonstração e os pontos Quanera que cada um credita.</summary>
        private static readonly Dictionary<string, long> CodigosDemo = new Dictionary<string, long>
        {
            { "BEMVINDO", 500 },
            { "AURELIA2025", 1000 },
        };

        /// <summary>Conta|código já resgatados: cada código vale uma vez por conta.</summary>
        private readonly HashSet<string> _resgatados = new HashSet<string>();

        /// <summary>O que SalvarPreferencias guardou por último (o preferencias.json da demonstração).</summary>
        internal PreferenciasLauncher PreferenciasSalvas { get; private set; }

        public void CarregarConta(Modelo m, Action pronto)
        {
            var a = Ativa(m);
            if (a != null)
            {
                m.Personagens = new List<Personagem>(a.Personagens);
                m.PontosQuanera = a.Pontos;
            }
            PreencherPedidos(m);
            pronto?.Invoke();
        }

        public void TrocarSenha(Modelo m, string atual, string nova, Action<string> fim)
        {
            var a = Ativa(m);
            if (a == null) { fim?.Invoke(CodigosApi.SemSessao); return; }
            if (a.Senha != atual) { fim?.Invoke(CodigosApi.SenhaAtualIncorreta); return; }
            a.Senha = nova;
            fim?.Invoke("");
        }

        /// <summary>fim(erro, premio): erro é "" quando deu certo; premio diz o que foi creditado.</summary>
        public void ResgatarCodigo(Modelo m, string codigo, Action<string, string> fim)
        {
            var a = Ativa(m);
            if (a == null) { fim?.Invoke(CodigosApi.SemSessao, ""); return; }
            string c = (codigo ?? "").Trim().ToUpperInvariant();
            if (!CodigosDemo.TryGetValue(c, out long pontos) || !_resgatados.Add(a.Conta.Email + "|" + c))
            {
                fim?.Invoke(CodigosApi.CodigoInvalido, "");
                return;
            }
            a.Pontos += pontos;
            m.PontosQuanera = a.Pontos;
            fim?.Invoke("", L.F("{0} pontos Quanera", Formato.N(pontos)));
        }

        public void SalvarPreferencias(Modelo m)
        {
            // Uma cópia, como o arquivo guardaria: mudar o modelo depois não muda o que foi salvo.
            PreferenciasSalvas = JsonConvert.DeserializeObject<PreferenciasLauncher>(JsonConvert.SerializeObject(m.Preferencias));
        }

        /// <summary>
        /// Segue o caminho de GestaoInstalacao: o diálogo de pastas do Windows (fora dele não há
        /// diálogo e nada é escolhido), depois ValidarPasta. fim(null): nada escolhido; "": mudou;
        /// senão a mensagem de ValidarPasta.
        /// </summary>
        public async void EscolherPastaJogo(Modelo m, Action<string> fim)
        {
            string pasta = await GestaoInstalacao.EscolherPasta(m.Preferencias.PastaInstalacao);
            if (pasta == null) { fim?.Invoke(null); return; }
            string erro = GestaoInstalacao.ValidarPasta(pasta);
            if (erro == null) m.Preferencias.PastaInstalacao = pasta;
            fim?.Invoke(erro ?? "");
        }

        public void DesinstalarJogo(Modelo m, Action<string> fim)
        {
            if (m.EstadoJogo == EstadoJogo.Jogando) { fim?.Invoke(CodigosApi.JogoJaAberto); return; }
            m.EstadoJogo = EstadoJogo.Instalar;
            m.Progresso = 0;
            m.DetalheProgresso = "";
            fim?.Invoke("");
        }
    }
}
