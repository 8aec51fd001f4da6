/*
 * Throttles byte throughput with a token bucket. Consumir refills tokens from monotonic elapsed
 * time at BytesPorSegundo, capped at one second's worth. It then subtracts the bytes and returns a
 * delay that covers any deficit. A limit of zero or less turns throttling off. Setting the limit
 * empties the bucket and restarts the refill time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Quanera.Launcher.Atualizacao
{
    /// <summary>
    /// Limite de largura de banda por balde de fichas. O tempo vem de <see cref="Stopwatch"/>, referência monotônica:
    /// mudanças no relógio do sistema não aceleram nem bloqueiam o débito.
    /// </summary>
    public sealed class LimitadorDebito
    {
        private readonly Stopwatch _relogio = Stopwatch.StartNew();
        private readonly object _trava = new object();
        private long _limite;
        private double _fichas;
        private double _ultimoInstante;

        public long BytesPorSegundo
        {
            get => Interlocked.Read(ref _limite);
            set
            {
                lock (_trava)
                {
                    Interlocked.Exchange(ref _limite, value < 0 ? 0 : value);
                    _fichas = 0;
                    _ultimoInstante = _relogio.Elapsed.TotalSeconds;
                }
            }
        }

        public Task Consumir(int bytes, CancellationToken ct)
        {
            TimeSpan espera;
            lock (_trava)
            {
                long degrau = _limite;
                if (degrau <= 0)
                    return Task.CompletedTask;

                double agora = _relogio.Elapsed.TotalSeconds;
                _fichas = Math.Min(degrau, _fichas + (agora - _ultimoInstante) * degrau);
                _ultimoInstante = agora;
                _fichas -= bytes;
                if (_fichas >= 0)
                    return Task.CompletedTask;

                // Example: at 1000 bytes per second with an empty bucket, consuming 500 leaves
                // -500 and gives a 0.5 s wait; the negative balance stays, so the next call is
                // charged for it.
                espera = TimeSpan.FromSeconds(-_fichas / degrau);
            }

            return Task.Delay(espera, ct);
        }
    }
}
