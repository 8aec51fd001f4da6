/*
 * Starts and drives the launcher's Unity interface. Awake reads the command line, chooses the data
 * source, creates the Controlador and builds the canvas. Start calls _c.Iniciar and, when asked,
 * starts a screenshot capture or a scripted run. Changes reach the screen through _c.M.Mudou,
 * which runs Atualizar to show the screen matching Tela, and through _c.IdiomaMudou, which
 * rebuilds the whole canvas. Update handles everything timed: the 7-second carousel, toast expiry,
 * the resend countdown and, for the demo source, simulated splash and download progress.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Quanera.Launcher.UI;
using Quanera.Launcher.UI.Kit;
using Quanera.Launcher.UI.Telas;

namespace Quanera.Launcher.Nucleo
{
    /// <summary>
    /// O aplicativo. Monta a interface em uma janela 1280×760,
    /// e a partir daí tudo é código.
    /// </summary>
    public class LauncherApp : MonoBehaviour
    {
        /// <summary>
        /// The canvas scaler uses this same size as its reference resolution, so a 1280×760 window
        /// maps one layout unit to one pixel.
        /// </summary>
        public const int LarguraJanela = 1280;
        public const int AlturaJanela = 760;

        /// <summary>O player define antes da cena rodar, para entrar no fonte real.</summary>
        public static Func<IFonteDados> FabricaFonteServidor;

        [Tooltip("Catalogue des polices, illustrations, vidéos, musique et langues (Launcher/Recursos).")]
        [SerializeField] private RecursosLauncher catalogo;
        private Controlador _c;
        private Canvas _canvas;
        private BarraTitulo _barra;
        private TelaSplash _splash;
        private TelaLogin _login;
        private TelaApp _app;
        private Modais _modais;
        private Toast _toast;
        private Camera _cameraTeste;
        /// <summary>
        /// Holds the scene name from --captura or MontarParaTeste. While it is set, the carousel
        /// and the demo download stay still.
        /// </summary>
        private string _captura;
        private string _arquivoCaptura;
        /// <summary>
        /// Holds the three values after --roteiro, passed in order to RoteiroTeste.Rodar.
        /// </summary>
        private string[] _roteiro;
        /// <summary>
        /// The first carousel advance waits until unscaled time passes 7 seconds. After that,
        /// Update keeps this 7 seconds ahead.
        /// </summary>
        private float _proximoCarrossel = 7;
        /// <summary>
        /// Holds the last SegundosReenvio value seen, so the login screen is redrawn only when the
        /// whole-second count changes.
        /// </summary>
        private int _segundosReenvio;

        // ---- ciclo de vida -----------------------------------------------

        private void Awake()
        {
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            RecursosLauncher.Definir(catalogo);
            Screen.SetResolution(LarguraJanela, AlturaJanela, FullScreenMode.Windowed);
            LerArgumentos();

            IFonteDados fonte = null;
            // && binds tighter than ||, so the demo source is chosen when capturing without
            // --fonte-real, when --demonstracao is given, or when no factory was set. For example,
            // "--captura loja out.png" alone uses the demo even when a factory exists.
            bool demo = _captura != null && !TemArgumento("--fonte-real") || TemArgumento("--demonstracao")
                || FabricaFonteServidor == null;
            if (!demo) fonte = FabricaFonteServidor();
            if (fonte == null) fonte = new FonteDemonstracao();

            _c = new Controlador(this, fonte);
            // Only the demo source gets L.Atual copied into _c.M.Idioma.
            if (fonte is FonteDemonstracao) _c.M.Idioma = L.Atual;
            _c.IdiomaMudou += Reconstruir;
            ConstruirCanvas(null);
            // Atualizar is subscribed only after ConstruirCanvas, because it dereferences the
            // screen objects that ConstruirCanvas creates.
            _c.M.Mudou += Atualizar;
            if (_captura == null && _roteiro == null)
            {
                // Capture and scripted runs skip this. The predicate it receives is true while
                // Tela is Login or Splash.
                MusicaLogin.Criar(gameObject, () => _c.M.Tela == Tela.Login || _c.M.Tela == Tela.Splash);
            }
        }

        /// <summary>Para o teste: o Canvas é desenhado pela câmera dada.</summary>
        public void MontarParaTeste(string cena, Camera camera)
        {
            // Example: "loja@en" passes "en" and keeps the scene "loja". With no '@' after the
            // first character, "pt_BR" is passed and the name stays whole.
            int arroba = cena.IndexOf('@');
            L.Definir(arroba > 0 ? cena.Substring(arroba + 1) : "pt_BR");
            if (arroba > 0) cena = cena.Substring(0, arroba);
            _captura = cena;
            _cameraTeste = camera;
            // Tests always use the demo source, whatever FabricaFonteServidor holds.
            _c = new Controlador(this, new FonteDemonstracao());
            _c.M.Idioma = L.Atual;
            _c.IdiomaMudou += Reconstruir;
            // A non-null camera also keeps ConstruirCanvas from creating an EventSystem.
            ConstruirCanvas(camera);
            _c.M.Mudou += Atualizar;
            _c.Iniciar(cena != "splash");
            AplicarCena(cena);
            // The update and the forced canvas rebuild run twice, so changes made during the first
            // pass are laid out as well before the camera renders.
            Atualizar();
            Canvas.ForceUpdateCanvases();
            Atualizar();
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>Troca de idioma: a interface se monta de novo.</summary>
        private void Reconstruir()
        {
            // IdiomaMudou can fire before the first canvas exists, and then there is nothing to
            // rebuild.
            if (_canvas == null) return;
            var antigo = _canvas.gameObject;
            // Destroy only takes effect at the end of the frame, so the old canvas is hidden first
            // to avoid showing two at once. Outside play mode, as in tests, Destroy cannot be used
            // and DestroyImmediate runs instead.
            antigo.SetActive(false);
            if (Application.isPlaying) Destroy(antigo); else DestroyImmediate(antigo);
            ConstruirCanvas(_cameraTeste);
            Atualizar();
        }

        private void Start()
        {
            // Iniciar gets true only when capturing a scene other than "splash". Normal starts and
            // the splash capture pass false.
            _c.Iniciar(_captura != null && _captura != "splash");
            // When both flags are given, the capture wins over the script.
            if (_captura != null) StartCoroutine(Capturar());
            else if (_roteiro != null) StartCoroutine(RoteiroTeste.Rodar(_c, _roteiro[0], _roteiro[1], _roteiro[2]));
            Atualizar();
        }

        private void LerArgumentos()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Flags must match exactly and need their values after them: "--captura" takes a
                // scene and an output file, and "--roteiro" takes three values. A flag too near
                // the end is ignored. L.Definir is called in argument order, so an "@" suffix and
                // "--idioma" can both reach it.
                if (args[i] == "--captura" && i + 2 < args.Length)
                {
                    _captura = args[i + 1];
                    _arquivoCaptura = args[i + 2];
                    // As in MontarParaTeste, a scene may end in "@language".
                    int arroba = _captura.IndexOf('@');
                    if (arroba > 0) { L.Definir(_captura.Substring(arroba + 1)); _captura = _captura.Substring(0, arroba); }
                }
                if (args[i] == "--idioma" && i + 1 < args.Length) L.Definir(args[i + 1]);
                if (args[i] == "--roteiro" && i + 3 < args.Length)
                    _roteiro = new[] { args[i + 1], args[i + 2], args[i + 3] };
            }
        }

        internal static bool TemArgumento(string a)
        {
            // This matches exact entries anywhere on the command line, including flag values and
            // the executable path.
            return Array.IndexOf(Environment.GetCommandLineArgs(), a) >= 0;
        }

        // ---- construção --------------------------------------------------

        private void ConstruirCanvas(Camera camera)
        {
            var go = new GameObject("Canvas", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            if (camera != null)
            {
                // The canvas sits 10 units in front of the given camera, so it renders into that
                // camera's image.
                _canvas.renderMode = RenderMode.ScreenSpaceCamera;
                _canvas.worldCamera = camera;
                _canvas.planeDistance = 10;
            }
            else _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.pixelPerfect = false;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(LarguraJanela, AlturaJanela);
            // When the screen differs from 1280×760, 0.5 weights width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();

            // The EventSystem is parented to this object rather than the canvas, so Reconstruir
            // does not destroy it. Because EventSystem.current then stays set, later rebuilds
            // create none.
            if (EventSystem.current == null && camera == null)
            {
                var es = new GameObject("EventSystem");
                es.transform.SetParent(transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            var raiz = (RectTransform)go.transform;
            var janela = K.Aplat(raiz, "Janela", Paleta.Obsidiana, false);
            K.Esticar((RectTransform)janela.transform, 0, 0, 0, 0);
            var corpo = K.Esticar(K.Rect(raiz, "Corpo"), 0, 34, 0, 0);

            // In Unity UI later siblings draw on top. The three screens therefore sit lowest, then
            // the title bar, modals and toast, with the frame border last over everything.
            _splash = new TelaSplash(_c);
            _splash.Construir(corpo);
            _login = new TelaLogin(_c);
            _login.Construir(corpo);
            _app = new TelaApp(_c);
            _app.Construir(corpo);

            _barra = new BarraTitulo(_c);
            _barra.Construir(raiz);
            _modais = new Modais(_c);
            _modais.Construir(raiz);
            _toast = new Toast(_c);
            _toast.Construir(raiz);

            var cadre = K.Imagem(raiz, "CadreJanela", Sprites.Bordure(new Color(0, 0, 0, 0),
                Paleta.OuroSombra, 1), Color.white, false);
            K.Esticar((RectTransform)cadre.transform, 0, 0, 0, 0);
        }

        // ---- atualização -------------------------------------------------

        private void Atualizar()
        {
            var m = _c.M;
            // Only the screen matching Tela is active and refreshed. The title bar, modals and
            // toast are refreshed on every call.
            K.Ativo(_splash.Raiz, m.Tela == Tela.Splash);
            K.Ativo(_login.Raiz, m.Tela == Tela.Login);
            K.Ativo(_app.Raiz, m.Tela == Tela.App);
            _barra.Atualizar();
            if (m.Tela == Tela.Splash) _splash.Atualizar();
            if (m.Tela == Tela.Login) _login.Atualizar();
            if (m.Tela == Tela.App) _app.Atualizar();
            _modais.Atualizar();
            _toast.Atualizar();
        }

        private void Update()
        {
            var m = _c.M;
            // carrossel da vitrine
            if (m.Tela == Tela.App && m.Pagina == Pagina.Inicio && string.IsNullOrEmpty(m.Modal) && _captura == null)
            {
                if (Time.unscaledTime > _proximoCarrossel)
                {
                    _proximoCarrossel = Time.unscaledTime + 7;
                    _c.CarrosselProximo();
                }
            }
            else _proximoCarrossel = Time.unscaledTime + 7;

            // toast some
            if (!string.IsNullOrEmpty(m.Toast) && Time.unscaledTime > m.ToastAte)
            {
                // The expiry is written straight into m.Toast with no m.Notificar, so only the
                // toast is refreshed, not the whole interface.
                m.Toast = "";
                _toast.Atualizar();
            }
            // contagem de reenvio do código
            if (m.Tela == Tela.Login)
            {
                // SegundosReenvio is derived from the UTC clock. Comparing whole seconds redraws
                // the login screen about once a second instead of every frame.
                int s = m.SegundosReenvio;
                if (s != _segundosReenvio) { _segundosReenvio = s; _login.Atualizar(); }
            }
            // andamento do splash e do download, em tempo real
            if (_c.Fonte is FonteDemonstracao && _captura != "splash")
            {
                if (m.Tela == Tela.Splash)
                {
                    // At 66 per second, the text changes at 30 and at 90, and the splash ends at
                    // 110, about 1.7 seconds in.
                    m.SplashProgresso += Time.unscaledDeltaTime * 66;
                    m.SplashTexto = m.SplashProgresso < 30 ? "Procurando atualizações do launcher…"
                        : m.SplashProgresso < 90 ? "Baixando launcher 1.0.1…" : "Reiniciando o launcher…";
                    if (m.SplashProgresso >= 110) _c.SplashTerminado();
                    else m.Notificar();
                }
                if (m.EstadoJogo == EstadoJogo.Baixando || m.EstadoJogo == EstadoJogo.Verificando)
                {
                    if (_captura == null) // captura fica parada para ser fiel
                    {
                        // From 0, verification takes 4 seconds at 25 per second and a download
                        // takes 10 seconds at 10 per second. Progress is clamped at 100 before the
                        // state switches to Pronto.
                        m.Progresso += Time.unscaledDeltaTime * (m.EstadoJogo == EstadoJogo.Verificando ? 25 : 10);
                        if (m.Progresso >= 100)
                        {
                            m.Progresso = 100;
                            m.EstadoJogo = EstadoJogo.Pronto;
                            _c.Toast("Quanera está atualizado.");
                        }
                        else m.Notificar();
                    }
                }
            }
        }

        // ---- captura para documentação ------------------------------------

        private IEnumerator Capturar()
        {
            // The first yield lets Start finish, including its Atualizar, before the scene is
            // applied.
            yield return null;
            AplicarCena(_captura);
            for (int i = 0; i < 20; i++) yield return null;   // os logos se revelam
            yield return new WaitForSecondsRealtime(0.8f);
            // Waiting for the end of the frame makes the screenshot show a fully rendered frame.
            // The 0.6 s afterwards is meant to let the capture be saved before quitting.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(_arquivoCaptura);
            yield return new WaitForSecondsRealtime(0.6f);
            Application.Quit();
        }

        private void AplicarCena(string cena)
        {
            var m = _c.M;
            // Scenes are applied in two passes. The first sets the login state: "splash" and
            // "login" keep it, and any other name, such as "conta" or "loja-compra", picks the
            // first saved account if there is one. Next, names starting with "loja" open the
            // Cristais tab. The second switch then adds the steps for that scene.
            switch (cena)
            {
                case "login-senha":
                    // This needs at least two saved accounts; with fewer, the default view stays.
                    if (m.Contas.Count > 1) _c.MostrarVista(VistaLogin.Escolhida, m.Contas[1]);
                    break;
                case "login-dispositivo":
                    _c.MostrarVista(VistaLogin.Nova, null);
                    _c.Entrar("codigo@mail.example", "x", false);
                    break;
                case "login-esqueci-codigo":
                    _c.MostrarVista(VistaLogin.Esqueci, null);
                    _c.EsqueciEnviar("voce@mail.example");
                    break;
                case "splash":
                    break;   // Iniciar(false) parou o tempo no launcher atualizado
                case "login":
                    break;
                default:
                    if (m.Contas.Count > 0) _c.EscolherConta(m.Contas[0]);
                    break;
            }
            // Example "loja-itens": the first account is picked, Cristais is opened here, then the
            // tab switches to Itens, lot 1 of "seiva_celeste" is picked and both consents are
            // given.
            if (cena.StartsWith("loja")) _c.IrLoja(AbaLoja.Cristais);
            switch (cena)
            {
                case "loja-compra":
                    _c.EscolherPacote("tier4");
                    _c.ConsentEntrega(true);
                    _c.ConsentRegras(true);
                    break;
                case "loja-itens":
                    _c.IrLoja(AbaLoja.Itens);
                    _c.EscolherLote("seiva_celeste", 1);
                    _c.ConsentItemEntrega(true);
                    _c.ConsentItemRegras(true);
                    break;
                case "loja-pontos":
                    _c.EscolherPacote("tier4");
                    _c.ConsentEntrega(true);
                    _c.ConsentRegras(true);
                    _c.UsarPontosQuanera(true);
                    break;
                case "loja-pontos-tudo":
                    _c.EscolherPacote("tier0");
                    _c.ConsentEntrega(true);
                    _c.ConsentRegras(true);
                    _c.UsarPontosQuanera(true);
                    break;
                case "loja-itens-pontos":
                    _c.IrLoja(AbaLoja.Itens);
                    _c.EscolherLote("seiva_celeste", 1);
                    _c.ConsentItemEntrega(true);
                    _c.ConsentItemRegras(true);
                    _c.UsarPontosQuanera(true);
                    break;
                case "loja-carteira":
                    _c.IrLoja(AbaLoja.Carteira);
                    _c.EscolherRecarga(50);
                    break;
                case "loja-historico":
                    _c.IrLoja(AbaLoja.Historico);
                    break;
                case "comunidade": _c.IrPara(Pagina.Comunidade); break;
                case "conta": _c.IrPara(Pagina.Conta); break;
                case "suporte": _c.IrPara(Pagina.Suporte); break;
                case "comunidade-topico":
                    _c.IrPara(Pagina.Comunidade);
                    _c.AbrirTopico(3);
                    break;
                case "novo-topico":
                    _c.IrPara(Pagina.Comunidade);
                    _c.EscolherCategoria("questions");
                    _c.NovoTopico();
                    break;
                case "suporte-pedido":
                    _c.IrPara(Pagina.Suporte);
                    _c.AbrirPedido(18);
                    break;
                case "senha":
                    _c.IrPara(Pagina.Conta);
                    _c.AbrirTrocarSenha();
                    break;
                case "fechado-inicio":
                    // Fields set directly on m are followed by m.Notificar, since assigning them
                    // calls nothing.
                    m.JogoAberto = false;
                    m.ComprasAbertas = false;
                    m.EstadoJogo = EstadoJogo.Fechado;
                    m.Notificar(); break;
                case "fechado-loja":
                    m.JogoAberto = false; m.ComprasAbertas = false;
                    m.EstadoJogo = EstadoJogo.Fechado;
                    _c.IrLoja(AbaLoja.Cristais);
                    _c.EscolherPacote("tier4");
                    break;
                case "desinstalar":
                    _c.AbrirModal("config");
                    _c.AbaConfig("jogo");
                    _c.ConfirmarDesinstalacao();
                    break;
                case "troca-idioma":
                    _c.IrPara(Pagina.Conta);
                    _c.MudarIdioma("es");
                    break;
                case "config": _c.AbrirModal("config"); break;
                case "servidores-pbe":
                    m.ContaAtiva.AcessoPbe = true;
                    _c.AlternarServidores();
                    break;
                case "servidores-jogador":
                    m.ContaAtiva.AcessoPbe = false;
                    m.ContaAtiva.Papel = "player";
                    _c.AlternarServidores();
                    break;
                case "menu-contas":
                    m.Contas[2].Conectada = true;
                    m.Contas[2].JogoAberto = true;
                    _c.AlternarMenuConta();
                    break;
                case "baixando":
                    m.EstadoJogo = EstadoJogo.Baixando;
                    // The bar stays at 46 because Update does not advance progress during a
                    // capture.
                    m.Progresso = 46;
                    m.Notificar(); break;
                case "sucesso":
                    _c.EscolherPacote("tier4");
                    m.SucessoTitulo = "8.000 cristais";
                    m.SucessoTexto = "Os cristais e 16.000 pontos chegam a Aurélia em alguns instantes. Os pontos valem por 1 mês.";
                    _c.AbrirModal("sucesso");
                    break;
            }
        }
    }
}
