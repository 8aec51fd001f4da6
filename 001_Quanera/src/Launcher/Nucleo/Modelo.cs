/*
 * Holds the launcher's view state and the plain data classes it refers to: accounts, characters,
 * servers, store packages and items, transactions, home cards, version notes, and forum and
 * support threads. Fields are public, and writing them raises nothing, so a writer must call
 * Notificar afterwards for Mudou subscribers to see the change. Strings start as "" and lists as
 * empty, so readers can skip null checks. The selected objects ContaAtiva, ContaEscolhida, Topico
 * and Pedido, the nullable fields, and Principal all start as null.
 */
using System;
using System.Collections.Generic;
using Quanera.Launcher.Contas;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>O estado que as telas mostram; a fonte de dados e o controlador o mudam e chamam Notificar.</summary>
    public class Modelo
    {
        public event Action Mudou;
        /// <summary>
        /// With no subscribers this does nothing. Subscribers run synchronously, in the order they
        /// subscribed.
        /// </summary>
        public void Notificar() { Mudou?.Invoke(); }

        // ---- telas
        public Tela Tela = Tela.Splash;
        public VistaLogin Vista = VistaLogin.Contas;
        public Pagina Pagina = Pagina.Inicio;
        public AbaLoja AbaLoja = AbaLoja.Cristais;
        /// <summary>
        /// Modal "" means no modal is open; otherwise it holds a name such as "config" or
        /// "sucesso".
        /// </summary>
        public string Modal = "", AbaConfig = "geral";
        public string Toast = "";
        /// <summary>
        /// This is compared with Time.unscaledTime, and the toast is cleared once that clock passes
        /// it.
        /// </summary>
        public float ToastAte;
        public string Idioma = L.Padrao;
        /// <summary>A mensagem de erro da vista ou da página aberta; vazia quando não há.</summary>
        public string Erro = "";
        public bool Ocupado, MenuConta, Servidores;

        // ---- splash
        public float SplashProgresso;
        public string SplashTexto = "";

        // ---- entrada
        public List<ContaSalva> Contas = new List<ContaSalva>();
        public ContaSalva ContaAtiva, ContaEscolhida;
        public string EmailLogin = "";
        public bool Lembrar = true;
        public int EtapaEsqueci;
        public string CodigoEsqueci = "";
        public DateTime ReenvioAte;
        /// <summary>
        /// The value rounds up and never drops below 0. For example, 4.2 s left gives 5, and the
        /// default ReenvioAte of DateTime.MinValue gives 0. It is compared with UtcNow, so
        /// ReenvioAte must be a UTC time.
        /// </summary>
        public int SegundosReenvio { get { return Math.Max(0, (int)Math.Ceiling((ReenvioAte - DateTime.UtcNow).TotalSeconds)); } }

        // ---- início e jogo
        public List<Destaque> Destaques = new List<Destaque>();
        public int DestaqueAtual;
        public List<Cartao> Cartoes = new List<Cartao>();
        public List<NotaVersao> Notas = new List<NotaVersao>();
        public List<Servidor> ListaServidores = new List<Servidor>();
        public string ServidorId = "";
        public EstadoJogo EstadoJogo = EstadoJogo.Instalar;
        /// <summary>
        /// In the demo this runs from 0 to 100 and is clamped at 100.
        /// </summary>
        public float Progresso;
        public string DetalheProgresso = "";
        /// <summary>
        /// Both start true; the "fechado" capture scenes set them to false.
        /// </summary>
        public bool JogoAberto = true, ComprasAbertas = true;

        // ---- loja
        public List<Personagem> Personagens = new List<Personagem>();
        public long PersonagemId;
        public List<Pacote> Pacotes = new List<Pacote>();
        public string PacoteEscolhido = "";
        /// <summary>
        /// Crystal packages and items each have their own pair of consents.
        /// </summary>
        public bool ConsentEntrega, ConsentRegras, ConsentItemEntrega, ConsentItemRegras, UsarPontos;
        /// <summary>Os cristais saem do saldo da carteira em vez do cartão.</summary>
        public bool PagarComCarteira;
        public long PontosQuanera;
        public List<ItemLoja> Itens = new List<ItemLoja>();
        public string ItemEscolhido = "";
        public int LoteEscolhido;
        public string Moeda = "BRL";
        /// <summary>País dos preços e taxa do IVA neles (null: a loja não a dá).</summary>
        public string Pais = "";
        public double? TaxaIva;
        /// <summary>
        /// Amounts are in cents, the unit Formato.Moeda divides by 100.
        /// </summary>
        public long CarteiraCents;
        public List<int> Recargas = new List<int>();
        public int RecargaEscolhida;
        public List<Transacao> Historico = new List<Transacao>();
        public string SucessoTitulo = "", SucessoTexto = "";

        // ---- comunidade
        public List<Categoria> Categorias = new List<Categoria>();
        public string CategoriaId = "";
        public List<Topico> Topicos = new List<Topico>();
        public TopicoAberto Topico;
        public bool NovoTopico;

        // ---- suporte
        public List<Pedido> Pedidos = new List<Pedido>();
        public PedidoAberto Pedido;
        public bool NovoPedido;

        // ---- conta e preferências
        public PreferenciasLauncher Preferencias = new PreferenciasLauncher();
    }

    public class ContaSalva
    {
        public string Email = "";
        public long Id;
        public bool Pbe;
        public string Papel = "player";
        public bool TemSessao;
        public bool Conectada, JogoAberto;
        /// <summary>
        /// Being nullable, AcessoPbe has a third state, unset, besides true and false.
        /// </summary>
        public bool? AcessoPbe;
        public Personagem Principal;
    }

    public class Personagem
    {
        public long Id;
        public string Nome = "", ClasseId = "";
        public string Genero = "f";
        public int Nivel, Renascimento;
        public bool Online;
        /// <summary>
        /// Example: with Genero "m", the result is the class name from Artes.NomeDaClasse followed
        /// by "_m". An empty or null Genero falls back to "f".
        /// </summary>
        public string Arte { get { return Artes.NomeDaClasse(ClasseId) + "_" + (string.IsNullOrEmpty(Genero) ? "f" : Genero); } }
    }

    public class Servidor
    {
        public string Id = "", Nome = "";
        public string Estado = "online";   // online | manutencao | soon | fechado
        public string VoltaEm = "", Mensagem = "";
        public int Ms;
        public bool SoStaff, Pbe;
        /// <summary>
        /// Any Estado other than exactly "online", including "soon" and values outside the listed
        /// set, counts as out.
        /// </summary>
        public bool Fora { get { return Estado != "online"; } }
        public string Moeda = "BRL";
    }

    public class Pacote
    {
        public string Code = "", Rotulo = "";
        public long Cristais, Bonus, Total, Pontos;
        public long NetCents, TaxCents, AmountCents;
        public int Indice;
    }

    public class LoteItem
    {
        public long PrecoId;
        public int Quantidade;
        public long NetCents, TaxCents, TotalCents;
    }

    public class ItemLoja
    {
        public string ItemId = "", Nome = "";
        public string Raridade = "UNCOMMON";
        public string Uso = "";
        public List<LoteItem> Lotes = new List<LoteItem>();
    }

    public class Transacao
    {
        public DateTime Data;
        public long Cents;
        /// <summary>
        /// A transaction with no character shows "—", and Estado defaults to "entregue".
        /// </summary>
        public string Item = "", Personagem = "—", Metodo = "";
        public string Moeda = "BRL";
        public string Rotulo = "";
        public string Estado = "entregue";
    }

    public class Destaque
    {
        public string Etiqueta = "";
        public string Titulo = "", Texto = "", Acao = "";
        public string Arte = "";
        /// <summary>
        /// Destino stays null unless set, so a highlight can have no target page; Cartao works the
        /// same way.
        /// </summary>
        public Pagina? Destino;
        public long Topico;
    }

    public class Cartao
    {
        public string Etiqueta = "";
        public string Titulo = "", Texto = "";
        public string Arte = "";
        public Pagina? Destino;
        public long Topico;
    }

    public class NotaVersao
    {
        public string Versao = "", Data = "";
        /// <summary>
        /// Each entry pairs a type with its text; the list starts empty.
        /// </summary>
        public List<(string Tipo, string Texto)> Linhas = new List<(string, string)>();
    }

    public class Categoria
    {
        public string Id = "", Nome = "";
        public int Topicos;
        public bool SoStaff;
    }

    public class Topico
    {
        public long Id;
        public string Titulo = "", Autor = "", Cargo = "";
        public bool Fixado;
        public int Respostas;
        public string Quando = "";
    }

    public class MensagemFio
    {
        public string Autor = "", Cargo = "", Corpo = "";
        public bool Equipe;
        public DateTime Data;
    }

    public class TopicoAberto
    {
        public long Id;
        public string Titulo = "";
        public bool Fechado;
        public List<MensagemFio> Mensagens = new List<MensagemFio>();
    }

    public class PedidoAberto
    {
        public long Id;
        public string Codigo = "", Assunto = "", Estado = "";
        public List<MensagemFio> Mensagens = new List<MensagemFio>();
    }

    public class Pedido
    {
        public long Id;
        public string Codigo = "", Assunto = "", Estado = "";
        public DateTime Data;
    }
}
