using System;
using System.Collections.Generic;
using Quanera.Shared;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Estado da verificação, para a tela mostrar o que está acontecendo e o launcher decidir.
    /// O objeto é trocado inteiro entre checagens (ver <see cref="ProgressoAtualizacao.Copiar"/>): quem
    /// lê — a janela, na thread da interface — nunca enxerga um estado pela metade nem disputa um campo
    /// com a thread de trabalho.
    /// </summary>
    public sealed class ProgressoAtualizacao
    {
        public FaseAtualizacao Fase;
        public string VersaoAlvo = "";
        public string ArquivoAtual = "";
        public int ArquivosTotal;
        public int ArquivosVerificados;
        public int ArquivosParaBaixar;
        public int ArquivosBaixados;
        public long BytesParaBaixar;
        public long BytesBaixados;
        public string Codigo = "";
        public string Mensagem = "";
        /// <summary>Volume a verificar nesta rodada; base da fração durante a verificação.</summary>
        public long BytesParaVerificar;
        public long BytesVerificados;
        /// <summary>Velocidade do download agora (bytes/s).</summary>
        public double BytesPorSegundo;
        /// <summary>Tempo estimado até acabar, em segundos. Nulo sem velocidade confiável.</summary>
        public double? SegundosRestantes;
        /// <summary>Pausado pelo usuário: publicado, para a janela não parecer travada.</summary>
        public bool Pausado;
        /// <summary>Quantas vezes esta rodada tentou baixar antes desta — zero na primeira.</summary>
        public int TentativaRede;

        /// <summary>
        /// Gives a value from 0 to 1 for the bar. Downloading clamps so overshoot stays at 1. For
        /// example 30 of 120 bytes gives 0.25.
        /// </summary>
        public double Fracao
        {
            get
            {
                if (Fase == FaseAtualizacao.Verificando)
                {
                    // A barra anda pelo volume verificado; sem volume planejado, pela contagem de arquivos.
                    if (BytesParaVerificar <= 0L) return ArquivosTotal <= 0 ? 0.0 : (double)ArquivosVerificados / ArquivosTotal;
                    return Math.Min(1.0, (double)BytesVerificados / BytesParaVerificar);
                }
                if (Fase == FaseAtualizacao.Baixando) return BytesParaBaixar <= 0 ? 0.0 :
                    Math.Min(1.0, (double)BytesBaixados / BytesParaBaixar);
                // Applying already counts as full, and any other phase shows an empty bar.
                return Fase == FaseAtualizacao.Concluido || Fase == FaseAtualizacao.Aplicando ? 1.0 : 0.0;
            }
        }

        /// <summary>
        /// The copy is shallow. Every field is a value or an immutable string, so the snapshot
        /// handed to the window stays independent of the worker's object.
        /// </summary>
        public ProgressoAtualizacao Copiar() => (ProgressoAtualizacao)MemberwiseClone();
    }

    /// <summary>
    /// Each call creates its own Baixados and Obsoletos lists, so a result never shares them with
    /// another result.
    /// </summary>
    public sealed class ResultadoAtualizacao
    {
        public bool Ok;
        public string Codigo = "";
        public string Mensagem = "";
        public string Versao = "";
        public int ArquivosVerificados;
        public int ArquivosBaixados;
        public long BytesBaixados;
        public int ArquivosRemovidos;
        public List<ArquivoManifeste> Baixados = new List<ArquivoManifeste>();
        public List<string> Obsoletos = new List<string>();
    }
}
