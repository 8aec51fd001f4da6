// Stand-in for the Unity player's frame loop (not a Unity API): runs [RuntimeInitializeOnLoadMethod]
// methods, Awake/Start/Update, coroutines, a SynchronizationContext whose posts run on the loop,
// and the deferred Destroy. The screen it shows is UnityStandIn.Tela.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace UnityStandIn
{
    public static class Player
    {
        internal static readonly List<GameObject> Objetos = new List<GameObject>();
        static readonly List<MonoBehaviour> _comportamentos = new List<MonoBehaviour>();
        static readonly List<Coroutine> _rotinas = new List<Coroutine>();
        static readonly List<Object> _aDestruir = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _metodos = new Dictionary<(Type, string), MethodInfo>();
        static readonly Contexto _contexto = new Contexto();
        static readonly Stopwatch _relogio = Stopwatch.StartNew();
        static double _base;
        static bool _tempoReal = true;

        /// <summary>True: real time at about 60 frames per second. False: each frame advances the clock by 1/60 s, no sleeping.</summary>
        public static bool TempoReal
        {
            get => _tempoReal;
            set { _base = Relogio; _relogio.Restart(); _tempoReal = value; }
        }

        /// <summary>Set by Application.Quit.</summary>
        public static bool Saiu { get; internal set; }
        /// <summary>The last URL given to Application.OpenURL.</summary>
        public static string UltimaUrl { get; internal set; }
        /// <summary>Frames run since the last Reiniciar.</summary>
        internal static long Quadros { get; private set; }
        /// <summary>Exceptions thrown by Awake, Start, Update, coroutines, posts and clicks (logged, as Unity does).</summary>
        public static int Excecoes { get; private set; }
        internal static readonly string PastaDados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "UnityStandIn");
        internal static readonly string PastaStreaming = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        internal static double Relogio { get; private set; }
        internal static double Delta { get; private set; }
        /// <summary>The clock now: real time, or the simulated time of the last frame.</summary>
        static double Agora => _tempoReal ? _base + _relogio.Elapsed.TotalSeconds : Relogio;

        /// <summary>Calls every static [RuntimeInitializeOnLoadMethod] method of the assemblies.</summary>
        public static void Iniciar(params Assembly[] assemblies)
        {
            foreach (var asm in assemblies)
            {
                Type[] tipos;
                try { tipos = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { tipos = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in tipos)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) NoContexto(() => m.Invoke(null, null));
            }
        }

        /// <summary>One frame: Start, Update, coroutines, posts, end-of-frame coroutines, deferred Destroy.</summary>
        public static void Frame()
        {
            Instalar();
            var agora = _tempoReal ? Agora : Relogio + 1.0 / 60;
            Delta = agora - Relogio;
            Relogio = agora;
            Quadros++;

            var lista = _comportamentos.ToArray();
            foreach (var mb in lista)
                if (!mb.iniciado && mb.acordado && Ativo(mb))
                {
                    mb.iniciado = true;
                    Chamar(mb, "Start");
                }
            foreach (var mb in lista) if (mb.iniciado && Ativo(mb)) Chamar(mb, "Update");
            Rotinas(false);
            _contexto.Executar();
            Rotinas(true);
            foreach (var o in _aDestruir.ToArray()) DestruirAgora(o);
            _aDestruir.Clear();
            Objetos.RemoveAll(g => g.destruido);
            _comportamentos.RemoveAll(m => m.destruido);
        }

        /// <summary>Runs frames for that many seconds of the clock (stops early on Application.Quit).</summary>
        public static void Rodar(double segundos)
        {
            var fim = Agora + segundos;
            if (!_tempoReal)
            {
                for (long i = 0, n = (long)Math.Round(segundos * 60); i < n && !Saiu; i++) Frame();
                return;
            }
            while (!Saiu && Agora < fim) Quadro();
        }

        /// <summary>Runs frames until condicao is true (true) or limiteSegundos of clock pass or the program quits (condicao's last value).</summary>
        public static bool RodarAte(Func<bool> condicao, double limiteSegundos)
        {
            var fim = Agora + limiteSegundos;
            while (!condicao())
            {
                if (Saiu || Agora >= fim) return condicao();
                if (_tempoReal) Quadro(); else Frame();
            }
            return true;
        }

        /// <summary>Destroys every object and clears every queue; Saiu false, clock 0.</summary>
        public static void Reiniciar()
        {
            foreach (var go in Objetos.ToArray()) DestruirAgora(go);
            Objetos.Clear();
            _comportamentos.Clear();
            _rotinas.Clear();
            _aDestruir.Clear();
            _contexto.Limpar();
            EventSystem.current = null;
            Tela.Focado = null;
            Saiu = false;
            UltimaUrl = null;
            Quadros = 0;
            Excecoes = 0;
            Relogio = Delta = _base = 0;
            _relogio.Restart();
        }

        /// <summary>A real-time frame, then sleep to about 60 fps.</summary>
        static void Quadro()
        {
            var t0 = _relogio.Elapsed.TotalSeconds;
            Frame();
            var resto = 1.0 / 60 - (_relogio.Elapsed.TotalSeconds - t0);
            if (resto > 0) Thread.Sleep(TimeSpan.FromSeconds(resto));
        }

        /// <summary>Runs a call with the loop's SynchronizationContext installed (clicks, typing, bootstrap).</summary>
        internal static void NoContexto(Action a)
        {
            Instalar();
            try { a(); }
            catch (Exception e) { Registrar(e); }
        }

        /// <summary>
        /// The loop's SynchronizationContext stays on the thread that runs frames (as on Unity's main thread),
        /// so work awaited there, in frames or between them, comes back in a later frame's post phase.
        /// </summary>
        static void Instalar()
        {
            if (SynchronizationContext.Current != _contexto) SynchronizationContext.SetSynchronizationContext(_contexto);
        }

        internal static void Registrar(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Excecoes++;
            Debug.LogError(e.ToString());
        }

        static bool Ativo(MonoBehaviour mb) => !mb.destruido && mb.go.activeInHierarchy;

        // ---- lifecycle ---------------------------------------------------

        internal static void Adicionado(MonoBehaviour mb)
        {
            _comportamentos.Add(mb);
            if (mb.go.activeInHierarchy) AcordarUm(mb);
        }

        /// <summary>Awake for the behaviours of an active object and its active children that have not had it.</summary>
        internal static void Acordar(GameObject go)
        {
            if (go.destruido || !go.activeSelf) return;
            foreach (var c in go.comps.ToArray()) if (c is MonoBehaviour mb && !mb.acordado && !mb.destruido) AcordarUm(mb);
            foreach (var f in go.t.filhos.ToArray()) Acordar(f.go);
        }

        static void AcordarUm(MonoBehaviour mb)
        {
            mb.acordado = true;
            NoContexto(() => Chamar(mb, "Awake"));
        }

        static void Chamar(MonoBehaviour mb, string nome)
        {
            var tipo = mb.GetType();
            if (!_metodos.TryGetValue((tipo, nome), out var m))
            {
                for (var t = tipo; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _metodos[(tipo, nome)] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (Exception e) { Registrar(e); }
        }

        // ---- coroutines --------------------------------------------------

        internal static Coroutine IniciarRotina(MonoBehaviour dono, IEnumerator rotina)
        {
            var c = new Coroutine { dono = dono, rotina = rotina };
            _rotinas.Add(c);
            Avancar(c);
            return c;
        }

        static void Rotinas(bool fimDoQuadro)
        {
            foreach (var c in _rotinas.ToArray())
            {
                if (!c.fim && !Ativo(c.dono)) c.fim = true;
                if (c.fim) { _rotinas.Remove(c); continue; }
                if (fimDoQuadro != c.espera is WaitForEndOfFrame) continue;
                bool pronto = c.espera switch
                {
                    null => Quadros > c.quadro,
                    WaitForSecondsRealtime _ => Relogio >= c.ate,
                    WaitForEndOfFrame _ => true,
                    _ => Quadros > c.quadro,
                };
                if (pronto) Avancar(c);
                if (c.fim) _rotinas.Remove(c);
            }
        }

        static void Avancar(Coroutine c)
        {
            Instalar();
            try { c.fim = !c.rotina.MoveNext(); }
            catch (Exception e) { Registrar(e); c.fim = true; }
            if (c.fim) return;
            c.espera = c.rotina.Current;
            c.quadro = Quadros;
            if (c.espera is WaitForSecondsRealtime w) c.ate = Relogio + w.segundos;
        }

        // ---- destruction -------------------------------------------------

        internal static void AgendarDestruicao(Object o)
        {
            if (o is object && !o.destruido) _aDestruir.Add(o);
        }

        internal static void DestruirAgora(Object o)
        {
            if (o is null || o.destruido) return;
            switch (o)
            {
                case GameObject go:
                    foreach (var f in go.t.filhos.ToArray()) DestruirAgora(f.go);
                    if (go.t.pai is object) go.t.pai.filhos.Remove(go.t);
                    foreach (var c in go.comps) c.destruido = true;
                    go.destruido = true;
                    break;
                default:
                    o.destruido = true;
                    break;
            }
        }

        /// <summary>Unity's loop context: posts from any thread run on the loop, in the frame's post phase.</summary>
        sealed class Contexto : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _fila = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _fila.Enqueue((d, state));

            public override SynchronizationContext CreateCopy() => this;

            internal void Executar()
            {
                for (int n = _fila.Count; n > 0 && _fila.TryDequeue(out var p); n--)
                {
                    try { p.Item1(p.Item2); }
                    catch (Exception e) { Registrar(e); }
                }
            }

            internal void Limpar() { while (_fila.TryDequeue(out _)) { } }
        }
    }
}
