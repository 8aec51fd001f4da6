using System;
using System.Diagnostics;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>O que o launcher sabe de um jogo que iniciou: a conta da sessão, o processo e quando começou.</summary>
    public sealed class JogoEmExecucao
    {
        /// <summary>
        /// Set only inside the assembly; other callers can read these values but cannot change
        /// them.
        /// </summary>
        public string ChaveConta { get; internal set; }
        public string Email { get; internal set; }
        public int Pid { get; internal set; }
        public string ServidorId { get; internal set; }
        public DateTimeOffset IniciadoEm { get; internal set; }
        public bool Encerrado { get; internal set; }
        /// <summary>
        /// Process handle and session file path are visible only inside the assembly.
        /// </summary>
        internal Process Processo;
        internal string ArquivoSessao;
    }
}
