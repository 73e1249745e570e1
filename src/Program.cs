using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;

namespace TorleZa
{
    /// <summary>
    /// Entry point. It reads the flags, allows one instance per port, builds the services in
    /// dependency order, then runs headless (console), as a self-test, or with the WPF dashboard.
    /// </summary>
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Força escala real (DPI 100%) em telas com zoom do Windows
            try { SetProcessDPIAware(); } catch { }

            // Argumentos de linha de comando: modo headless, minimizado, autoteste e porta
            bool isHeadless = false;
            bool startMinimized = false;
            bool selfTest = false;
            int portOverride = 0;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // A null argument counts as empty, and flags are case-insensitive. "--port"
                    // consumes the next argument; if that fails to parse, portOverride stays 0,
                    // the same as passing no port.
                    string a = (args[i] ?? "").ToLowerInvariant();
                    if (a == "--headless") isHeadless = true;
                    else if (a == "--minimized") startMinimized = true;
                    else if (a == "--selftest") selfTest = true;
                    else if (a == "--port" && i + 1 < args.Length) { int.TryParse(args[++i], out portOverride); }
                }
            }

            // Um mutex por porta permite várias instâncias em portas distintas.
            string mutexName = "Local\\TalneTixPersonalHostMutex_" + portOverride;
            // The mutex is held for all of Main. Runs without "--port" all share the "_0" suffix,
            // even if their config files set different ports.
            using (var mutex = new Mutex(true, mutexName, out bool createdNew))
            {
                // Headless and self-test runs go on even when another instance holds the mutex.
                if (!createdNew && !isHeadless && !selfTest)
                {
                    System.Windows.Forms.MessageBox.Show("O TalneTix já está aberto (verifique o ícone na bandeja do sistema, perto do relógio).", "TalneTix",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                string exeLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string baseDir = Path.GetDirectoryName(exeLocation);
                
                AutoUpdaterService.CleanupOldArtifacts(exeLocation);
                // Prepara a pasta runtime/ com os plugins nativos.
                string runtimeDir = ResourceLoader.EnsureRuntimeDirectory();
                string pluginDir = File.Exists(Path.Combine(runtimeDir, "TalneTixAudio.dll")) ? runtimeDir : baseDir;
                AudioBridge.Initialize(pluginDir);
                // Estado gravável vai para a pasta de dados do app (a pasta de instalação pode ser só leitura).
                string dataDir = selfTest ? baseDir : ResourceLoader.GetAppDataRoot();
                
                // Verifica se precisa migrar configuracoes antigas
                string legacyConfig = Path.Combine(baseDir, "config.json");
                string newConfig = Path.Combine(dataDir, "config.json");
                // The legacy file is copied only once, while no new config exists. If the copy
                // fails, ConfigManager creates a fresh config. Self-test skips this because its
                // dataDir is baseDir.
                if (!selfTest && !File.Exists(newConfig) && File.Exists(legacyConfig))
                {
                    try { File.Copy(legacyConfig, newConfig); } catch { }
                }

                ConfigManager config = new ConfigManager(dataDir);
                
                // Aplica a porta passada por argumento
                if (portOverride > 0)
                {
                    // The override is set in memory after loading. It reaches disk only when
                    // something later calls Save.
                    config.Data.Port = portOverride;
                }

                AutoUpdaterService.Initialize(config, exeLocation, args);

                // Autorização no firewall é obrigatória; sem ela o aplicativo não inicia.
                if (!isHeadless && !selfTest)
                {
                    // This uses the port after the override, so the firewall rule matches the port
                    // actually served.
                    if (!FirewallHelper.EnsureAuthorizedMandatory(exeLocation, config.Data.Port, config.Data.DiscoveryPort))
                        return;
                }

                // Licença de uso verificada pelo serviço de licença.
                using (LicenseGateService gate = LicenseGateService.Initialize(config, exeLocation, selfTest))
                using (VideoStreamEngine streamer = new VideoStreamEngine())
                using (UiInteractionService interaction = new UiInteractionService())
                using (SystemServices sysServices = new SystemServices(config))
                using (TunnelService tunnel = new TunnelService(config))
                using (CloudBrokerService broker = new CloudBrokerService(config, tunnel, sysServices))
                using (WebServer server = new WebServer(config, streamer, interaction, sysServices))
                {
                    // Self-test returns before discovery, tunnel and broker start. The using
                    // blocks still dispose every service.
                    if (selfTest)
                    {
                        server.StartPipeOnly();
                        Environment.ExitCode = SelfTestRunner.RunAll(config, server);
                        return;
                    }

                    // Derruba as sessões remotas ativas quando a licença é bloqueada.
                    gate.OnGateBlocked += _ => { try { server.DisconnectAllSessions(); } catch { } };

                    // Inicia as verificações da licença em segundo plano.
                    gate.StartBackgroundChecks();

                    sysServices.StartDiscoveryResponder();
                    server.Start();
                    tunnel.StartTunnel(); // Inicia o túnel
                    broker.Start();       // Inicia o Cloud Broker

                    if (isHeadless)
                    {
                        // Single-line readiness marker for a process reading stdout. The flush
                        // pushes it through a redirected pipe at once.
                        Console.WriteLine("TALNETIX_READY port=" + config.Data.Port + " deskId=" + config.Data.DeskId + " pair=" + config.ActivePairCode);
                        Console.Out.Flush();
                        ManualResetEvent quit = new ManualResetEvent(false);
                        // Cancelling the default Ctrl+C termination lets Main unwind through the
                        // using blocks, so every service is disposed.
                        Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                        quit.WaitOne();
                    }
                    else
                    {
                        RunDashboard(config, server, tunnel, broker, interaction, exeLocation, startMinimized);
                    }
                }
            }
        }

        /// <summary>
        /// WPF types stay in this method, so runtimes without PresentationFramework can still run
        /// Main for headless and self-test starts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunDashboard(ConfigManager config, WebServer server, TunnelService tunnel, CloudBrokerService broker, UiInteractionService interaction, string exeLocation, bool startMinimized)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            var app = new System.Windows.Application();
            // Closing the window does not end the app, which allows minimizing to the
            // tray. An explicit Shutdown is required.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            ModernDashboardWindow window = new ModernDashboardWindow(config, server, tunnel, broker, exeLocation, startMinimized);
            // The dispatcher is attached before Run, so UI interaction has a thread to
            // marshal onto once the window is live.
            interaction.AttachDispatcher(window.Dispatcher);

            app.Run(window);
        }
    }
}
