using System.Collections.Generic;
using Quanera.Launcher.Atualizacao;
using Quanera.Launcher.Contas;
using Quanera.Launcher.Rede;
using Quanera.Shared;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>A página inicial: a vitrine, os cartões, as notas, o botão Jogar, os servidores e as redes.</summary>
    public partial class Controlador
    {
        // ---- vitrine e cartões

        public void CarrosselProximo()
        {
            if (M.Destaques.Count == 0) return;
            M.DestaqueAtual = (M.DestaqueAtual + 1) % M.Destaques.Count;
            M.Notificar();
        }

        public void EscolherDestaque(int i)
        {
            if (i < 0 || i >= M.Destaques.Count) return;
            M.DestaqueAtual = i;
            M.Notificar();
        }

        /// <summary>A ação do destaque mostrado: o seu tópico no fórum, ou a sua página.</summary>
        public void AbrirDestaque()
        {
            if (M.DestaqueAtual < 0 || M.DestaqueAtual >= M.Destaques.Count) return;
            var d = M.Destaques[M.DestaqueAtual];
            Abrir(d.Destino, d.Topico);
        }

        public void AbrirCartao(int i)
        {
            if (i < 0 || i >= M.Cartoes.Count) return;
            Abrir(M.Cartoes[i].Destino, M.Cartoes[i].Topico);
        }

        private void Abrir(Pagina? destino, long topico)
        {
            if (topico > 0)
            {
                IrPara(Pagina.Comunidade);
                AbrirTopico(topico);
            }
            else if (destino.HasValue) IrPara(destino.Value);
        }

        // ---- botão Jogar

        /// <summary>O que o botão principal oferece em cada estado; vazio quando não há ação.</summary>
        public static string AcaoJogar(EstadoJogo e)
        {
            switch (e)
            {
                case EstadoJogo.Instalar: return "Instalar";
                case EstadoJogo.Baixando:
                case EstadoJogo.Verificando: return "Pausar";
                case EstadoJogo.Pausado: return "Continuar";
                case EstadoJogo.Pronto: return "Jogar";
                case EstadoJogo.Erro: return "Tentar de novo";
                default: return "";   // Jogando, Fechado
            }
        }

        /// <summary>O clique no botão principal, conforme o estado do jogo.</summary>
        public void BotaoJogar()
        {
            switch (M.EstadoJogo)
            {
                case EstadoJogo.Instalar:
                case EstadoJogo.Erro: AtualizarJogo(false); break;
                case EstadoJogo.Baixando:
                case EstadoJogo.Verificando: PausarJogo(true); break;
                case EstadoJogo.Pausado: PausarJogo(false); break;
                case EstadoJogo.Pronto: Jogar(); break;
            }
        }

        /// <summary>Instala ou atualiza o jogo; verificarTudo confere todos os arquivos.</summary>
        public void AtualizarJogo(bool verificarTudo)
        {
            if (M.EstadoJogo == EstadoJogo.Fechado || M.EstadoJogo == EstadoJogo.Jogando) return;
            M.Erro = "";
            Fonte.AtualizarJogo(M, verificarTudo);
            M.Notificar();
        }

        public void VerificarArquivos() { AtualizarJogo(true); }

        public void PausarJogo(bool pausar)
        {
            Fonte.PausarJogo(M, pausar);
            M.Notificar();
        }

        public void Jogar()
        {
            if (M.EstadoJogo != EstadoJogo.Pronto || M.Ocupado) return;
            var s = ServidorAtual();
            if (s != null) M.ServidorId = s.Id;
            M.Ocupado = true;
            M.Erro = "";
            M.Notificar();
            Fonte.Jogar(M, erro =>
            {
                M.Ocupado = false;
                if (!string.IsNullOrEmpty(erro)) { M.Erro = MensagemInicio(erro); Toast(M.Erro); return; }
                M.Notificar();
                // O que as preferências pedem ao launcher quando o jogo abre.
                if (M.Preferencias.AcaoAoJogar == AcaoAoJogar.Fechar) Fechar();
                else if (M.Preferencias.AcaoAoJogar == AcaoAoJogar.Minimizar) Minimizar();
            });
        }

        // ---- servidores

        /// <summary>
        /// Os servidores que a conta vê: os só da equipe, só a equipe (papel diferente de "player"); o PBE, só
        /// contas com acesso ao PBE.
        /// </summary>
        public List<Servidor> ServidoresVisiveis()
        {
            var c = M.ContaAtiva;
            bool equipe = c != null && !string.IsNullOrEmpty(c.Papel) && c.Papel != "player", pbe = c != null && c.AcessoPbe == true;
            return M.ListaServidores.FindAll(s => (!s.SoStaff || equipe) && (!s.Pbe || pbe));
        }

        /// <summary>O servidor escolhido, se a conta o vê; senão o primeiro aberto que ela vê.</summary>
        public Servidor ServidorAtual()
        {
            var lista = ServidoresVisiveis();
            var s = lista.Find(x => x.Id == M.ServidorId);
            return s ?? lista.Find(x => !x.Fora) ?? (lista.Count > 0 ? lista[0] : null);
        }

        public void AlternarServidores()
        {
            M.Servidores = !M.Servidores;
            M.MenuConta = false;
            M.Notificar();
        }

        /// <summary>Escolhe um servidor da lista; o PBE entra antes com a sessão do PBE.</summary>
        public void EscolherServidor(string id)
        {
            var s = ServidoresVisiveis().Find(x => x.Id == id);
            if (s == null) return;
            if (s.Fora)
            {
                Toast(string.IsNullOrEmpty(s.Mensagem) ? L.F("{0} está indisponível.", s.Nome) : s.Mensagem);
                return;
            }
            if (s.Pbe && M.ContaAtiva != null && !M.ContaAtiva.Pbe)
            {
                M.Ocupado = true;
                M.Notificar();
                Fonte.EntrarPbe(M, erro =>
                {
                    M.Ocupado = false;
                    if (string.IsNullOrEmpty(erro)) Usar(s);
                    else Toast(MensagemInicio(erro));
                });
                return;
            }
            if (!s.Pbe && M.ContaAtiva != null) M.ContaAtiva.Pbe = false;
            Usar(s);
        }

        private void Usar(Servidor s)
        {
            M.ServidorId = s.Id;
            M.Preferencias.Servidor = s.Id;
            M.Servidores = false;
            Fonte.SalvarPreferencias(M);
            M.Notificar();
        }

        // ---- redes da comunidade

        public List<RedeComunidade> Redes()
        {
            return RedesComunidade.Para(M.Idioma, true);
        }

        public void AbrirRede(string id)
        {
            var r = Redes().Find(x => x.Id == id);
            if (string.IsNullOrEmpty(r.Url)) return;
            Fonte.Marcar("social_click", "inicio", r.Id);
            Fonte.AbrirLink(r.Url);
        }

        private static string MensagemInicio(string codigo)
        {
            switch (codigo)
            {
                case CodigosApi.JogoJaAberto: return "O jogo já está aberto nesta conta.";
                case LancadorJogo.CodigoServidorIncompativel: return "Entre com a conta certa para este servidor.";
                case CodigosApi.ExecutavelAusente: return "O jogo não está na pasta de instalação. Verifique os arquivos.";
                // Uma frase (a explicação da fonte) aparece como veio; um código, pela sua mensagem.
                default: return codigo.EndsWith(".") ? codigo : Mensagem(codigo);
            }
        }
    }
}
