using System;
using System.Collections.Generic;

namespace Quanera.Launcher.Nucleo
{
    public class ContaSalva
    {
        public string Email = "";
        public long Id;
        /// <summary>
        /// The nullable access flag stands apart from Pbe; null means it is not set.
        /// </summary>
        public bool Pbe;
        public string Papel = "player";
        public bool TemSessao;
        public bool Conectada, JogoAberto;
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
        /// An empty gender uses the "f" art, so the name always has a suffix.
        /// </summary>
        public string Arte { get { return Artes.NomeDaClasse(ClasseId) + "_" + (string.IsNullOrEmpty(Genero) ? "f" : Genero); } }
    }

    public class Servidor
    {
        public string Id = "", Nome = "";
        /// <summary>
        /// Any state other than "online", including unknown ones, marks the server as unavailable.
        /// </summary>
        public string Estado = "online";   // online | manutencao | soon | fechado
        public string VoltaEm = "", Mensagem = "";
        public int Ms;
        public bool SoStaff, Pbe;
        public bool Fora { get { return Estado != "online"; } }
        public string Moeda = "BRL";
    }

    public class Pacote
    {
        public string Code = "", Rotulo = "";
        /// <summary>
        /// Total and the cent amounts are stored as given; nothing here checks that they add up.
        /// </summary>
        public long Cristais, Bonus, Total, Pontos;
        /// <summary>
        /// Money is kept in whole cents as long, so sums do not suffer float rounding;
        /// Formato.Moeda divides by 100 only for display.
        /// </summary>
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
        /// The character defaults to a dash so an empty history column still shows a mark.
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
        /// Each release note line is a kind and text pair, kept in order of display.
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
