using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Portão de pausa entre o launcher e o download atual sem bloquear threads:
    /// pausar/retomar cria e completa <see cref="TaskCompletionSource{TResult}"/>.
    /// </summary>
    public sealed class PortaoPausa
    {
        private readonly object _trava = new object();

        /// <summary>Aberto = completa; pausar cria uma nova.</summary>
        private TaskCompletionSource<bool> _aberto = NovoAberto(aberto: true);

        public bool Pausado
        {
            get
            {
                lock (_trava)
                    return !_aberto.Task.IsCompleted;
            }
        }

        /// <summary>Idempotente: pausar um portão fechado não cria novas tasks.</summary>
        public void Pausar()
        {
            // Only an open gate is replaced, so repeated pauses keep waiters on the same task.
            lock (_trava)
                if (_aberto.Task.IsCompleted)
                    _aberto = NovoAberto(false);
        }

        public void Retomar()
        {
            // TrySetResult makes resuming an already open gate a no-op.
            lock (_trava)
                _aberto.TrySetResult(true);
        }

        /// <summary>Aguarda a reabertura do portão ou o cancelamento.</summary>
        public async Task Aguardar(CancellationToken ct)
        {
            Task atual;
            lock (_trava)
                atual = _aberto.Task;

            // The fast path skips allocating a cancellation source when the gate is open.
            if (atual.IsCompleted)
                return;

            TaskCompletionSource<bool> cancelado = new TaskCompletionSource<bool>();
            // The registration is disposed after waiting so the token does not keep the source
            // alive; cancellation while paused then throws below.
            using (ct.Register(() => cancelado.TrySetCanceled()))
                await Task.WhenAny(atual, cancelado.Task).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>RunContinuationsAsynchronously: a retomada não roda as continuações na thread que a pediu, que pode ser a UI.</summary>
        private static TaskCompletionSource<bool> NovoAberto(bool aberto)
        {
            TaskCompletionSource<bool> origem =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (aberto)
                origem.SetResult(true);
            return origem;
        }
    }
}
