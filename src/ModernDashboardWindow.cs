/*
 * Builds and runs the main window entirely in code: a header with a status pill, a banner for
 * account, license and update states, and three views (home, account, settings) stacked in one
 * grid and switched by visibility. The constructor builds every control first, then creates the
 * tray icon, wires backend events, runs the refresh methods once and starts a two-second timer
 * that re-runs RefreshLiveState. Callbacks from other threads reach the window through the
 * dispatcher: BeginInvoke for display updates, and a blocking Invoke for incoming access requests,
 * which return the user's answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.ComponentModel; // needed for CancelEventArgs
using System.Diagnostics;

using ApplicationWinForms = System.Windows.Forms.Application;
using MessageBoxWinForms = System.Windows.Forms.MessageBox;
using ButtonWinForms = System.Windows.Forms.Button;
using TextBoxWinForms = System.Windows.Forms.TextBox;
using LabelWinForms = System.Windows.Forms.Label;
using NotifyIconWinForms = System.Windows.Forms.NotifyIcon;
using ToolTipWinForms = System.Windows.Forms.ToolTip;
using CheckBoxWinForms = System.Windows.Forms.CheckBox;
using Forms_PictureBoxSizeMode = System.Windows.Forms.PictureBoxSizeMode;
using Message = System.Windows.Forms.Message;

namespace TorleZa
{
    public class ModernDashboardWindow : Window
    {
        /// <summary>
        /// The four services and the executable path are set once by the constructor and never
        /// replaced. The build methods already read _config.Data and _tunnel.StatusText while
        /// creating controls, so these must be assigned before BuildRootLayout runs, as the
        /// constructor does.
        /// </summary>
        private readonly ConfigManager _config;
        private readonly WebServer _server;
        private readonly TunnelService _tunnel;
        private readonly CloudBrokerService _cloud;
        private readonly string _exePath;

        /// <summary>
        /// Created in BuildSystemTray and disposed by the Closing handler when the window really
        /// closes. ShowTrayToast goes through this icon and swallows any exception it raises.
        /// </summary>
        private NotifyIconWinForms _trayIcon;
        /// <summary>
        /// Created lazily by RefreshLiveState the first time sessions exist while the window is
        /// hidden or minimized. It is recreated if it has been disposed, and closed by the Closing
        /// handler.
        /// </summary>
        private SessionPillForm _sessionPill;
        /// <summary>
        /// Runs for the life of the window and calls RefreshLiveState every two seconds. That call
        /// also rebuilds the settings lists while that view is open.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        /// <summary>
        /// Replaced on every copy click, so only the latest countdown resets the hint text.
        /// </summary>
        private DispatcherTimer _copyResetTimer;
        /// <summary>
        /// Set only by the tray menu's exit item, just before Close. The Closing handler checks it
        /// so a real exit is not turned into hide-to-tray.
        /// </summary>
        private bool _reallyExit;

        // view containers
        private Grid _homeView;
        private Grid _accountView;      // "Minha Conta" full screen view
        private Grid _settingsView;     // "Configurações" full screen view

        // top nav elements
        private Border _statusPill;
        private TextBlock _statusDotText;
        private Button _btnInstallApp;
        private Ellipse _accountActiveDot;

        // gate status global banner
        private Border _gateBanner;
        private TextBlock _lblGateBannerText;
        private Button _btnGateBannerAction;
        /// <summary>
        /// Reassigned by RefreshLiveState on every pass to match whichever banner state is showing.
        /// The banner button invokes whatever is stored at click time, and the null-conditional
        /// call makes a click before any assignment do nothing.
        /// </summary>
        private Action _gateBannerActionCallback;

        // 💎 Home Card: My Code
        private Border _codeCopyBox;
        private TextBlock _lblBigCode;
        private TextBlock _lblCodeHint;
        private CheckBox _chkRequirePass;
        private StackPanel _pnlPasswordControls;
        private TextBlock _lblCurrentPass;
        // 🎯 Home Card: Acesso pelo QR / Link
        private Image _imgQrCode;
        private TextBlock _lblShareLinkFeedback;

        // 🎯 Home Card: Quick Connect
        private TextBox _txtTargetCode;
        private Button _btnConnectRemote;
        private TextBlock _lblConnectStatus;

        // 👤 Account Page Controls
        private StackPanel _accLoggedOutPanel;
        private StackPanel _accLoggedInPanel;
        private TextBox _txtAccEmail;
        private PasswordBox _txtAccPass;
        private TextBlock _lblAccAuthFeedback;
        private TextBlock _lblAccLoggedEmail;
        private TextBlock _lblPlanBadge;
        private TextBlock _lblPlanSubInfo;
        private TextBox _txtLicenseKey;
        private Button _btnActivateLicense;
        private Button _btnBuyLicense;
        private TextBlock _lblLicenseFeedback;
        private StackPanel _myComputersStack;

        // ⚙️ Settings Page fields
        private CheckBox _chkSetAutoStart;
        private CheckBox _chkSetMinTray;
        private CheckBox _chkSetInput;
        private CheckBox _chkSetAudio;
        private CheckBox _chkSetFiles;
        private CheckBox _chkSetClip;
        private CheckBox _chkSetQrGlobal;
        private TextBlock _lblAdvRouteStatus;
        private StackPanel _activeSessionsStack;
        private TextBox _txtChatLog;
        private TextBox _txtChatSend;
        private ListBox _lstSecurityLogs;
        /// <summary>
        /// Starts true and changes only through the checkbox in the Advanced tab. It is never
        /// written to the config, so each new window prefers the tunnel route again. Both the QR
        /// image and the copied link read it, so they always point at the same route.
        /// </summary>
        private bool _qrUseGlobal = true;

        public ModernDashboardWindow(ConfigManager config, WebServer server, TunnelService tunnel, CloudBrokerService cloud, string exePath, bool startMinimized)
        {
            _config = config;
            _server = server;
            _tunnel = tunnel;
            _cloud = cloud;
            _exePath = exePath;

            // The static palette brushes used here are initialized before any instance constructor
            // runs, even though they are declared at the end of the class.
            Title = "TalneTix";
            Width = 880.0;
            Height = 640.0;
            MinWidth = 800.0;
            MinHeight = 590.0;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = CanvasBg;
            FontFamily = new FontFamily("Segoe UI Semilight, Segoe UI, Inter");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // Load logo for window icon
            BitmapImage icon = LoadEmbeddedPng("brand-icon.png");
            // LoadEmbeddedPng returns null when the resource is missing, empty or unreadable. In
            // that case the window keeps its default icon.
            if (icon != null)
            {
                Icon = icon;
            }

            // Order matters here. The refresh methods and event handlers write to controls created
            // by BuildRootLayout, and the Closing handler and toasts need the tray icon from
            // BuildSystemTray. Running WireBackendEvents after both means a backend event can only
            // reach a fully built window.
            BuildRootLayout();
            BuildSystemTray();
            WireBackendEvents();
            RefreshPasswordToggleUi();
            RefreshQrImage();
            RefreshAccountView();
            // The first RefreshLiveState runs synchronously so the pill and banner are correct
            // before the window first renders, instead of waiting two seconds for the first timer
            // tick.
            RefreshLiveState();

            // start global refresh loop timer
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.0)
            };
            // Each tick runs on the dispatcher thread, because DispatcherTimer raises Tick on the
            // thread that created it, so the refresh can touch controls directly.
            _refreshTimer.Tick += delegate
            {
                RefreshLiveState();
            };
            _refreshTimer.Start();

            // Minimizing and dropping the taskbar button does not hide the window by itself. Hide
            // is deferred to Loaded so the window finishes its first load before disappearing,
            // after which only the tray or session pill can bring it back through RestoreWindow.
            if (startMinimized)
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
                Loaded += delegate
                {
                    Hide();
                };
            }
        }

        // ──────────────────────────────────────────────────────────
        // 🎨 VISUAL LAYOUT BUILD
        // ──────────────────────────────────────────────────────────

        private void BuildRootLayout()
        {
            // LastChildFill makes the view container, added last, take all space left after the
            // header and banner.
            DockPanel root = new DockPanel { LastChildFill = true };

            // --- 🟢 Header Navigation ---
            Border header = new Border
            {
                Background = SurfaceWhite,
                BorderBrush = BorderSubtle,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                Height = 64.0,
                Padding = new Thickness(26.0, 0.0, 22.0, 0.0)
            };
            // The header and the banner are both docked to the top. Because the header is added to
            // the root first, the banner sits directly beneath it.
            DockPanel.SetDock(header, Dock.Top);

            Grid headerGrid = new Grid();
            // Three columns: the logo and status pill on the left (Auto), an empty star column
            // that pushes the toolbar right, and the toolbar (Auto).
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Logo from embedded brand-logo.png
            StackPanel brandPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            BitmapImage logoImg = LoadEmbeddedPng("brand-logo.png");
            // With no embedded logo, a plain text title takes its place. In that case there is no
            // clickable logo, and returning home needs the back buttons or the toggle buttons.
            if (logoImg != null)
            {
                Image headerIcon = new Image
                {
                    Source = logoImg,
                    Height = 26.0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                RenderOptions.SetBitmapScalingMode(headerIcon, BitmapScalingMode.HighQuality);
                headerIcon.MouseLeftButtonUp += delegate
                {
                    ShowView("home");
                };
                brandPanel.Children.Add(headerIcon);
            }
            else
            {
                brandPanel.Children.Add(new TextBlock
                {
                    Text = "TalneTix",
                    FontSize = 22.0,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = BrandBlue,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Status pill
            _statusPill = new Border
            {
                Background = BrandGreenSoft,
                BorderBrush = BrandGreenBdr,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(99.0),
                Padding = new Thickness(11.0, 4.0, 11.0, 4.0),
                Margin = new Thickness(14.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only the starting text. RefreshLiveState rewrites the text and colours of this block
            // and of _statusPill on every pass.
            _statusDotText = new TextBlock
            {
                Text = "● Pronto para conectar",
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrandGreen
            };
            _statusPill.Child = _statusDotText;
            brandPanel.Children.Add(_statusPill);
            Grid.SetColumn(brandPanel, 0);
            headerGrid.Children.Add(brandPanel);

            // Toolbar right icons
            StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Install on this computer button
            _btnInstallApp = MakePillButton("Instalar neste PC", BrandGreen, Brushes.White, 13.0, new Thickness(14.0, 7.0, 14.0, 7.0));
            _btnInstallApp.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
            // The button is hidden when ResourceLoader reports the running executable as an
            // installed copy, so it appears only when the program runs from somewhere else.
            _btnInstallApp.Visibility = ResourceLoader.IsInstalledCopy(_exePath) ? Visibility.Collapsed : Visibility.Visible;
            _btnInstallApp.Click += delegate
            {
                // InstallCurrentExecutable may throw. Its message is shown in a dialog and the
                // button stays visible so the user can retry; it is hidden only after a successful
                // install.
                try
                {
                    ResourceLoader.InstallCurrentExecutable(_exePath);
                    _btnInstallApp.Visibility = Visibility.Collapsed;
                    MessageBox.Show(this, "O TalneTix foi instalado neste computador e um atalho foi criado na sua Área de Trabalho!", "TalneTix Instalado", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Não foi possível concluir a instalação: " + ex.Message, "TalneTix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            };
            toolbar.Children.Add(_btnInstallApp);

            // Account button (person icon) with active dot
            Grid accBtnGrid = new Grid();
            Button accBtn = MakeCircleIconButton("M12,12 C14.76,12 17,9.76 17,7 C17,4.24 14.76,2 12,2 C9.24,2 7,4.24 7,7 C7,9.76 9.24,12 12,12 Z M12,14.5 C8.33,14.5 2,16.34 2,20 L2,22 L22,22 L22,20 C22,16.34 15.67,14.5 12,14.5 Z", "Minha Conta e Meus Computadores");
            accBtn.Click += delegate
            {
                // The account button toggles: if the account view is already visible it returns
                // home, otherwise it opens the account view, which also refreshes its contents
                // through ShowView.
                ShowView(_accountView.Visibility == Visibility.Visible ? "home" : "account");
            };
            // This dot is shown only while logged in (set in RefreshAccountView). IsHitTestVisible
            // false lets clicks on the dot fall through to the button under it in the same grid
            // cell.
            _accountActiveDot = new Ellipse
            {
                Width = 10.0,
                Height = 10.0,
                Fill = BrandGreen,
                Stroke = SurfaceWhite,
                StrokeThickness = 2.0,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 2.0, 2.0, 0.0),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            accBtnGrid.Children.Add(accBtn);
            accBtnGrid.Children.Add(_accountActiveDot);
            accBtnGrid.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            toolbar.Children.Add(accBtnGrid);

            // Settings button (hamburger icon)
            Button settBtn = MakeCircleIconButton("M3,6 L21,6 M3,12 L21,12 M3,18 L21,18", "Configurações, Sessões e Opções Avançadas", isStroke: true);
            settBtn.Click += delegate
            {
                ShowView(_settingsView.Visibility == Visibility.Visible ? "home" : "settings");
            };
            toolbar.Children.Add(settBtn);

            Grid.SetColumn(toolbar, 2);
            headerGrid.Children.Add(toolbar);
            header.Child = headerGrid;

            // --- 🟡 Global Gate Banner (displayed below the top nav) ---
            _gateBanner = new Border
            {
                Background = WarnSoft,
                BorderBrush = WarnBdr,
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                Padding = new Thickness(26.0, 9.0, 22.0, 9.0),
                Visibility = Visibility.Collapsed
            };
            DockPanel.SetDock(_gateBanner, Dock.Top);

            DockPanel bannerDock = new DockPanel();
            _btnGateBannerAction = MakePillButton("Criar conta grátis →", BrandBlue, Brushes.White, 12.2, new Thickness(14.0, 5.0, 14.0, 5.0));
            _btnGateBannerAction.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
            _btnGateBannerAction.VerticalAlignment = VerticalAlignment.Center;
            // The handler is attached once. Behaviour changes only through
            // _gateBannerActionCallback, so the banner's action can be swapped without adding or
            // removing handlers.
            _btnGateBannerAction.Click += delegate
            {
                _gateBannerActionCallback?.Invoke();
            };
            // Docked right before the label is added, so the label is the last child and fills and
            // wraps in the remaining width.
            DockPanel.SetDock(_btnGateBannerAction, Dock.Right);

            _lblGateBannerText = new TextBlock
            {
                Text = "",
                FontSize = 12.8,
                FontWeight = FontWeights.SemiBold,
                Foreground = WarnAmber,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            bannerDock.Children.Add(_btnGateBannerAction);
            bannerDock.Children.Add(_lblGateBannerText);
            _gateBanner.Child = bannerDock;

            // --- 🔘 View Layers Container (Home, Account, Settings) ---
            Grid viewContainer = new Grid { Margin = new Thickness(26.0, 18.0, 26.0, 20.0) };
            // All three views share the single cell of viewContainer. Exactly one is meant to be
            // visible, and ShowView keeps that true for the three names it knows.
            _homeView = BuildHomeView();
            _accountView = BuildAccountView();
            _settingsView = BuildSettingsView();

            // Home is the starting view; the other two stay collapsed until ShowView selects them.
            _accountView.Visibility = Visibility.Collapsed;
            _settingsView.Visibility = Visibility.Collapsed;

            viewContainer.Children.Add(_homeView);
            viewContainer.Children.Add(_accountView);
            viewContainer.Children.Add(_settingsView);

            root.Children.Add(header);
            root.Children.Add(_gateBanner);
            root.Children.Add(viewContainer);
            Content = root;
        }

        /// <summary>
        /// Switches views by name. Any string other than home, account or settings collapses all
        /// three, leaving an empty area. Opening account or settings also refreshes that view, so
        /// its data is current each time it is shown.
        /// </summary>
        private void ShowView(string view)
        {
            _homeView.Visibility = view == "home" ? Visibility.Visible : Visibility.Collapsed;
            _accountView.Visibility = view == "account" ? Visibility.Visible : Visibility.Collapsed;
            _settingsView.Visibility = view == "settings" ? Visibility.Visible : Visibility.Collapsed;

            if (view == "account") RefreshAccountView();
            if (view == "settings") RefreshSettingsView();
        }

        // ──────────────────────────────────────────────────────────
        // 🏠 INITIAL HOME VIEW CONTENT
        // ──────────────────────────────────────────────────────────
        private Grid BuildHomeView()
        {
            // Three rows: the code card (Auto), a fixed 16-pixel gap, and the quick-connect and QR
            // row taking the remaining height.
            Grid mainGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(16.0) },
                    new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                }
            };

            // --- Card 1: Big Code Section (Centered, tighter vertical gaps!) ---
            Border myCodeCard = CreateCardBorder(new Thickness(24.0, 20.0, 24.0, 18.0));
            StackPanel codeStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            codeStack.Children.Add(new TextBlock
            {
                Text = "SEU CÓDIGO DESTE COMPUTADOR",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            });

            _codeCopyBox = new Border
            {
                Background = CanvasBg,
                BorderBrush = BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(14.0),
                Padding = new Thickness(28.0, 8.0, 28.0, 10.0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = "Clique para copiar seu código"
            };

            // The initial display comes from DeskId passed through FormatSpacedCode, for example a
            // 9-digit id shown as three groups of three. The label is not updated again in this
            // class, while clicking the box copies the raw DeskId, not the spaced text.
            _lblBigCode = new TextBlock
            {
                Text = FormatSpacedCode(_config.Data.DeskId),
                FontFamily = new FontFamily("Segoe UI, Inter"),
                FontSize = 40.0,
                FontWeight = FontWeights.ExtraBold,
                Foreground = BrandBlue,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _codeCopyBox.Child = _lblBigCode;

            // Hover swaps between the green and neutral brushes, and MouseLeave restores exactly
            // the values set at creation.
            _codeCopyBox.MouseEnter += delegate
            {
                _codeCopyBox.Background = BrandGreenSoft;
                _codeCopyBox.BorderBrush = BrandGreenBdr;
            };
            _codeCopyBox.MouseLeave += delegate
            {
                _codeCopyBox.Background = CanvasBg;
                _codeCopyBox.BorderBrush = BorderSubtle;
            };
            _codeCopyBox.MouseLeftButtonUp += delegate
            {
                CopyMyCodeToClipboard();
            };
            codeStack.Children.Add(_codeCopyBox);

            _lblCodeHint = new TextBlock
            {
                Text = "Toque ou clique nos números acima para copiar",
                FontSize = 12.5,
                Foreground = TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 8.0, 0.0, 12.0)
            };
            codeStack.Children.Add(_lblCodeHint);

            // Control toggle row
            WrapPanel toggleRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Starts from the saved setting. RefreshPasswordToggleUi also sets IsChecked, so the
            // box follows the config after the password dialog or later refreshes.
            _chkRequirePass = new CheckBox
            {
                Content = "Exigir senha para acessar este PC",
                IsChecked = _config.Data.RequireCustomPassword,
                Foreground = TextSecondary,
                FontSize = 13.0,
                FontWeight = FontWeights.Medium,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Each click saves the config immediately and calls PublishPresenceNow(true) so the
            // cloud side gets the new setting, then shows or hides the password controls to match.
            _chkRequirePass.Click += delegate
            {
                _config.Data.RequireCustomPassword = _chkRequirePass.IsChecked == true;
                _config.Save();
                _cloud.PublishPresenceNow(true); // broadcast update
                RefreshPasswordToggleUi();
            };
            toggleRow.Children.Add(_chkRequirePass);

            // Visible only while a password is required; RefreshPasswordToggleUi collapses the
            // label and the change button together.
            _pnlPasswordControls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14.0, 0.0, 0.0, 0.0), VerticalAlignment = VerticalAlignment.Center };
            _lblCurrentPass = new TextBlock
            {
                Text = "",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = BrandBlue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            Button changePassBtn = MakePillButton("Definir senha", SubtleBg, BrandBlue, 12.0, new Thickness(11.0, 4.0, 11.0, 4.0));
            changePassBtn.Click += delegate
            {
                ShowSetPasswordDialog();
            };
            _pnlPasswordControls.Children.Add(_lblCurrentPass);
            _pnlPasswordControls.Children.Add(changePassBtn);
            toggleRow.Children.Add(_pnlPasswordControls);

            codeStack.Children.Add(toggleRow);
            myCodeCard.Child = codeStack;
            Grid.SetRow(myCodeCard, 0);

            // --- Card 2 & Card 3 Row ---
            Grid row2Grid = new Grid();
            // The quick-connect card gets about 56 percent and the QR card about 44 percent of the
            // width left after the fixed 16-pixel middle column (1.12 and 0.88 out of 2.0 stars).
            row2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) });
            row2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16.0) });
            row2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.88, GridUnitType.Star) });

            // Card 2: Quick connect
            Border quickCard = CreateCardBorder(new Thickness(26.0, 24.0, 26.0, 22.0));
            StackPanel quickStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            quickStack.Children.Add(new TextBlock
            {
                Text = "Acessar outro computador",
                FontSize = 19.0,
                FontWeight = FontWeights.Bold,
                Foreground = BrandBlue,
                Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
            });
            quickStack.Children.Add(new TextBlock
            {
                Text = "Digite o código de 9 dígitos exibido na tela de quem você quer acessar:",
                FontSize = 13.0,
                Foreground = TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 18.0)
            });

            // Actual code input (live-formats digits as user types, zero friction!)
            Border inputBorder = new Border
            {
                Background = CanvasBg,
                BorderBrush = BorderStrong,
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(12.0),
                Padding = new Thickness(14.0, 10.0, 14.0, 10.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 14.0)
            };
            _txtTargetCode = new TextBox
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0.0),
                FontSize = 22.0,
                FontWeight = FontWeights.Bold,
                Foreground = BrandBlue,
                TextAlignment = TextAlignment.Center,
                MaxLength = 11 // 9 digits plus 2 spaces formatted!
            };


            // Two TextChanged handlers are attached: this one rewrites the text into spaced
            // groups, and the later one toggles the placeholder. Both run on each change,
            // including the extra change raised by the rewrite.
            _txtTargetCode.TextChanged += FormatTargetCodeInput;
            // Enter starts a connection with the current text the same way the connect button
            // does, without account proof or password.
            _txtTargetCode.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Return) StartRemoteConnect(_txtTargetCode.Text, false);
            };
            // Create grid container for the target code input with placeholder
            Grid targetInputGrid = new Grid();

            // Soft placeholder textblock (visible light grey when empty!)
            TextBlock placeholder = new TextBlock
            {
                Text = "000 000 000",
                FontSize = 22.0,
                FontWeight = FontWeights.Bold,
                Foreground = BrushHex("#CBD5E1"), // light grey color
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            // The placeholder is shown only while the box is completely empty. A box holding only
            // characters that normalize away is rewritten to empty by the formatter, which shows
            // the placeholder again.
            _txtTargetCode.TextChanged += (sender, e) =>
            {
                placeholder.Visibility = string.IsNullOrEmpty(_txtTargetCode.Text) ? Visibility.Visible : Visibility.Collapsed;
            };

            // The placeholder goes in first so the transparent text box is drawn on top. The grey
            // text shows through the box, and its IsHitTestVisible false keeps clicks reaching the
            // box.
            targetInputGrid.Children.Add(placeholder);
            targetInputGrid.Children.Add(_txtTargetCode);

            inputBorder.Child = targetInputGrid;
            quickStack.Children.Add(inputBorder);

            // StartRemoteConnect disables this button while a request is in flight, so repeated
            // clicks cannot start parallel requests from the home card.
            _btnConnectRemote = MakePillButton("Conectar agora  →", BrandBlue, Brushes.White, 15.0, new Thickness(20.0, 13.0, 20.0, 13.0));
            _btnConnectRemote.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnConnectRemote.Click += delegate
            {
                StartRemoteConnect(_txtTargetCode.Text, false);
            };
            quickStack.Children.Add(_btnConnectRemote);

            _lblConnectStatus = new TextBlock
            {
                Text = "Se o outro PC não exigir senha, basta a pessoa clicar em Aceitar na tela dela.",
                FontSize = 12.2,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
            };
            quickStack.Children.Add(_lblConnectStatus);

            quickCard.Child = quickStack;
            Grid.SetColumn(quickCard, 0);

            // Card 3: Friendly QR code + simple link below!
            Border qrCard = CreateCardBorder(new Thickness(22.0, 18.0, 22.0, 16.0));
            StackPanel qrStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            qrStack.Children.Add(new TextBlock
            {
                Text = "Acesso por Link ou Celular",
                FontSize = 17.0,
                FontWeight = FontWeights.Bold,
                Foreground = BrandBlue,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            });

            Border qrImgFrame = new Border
            {
                Background = SurfaceWhite,
                BorderBrush = BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(14.0),
                Padding = new Thickness(8.0),
                Width = 148.0,
                Height = 148.0,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // NearestNeighbor scaling keeps the module edges sharp when the bitmap is stretched to
            // fit the 148-pixel frame minus its 8-pixel padding.
            _imgQrCode = new Image
            {
                Stretch = Stretch.Uniform
            };
            // Crisp and clear high resolution QR code drawing without any visual blur!
            RenderOptions.SetBitmapScalingMode(_imgQrCode, BitmapScalingMode.NearestNeighbor);
            qrImgFrame.Child = _imgQrCode;
            qrStack.Children.Add(qrImgFrame);

            // Hint text
            qrStack.Children.Add(new TextBlock
            {
                Text = "Aponte a câmera do celular ou mande o link abaixo — abre direto no navegador, sem instalar nada e sem limite de tempo.",
                FontSize = 11.8,
                Foreground = TextSecondary,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2.0, 9.0, 2.0, 9.0)
            });

            Button copyLinkBtn = MakePillButton("🔗 Copiar link de acesso direto", SubtleBg, BrandBlue, 12.2, new Thickness(15.0, 7.0, 15.0, 7.0));
            copyLinkBtn.HorizontalAlignment = HorizontalAlignment.Center;
            copyLinkBtn.ToolTip = "Copia um link sem limite de tempo para qualquer pessoa (ou você mesmo) abrir no navegador do celular ou PC";
            copyLinkBtn.Click += delegate
            {
                // The copied link uses the same route choice as the QR image (_qrUseGlobal), so
                // both always point to the same address. The feedback text is not cleared
                // afterwards.
                Clipboard.SetText(GetActivePairingUrl(_qrUseGlobal));
                _lblShareLinkFeedback.Text = "✓ Link permanente copiado! Envie no WhatsApp.";
            };
            qrStack.Children.Add(copyLinkBtn);

            _lblShareLinkFeedback = new TextBlock
            {
                Text = "",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrandGreen,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
            };
            qrStack.Children.Add(_lblShareLinkFeedback);

            qrCard.Child = qrStack;
            Grid.SetColumn(qrCard, 2);

            row2Grid.Children.Add(quickCard);
            row2Grid.Children.Add(qrCard);
            Grid.SetRow(row2Grid, 2);

            mainGrid.Children.Add(myCodeCard);
            mainGrid.Children.Add(row2Grid);
            return mainGrid;
        }

        // ──────────────────────────────────────────────────────────
        // 👤 MINHA CONTA FULL SCREEN VIEW
        // ──────────────────────────────────────────────────────────
        private Grid BuildAccountView()
        {
            // Like the settings view: a back button in the Auto row, a 14-pixel gap, and a page
            // card filling the rest.
            Grid wrapper = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(14.0) },
                    new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                }
            };

            Button backBtn = MakePillButton("← Voltar ao início", SubtleBg, BrandBlue, 13.0, new Thickness(14.0, 7.0, 14.0, 7.0));
            backBtn.HorizontalAlignment = HorizontalAlignment.Left;
            backBtn.Click += delegate { ShowView("home"); };
            Grid.SetRow(backBtn, 0);

            Border pageCard = CreateCardBorder(new Thickness(32.0, 28.0, 32.0, 28.0));
            Grid accGrid = new Grid();

            // --- 1. Logged Out Form ---
            _accLoggedOutPanel = new StackPanel { MaxWidth = 420.0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _accLoggedOutPanel.Children.Add(new TextBlock
            {
                Text = "Minha Conta TalneTix",
                FontSize = 22.0,
                FontWeight = FontWeights.ExtraBold,
                Foreground = BrandBlue,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            });
            _accLoggedOutPanel.Children.Add(new TextBlock
            {
                Text = "O TalneTix é 100% gratuito para contas cadastradas! Crie ou entre na sua conta grátis para liberar conexões neste PC e sincronizar seus computadores.",
                FontSize = 13.0,
                Foreground = TextSecondary,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 22.0)
            });

            _accLoggedOutPanel.Children.Add(MakeFieldLabel("Seu E-mail"));
            _txtAccEmail = MakeStyledTextBox();
            _accLoggedOutPanel.Children.Add(_txtAccEmail);

            _accLoggedOutPanel.Children.Add(MakeFieldLabel("Sua Senha (mínimo 6 caracteres)"));
            // A PasswordBox keeps the typed secret out of plain Text; SubmitAccountAuth reads it
            // through Password and clears it after a successful login or registration.
            _txtAccPass = new PasswordBox
            {
                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                FontSize = 14.0,
                Background = CanvasBg,
                BorderBrush = BorderStrong,
                BorderThickness = new Thickness(1.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 18.0)
            };
            _accLoggedOutPanel.Children.Add(_txtAccPass);

            Grid buttonGrid = new Grid();
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10.0) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            Button doLoginBtn = MakePillButton("Entrar", BrandBlue, Brushes.White, 14.0, new Thickness(16.0, 11.0, 16.0, 11.0));
            // Both buttons post the same email and password; the flag picks between LoginAccount
            // and RegisterAccount inside SubmitAccountAuth.
            doLoginBtn.Click += delegate { SubmitAccountAuth(false); };
            Grid.SetColumn(doLoginBtn, 0);

            Button doRegBtn = MakePillButton("Criar conta grátis", BrandGreen, Brushes.White, 14.0, new Thickness(16.0, 11.0, 16.0, 11.0));
            doRegBtn.Click += delegate { SubmitAccountAuth(true); };
            Grid.SetColumn(doRegBtn, 2);

            buttonGrid.Children.Add(doLoginBtn);
            buttonGrid.Children.Add(doRegBtn);
            _accLoggedOutPanel.Children.Add(buttonGrid);

            _lblAccAuthFeedback = new TextBlock
            {
                Text = "",
                FontSize = 12.5,
                Foreground = DangerRed,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
            };
            _accLoggedOutPanel.Children.Add(_lblAccAuthFeedback);

            // --- 2. Logged In Dashboard ---
            _accLoggedInPanel = new StackPanel { Visibility = Visibility.Collapsed };

            // User info header
            DockPanel logHeader = new DockPanel { Margin = new Thickness(0.0, 0.0, 0.0, 18.0) };
            // Placeholder text only; RefreshAccountView replaces it with the logged-in email every
            // time the account view is refreshed while logged in.
            _lblAccLoggedEmail = new TextBlock
            {
                Text = "🟢 Conectado",
                FontSize = 16.0,
                FontWeight = FontWeights.Bold,
                Foreground = BrandBlue,
                VerticalAlignment = VerticalAlignment.Center
            };
            StackPanel headerBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button refreshListBtn = MakePillButton("Atualizar lista", SubtleBg, BrandBlue, 12.5, new Thickness(12.0, 6.0, 12.0, 6.0));
            refreshListBtn.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            // Reloads the device list on demand. LoadAccountDevicesAsync returns at once when the
            // session is no longer logged in.
            refreshListBtn.Click += delegate { LoadAccountDevicesAsync(); };
            Button doLogoutBtn = MakePillButton("Sair da conta", SubtleBg, DangerRed, 12.5, new Thickness(12.0, 6.0, 12.0, 6.0));
            doLogoutBtn.Click += delegate
            {
                // Logout is followed by a direct refresh so the form swaps back immediately. A
                // later OnAccountStateChanged event, if the cloud service raises one, refreshes it
                // again.
                _cloud.LogoutAccount();
                RefreshAccountView();
            };
            headerBtns.Children.Add(refreshListBtn);
            headerBtns.Children.Add(doLogoutBtn);
            DockPanel.SetDock(headerBtns, Dock.Right);

            logHeader.Children.Add(headerBtns);
            logHeader.Children.Add(_lblAccLoggedEmail);
            _accLoggedInPanel.Children.Add(logHeader);

            // --- Premium Plan State Box ---
            Border planBox = new Border
            {
                Background = CanvasBg,
                BorderBrush = BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(13.0),
                Padding = new Thickness(16.0, 13.0, 16.0, 13.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 16.0)
            };
            StackPanel planStack = new StackPanel();

            // Buy Button placed TOP-RIGHT inside the plan box!
            DockPanel planDock = new DockPanel { Margin = new Thickness(0.0, 0.0, 0.0, 9.0) };
            // Hidden by default and shown only by RefreshPlanCardUi when the gate reports that a
            // license key is needed.
            _btnBuyLicense = MakePillButton("Adquirir Licença Anual ($15/ano) ↗", BrandGreen, Brushes.White, 11.8, new Thickness(12.0, 5.0, 12.0, 5.0));
            _btnBuyLicense.Visibility = Visibility.Collapsed;
            _btnBuyLicense.Click += delegate
            {
                try
                {
                    // Prefers the checkout URL supplied by the gate and falls back to a fixed link
                    // when there is no gate or its URL is empty. Any failure opening the browser
                    // is swallowed, so the click just does nothing visible.
                    string url = (LicenseGateService.Current != null && !string.IsNullOrEmpty(LicenseGateService.Current.CheckoutUrl))
                        ? LicenseGateService.Current.CheckoutUrl
                        : "https://store.example/#edicoes";
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { }
            };
            DockPanel.SetDock(_btnBuyLicense, Dock.Right);
            planDock.Children.Add(_btnBuyLicense);

            StackPanel planInfoStack = new StackPanel();
            _lblPlanBadge = new TextBlock { Text = "🟢 Plano Freemium Gratuito — Conta Verificada", FontSize = 13.8, FontWeight = FontWeights.Bold, Foreground = BrandGreen };
            _lblPlanSubInfo = new TextBlock { Text = "TalneTix v2.4.1 • Atualização automática verificada ativa", FontSize = 11.8, Foreground = TextMuted, Margin = new Thickness(0.0, 2.0, 0.0, 0.0) };
            planInfoStack.Children.Add(_lblPlanBadge);
            planInfoStack.Children.Add(_lblPlanSubInfo);
            planDock.Children.Add(planInfoStack);
            planStack.Children.Add(planDock);

            // License Key Activation inline
            DockPanel licDock = new DockPanel();
            _btnActivateLicense = MakePillButton("Ativar Chave", BrandBlue, Brushes.White, 12.5, new Thickness(16.0, 8.0, 16.0, 8.0));
            _btnActivateLicense.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
            _btnActivateLicense.Click += delegate { SubmitLicenseKeyAsync(); };
            DockPanel.SetDock(_btnActivateLicense, Dock.Right);

            Grid txtInputGrid = new Grid();
            // CharacterCasing.Upper converts typed letters to upper case as they are entered. The
            // box is pre-filled with the saved key, or empty when none is stored.
            _txtLicenseKey = new TextBox
            {
                Padding = new Thickness(11.0, 7.0, 11.0, 7.0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13.0,
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 29,
                Background = SurfaceWhite,
                BorderBrush = BorderStrong,
                BorderThickness = new Thickness(1.0),
                Text = _config.Data.LicenseKey ?? ""
            };

            // Visibility is computed here from the pre-filled text because the TextChanged handler
            // below is attached only afterwards and so does not fire for the initial value.
            TextBlock licPlaceholder = new TextBlock
            {
                Text = "Possui uma Chave Anual? Digite aqui: DXO-XXXX-XXXX-XXXX-XXXX",
                FontSize = 12.0,
                Foreground = BrushHex("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0),
                IsHitTestVisible = false,
                Visibility = string.IsNullOrEmpty(_txtLicenseKey.Text) ? Visibility.Visible : Visibility.Collapsed
            };
            _txtLicenseKey.TextChanged += (s, e) => { licPlaceholder.Visibility = string.IsNullOrEmpty(_txtLicenseKey.Text) ? Visibility.Visible : Visibility.Collapsed; };
            // Enter submits the key the same way the Activate button does.
            _txtLicenseKey.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) SubmitLicenseKeyAsync();
            };

            // Unlike the code input, the placeholder is added after the text box and is drawn on
            // top of it; IsHitTestVisible false lets clicks pass through to the box.
            txtInputGrid.Children.Add(_txtLicenseKey);
            txtInputGrid.Children.Add(licPlaceholder);

            licDock.Children.Add(_btnActivateLicense);
            licDock.Children.Add(txtInputGrid);
            planStack.Children.Add(licDock);

            // Collapsed until the first activation attempt; SubmitLicenseKeyAsync makes it visible
            // and it then stays visible with the last result.
            _lblLicenseFeedback = new TextBlock { Text = "", FontSize = 12.0, FontWeight = FontWeights.SemiBold, Foreground = BrandGreen, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 6.0, 0.0, 0.0), Visibility = Visibility.Collapsed };
            planStack.Children.Add(_lblLicenseFeedback);
            planBox.Child = planStack;
            _accLoggedInPanel.Children.Add(planBox);

            _accLoggedInPanel.Children.Add(new TextBlock
            {
                Text = "SEUS COMPUTADORES VINCULADOS",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = TextMuted,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            });

            // Caps the device list at 205 pixels and scrolls beyond that, so a long list does not
            // push the plan box out of the card.
            ScrollViewer scrollViewer = new ScrollViewer { MaxHeight = 205.0, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _myComputersStack = new StackPanel();
            scrollViewer.Content = _myComputersStack;
            _accLoggedInPanel.Children.Add(scrollViewer);

            accGrid.Children.Add(_accLoggedOutPanel);
            accGrid.Children.Add(_accLoggedInPanel);

            pageCard.Child = accGrid;
            Grid.SetRow(pageCard, 2);

            wrapper.Children.Add(backBtn);
            wrapper.Children.Add(pageCard);
            return wrapper;
        }

        // ──────────────────────────────────────────────────────────
        // ⚙️ CONFIGURAÇÕES FULL SCREEN VIEW
        // ──────────────────────────────────────────────────────────
        private Grid BuildSettingsView()
        {
            // The layout repeats the account view: a back button, a 14-pixel gap and a card
            // holding four tabs.
            Grid wrapper = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(14.0) },
                    new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                }
            };

            Button backBtn = MakePillButton("← Voltar ao início", SubtleBg, BrandBlue, 13.0, new Thickness(14.0, 7.0, 14.0, 7.0));
            backBtn.HorizontalAlignment = HorizontalAlignment.Left;
            backBtn.Click += delegate { ShowView("home"); };
            Grid.SetRow(backBtn, 0);

            Border pageCard = CreateCardBorder(new Thickness(20.0, 16.0, 20.0, 18.0));
            TabControl tabs = new TabControl
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0.0),
                FontSize = 13.0
            };

            // Tab 1: Geral
            TabItem tabGeral = new TabItem { Header = "  Geral e Permissões  " };
            StackPanel stackGeral = new StackPanel { Margin = new Thickness(12.0, 16.0, 12.0, 10.0) };
            stackGeral.Children.Add(new TextBlock { Text = "Preferências do Sistema", FontSize = 15.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, Margin = new Thickness(0.0, 0.0, 0.0, 10.0) });

            // These checkboxes take their values from the config only when the view is built.
            // RefreshSettingsView does not reload them, so they show unsaved edits until Save is
            // pressed.
            _chkSetAutoStart = MakeSettingsCheck("Iniciar o TalneTix automaticamente junto com o Windows", _config.IsAutoStartEnabled());
            _chkSetMinTray = MakeSettingsCheck("Continuar rodando perto do relógio (Bandeja) ao fechar a janela", _config.Data.MinimizeToTray);
            stackGeral.Children.Add(_chkSetAutoStart);
            stackGeral.Children.Add(_chkSetMinTray);

            stackGeral.Children.Add(new TextBlock { Text = "O que quem acessa este PC pode fazer", FontSize = 15.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, Margin = new Thickness(0.0, 16.0, 0.0, 10.0) });
            _chkSetInput = MakeSettingsCheck("Controlar Mouse, Touchpad e Teclado", _config.Data.AllowInput);
            _chkSetAudio = MakeSettingsCheck("Ouvir o áudio deste computador", _config.Data.AllowAudio);
            _chkSetFiles = MakeSettingsCheck("Enviar e baixar arquivos", _config.Data.AllowFiles);
            _chkSetClip = MakeSettingsCheck("Sincronizar área de transferência (Copiar e Colar)", _config.Data.AllowClipboard);
            stackGeral.Children.Add(_chkSetInput);
            stackGeral.Children.Add(_chkSetAudio);
            stackGeral.Children.Add(_chkSetFiles);
            stackGeral.Children.Add(_chkSetClip);

            Button applyGeralBtn = MakePillButton("Salvar preferências", BrandGreen, Brushes.White, 13.5, new Thickness(18.0, 9.0, 18.0, 9.0));
            applyGeralBtn.HorizontalAlignment = HorizontalAlignment.Left;
            applyGeralBtn.Margin = new Thickness(0.0, 16.0, 0.0, 0.0);
            // Nothing is applied as boxes are ticked; this click copies all five flags into the
            // config at once and saves them. Auto-start is passed separately to SetAutoStart,
            // after Save, along with the executable path.
            applyGeralBtn.Click += delegate
            {
                _config.Data.MinimizeToTray = _chkSetMinTray.IsChecked == true;
                _config.Data.AllowInput = _chkSetInput.IsChecked == true;
                _config.Data.AllowAudio = _chkSetAudio.IsChecked == true;
                _config.Data.AllowFiles = _chkSetFiles.IsChecked == true;
                _config.Data.AllowClipboard = _chkSetClip.IsChecked == true;
                _config.Save();
                _config.SetAutoStart(_chkSetAutoStart.IsChecked == true, _exePath);
                ShowTrayToast("Preferências salvas!");
            };
            stackGeral.Children.Add(applyGeralBtn);
            tabGeral.Content = stackGeral;

            // Tab 2: Sessões Ativas & Desconectar
            TabItem tabSessions = new TabItem { Header = "  Acessos Ativos  " };
            StackPanel stackSessions = new StackPanel { Margin = new Thickness(12.0, 16.0, 12.0, 10.0) };
            DockPanel dpSessions = new DockPanel { Margin = new Thickness(0.0, 0.0, 0.0, 12.0) };
            Button disconnectAllBtn = MakePillButton("Encerrar todos os acessos", DangerRed, Brushes.White, 12.0, new Thickness(14.0, 6.0, 14.0, 6.0));
            // Disconnects every session and then rebuilds the list so the empty-state message
            // appears at once.
            disconnectAllBtn.Click += delegate
            {
                _server.DisconnectAllSessions();
                RefreshSettingsView();
            };
            DockPanel.SetDock(disconnectAllBtn, Dock.Right);
            dpSessions.Children.Add(disconnectAllBtn);
            dpSessions.Children.Add(new TextBlock { Text = "Conectados a este computador agora:", FontSize = 15.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, VerticalAlignment = VerticalAlignment.Center });
            stackSessions.Children.Add(dpSessions);

            _activeSessionsStack = new StackPanel();
            stackSessions.Children.Add(_activeSessionsStack);
            tabSessions.Content = stackSessions;

            // Tab 3: Chat
            TabItem tabChat = new TabItem { Header = "  Chat  " };
            Grid gridChat = new Grid { Margin = new Thickness(12.0, 14.0, 12.0, 10.0) };
            gridChat.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            gridChat.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10.0) });
            gridChat.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _txtChatLog = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = CanvasBg,
                BorderBrush = BorderSubtle,
                Padding = new Thickness(10.0)
            };
            Grid.SetRow(_txtChatLog, 0);

            DockPanel dpSend = new DockPanel();
            Button sendBtn = MakePillButton("Enviar", BrandBlue, Brushes.White, 13.0, new Thickness(18.0, 8.0, 18.0, 8.0));
            sendBtn.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
            // The delegate reads _txtChatSend when it runs, so creating it before the field is
            // assigned a few lines below is fine. Blank or whitespace-only input is dropped. The
            // message is stored under the sender "PC"; the log box is written only by the
            // OnChatAdded handler in WireBackendEvents, not here.
            Action doChat = delegate
            {
                string txt = (_txtChatSend.Text ?? "").Trim();
                if (string.IsNullOrEmpty(txt)) return;
                _txtChatSend.Clear();
                _config.AddChat("PC", txt);
            };
            sendBtn.Click += delegate { doChat(); };
            DockPanel.SetDock(sendBtn, Dock.Right);
            _txtChatSend = MakeStyledTextBox();
            _txtChatSend.Margin = new Thickness(0.0);
            _txtChatSend.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Return) doChat();
            };
            dpSend.Children.Add(sendBtn);
            dpSend.Children.Add(_txtChatSend);
            Grid.SetRow(dpSend, 2);
            gridChat.Children.Add(_txtChatLog);
            gridChat.Children.Add(dpSend);
            tabChat.Content = gridChat;


            // Tab 4: Avançado (QR Code e Rede)
            TabItem tabAvancado = new TabItem { Header = "  Avançado  " };
            StackPanel stackAvancado = new StackPanel { Margin = new Thickness(12.0, 16.0, 12.0, 10.0) };
            stackAvancado.Children.Add(new TextBlock { Text = "Opções Avançadas de Rede e QR Code", FontSize = 15.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, Margin = new Thickness(0.0, 0.0, 0.0, 10.0) });

            // Unlike the general preferences, this choice applies at once: the click updates
            // _qrUseGlobal and re-renders the QR image. The copy-link button reads the same flag.
            _chkSetQrGlobal = MakeSettingsCheck("Usar rota de Internet Global (4G/5G + Wi-Fi) no QR Code do celular", _qrUseGlobal);
            _chkSetQrGlobal.Click += delegate
            {
                _qrUseGlobal = _chkSetQrGlobal.IsChecked == true;
                RefreshQrImage();
            };
            stackAvancado.Children.Add(_chkSetQrGlobal);

            // Initial text only; RefreshSettingsView rewrites it from _tunnel.StatusText each time
            // the settings view refreshes.
            _lblAdvRouteStatus = new TextBlock { Text = _tunnel.StatusText, FontFamily = new FontFamily("Consolas"), FontSize = 12.0, Foreground = TextSecondary, Margin = new Thickness(0.0, 8.0, 0.0, 12.0) };
            stackAvancado.Children.Add(_lblAdvRouteStatus);

            WrapPanel bRow = new WrapPanel { Margin = new Thickness(0.0, 0.0, 0.0, 16.0) };
            Button rotTokenBtn = MakePillButton("Invalidar link atual e gerar novo", SubtleBg, BrandBlue, 12.5, new Thickness(14.0, 7.0, 14.0, 7.0));
            rotTokenBtn.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
            rotTokenBtn.ToolTip = "O link e o QR Code não expiram sozinhos; clique aqui apenas se quiser cancelar um link enviado anteriormente";
            // After RotatePairCode, GetActivePairingUrl appends the new ActivePairCode, so the
            // re-rendered QR and any newly copied link carry the new code.
            rotTokenBtn.Click += delegate
            {
                _config.RotatePairCode();
                RefreshQrImage();
                ShowTrayToast("Link anterior invalidado e novo QR gerado!");
            };
            Button regTunBtn = MakePillButton("Reconectar rota global", SubtleBg, BrandBlue, 12.5, new Thickness(14.0, 7.0, 14.0, 7.0));
            regTunBtn.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
            // Stop then start, in that order. Status changes are expected through OnStatusChanged,
            // which re-renders the QR and refreshes live state.
            regTunBtn.Click += delegate
            {
                _tunnel.StopTunnel();
                _tunnel.StartTunnel();
            };
            Button adminFwBtn = MakePillButton("Reconfigurar Firewall", SubtleBg, BrandBlue, 12.5, new Thickness(14.0, 7.0, 14.0, 7.0));
            adminFwBtn.Click += delegate
            {
                // Passes both configured ports to FirewallHelper along with the executable path.
                FirewallHelper.RunElevatedFirewallSetup(_exePath, _config.Data.Port, _config.Data.DiscoveryPort);
            };
            bRow.Children.Add(rotTokenBtn);
            bRow.Children.Add(regTunBtn);
            bRow.Children.Add(adminFwBtn);
            stackAvancado.Children.Add(bRow);

            stackAvancado.Children.Add(new TextBlock { Text = "Histórico recente de eventos:", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = TextMuted, Margin = new Thickness(0.0, 0.0, 0.0, 6.0) });
            _lstSecurityLogs = new ListBox { Height = 140.0, Background = CanvasBg, BorderBrush = BorderSubtle, FontSize = 11.5 };
            stackAvancado.Children.Add(_lstSecurityLogs);
            tabAvancado.Content = stackAvancado;

            // Tab order as shown: general, active sessions, chat, advanced. The first tab is
            // selected when the view first appears.
            tabs.Items.Add(tabGeral);
            tabs.Items.Add(tabSessions);
            tabs.Items.Add(tabChat);
            tabs.Items.Add(tabAvancado);

            pageCard.Child = tabs;
            Grid.SetRow(pageCard, 2);

            wrapper.Children.Add(backBtn);
            wrapper.Children.Add(pageCard);
            return wrapper;
        }

        // ──────────────────────────────────────────────────────────
        // ⚙️ ACTION EVENTS & LOGIC
        // ──────────────────────────────────────────────────────────

        private void CopyMyCodeToClipboard()
        {
            // Copies the raw DeskId as stored, not the spaced form shown in the large label.
            Clipboard.SetText(_config.Data.DeskId);
            _lblCodeHint.Text = "✓ Código copiado! Envie para quem vai acessar.";
            _lblCodeHint.Foreground = BrandGreen;
            _lblCodeHint.FontWeight = FontWeights.Bold;

            // Stopping and replacing the previous timer means rapid repeated clicks restart the
            // 2.8-second countdown instead of stacking resets. The tick stops its own timer so the
            // reset runs once.
            _copyResetTimer?.Stop();
            _copyResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
            _copyResetTimer.Tick += delegate
            {
                _copyResetTimer.Stop();
                _lblCodeHint.Text = "Toque ou clique nos números acima para copiar";
                _lblCodeHint.Foreground = TextMuted;
                _lblCodeHint.FontWeight = FontWeights.Normal;
            };
            _copyResetTimer.Start();
        }

        /// <summary>
        /// Syncs the checkbox, the visibility of the password controls and the hint label from the
        /// config. Setting IsChecked from code does not raise the checkbox's Click handler, so this
        /// does not save or publish again.
        /// </summary>
        private void RefreshPasswordToggleUi()
        {
            bool passwordRequired = _config.Data.RequireCustomPassword;
            _chkRequirePass.IsChecked = passwordRequired;
            _pnlPasswordControls.Visibility = passwordRequired ? Visibility.Visible : Visibility.Collapsed;
            _lblCurrentPass.Text = "Senha: " + _config.Data.DisplayPinHint;
        }

        // Live-formatting of the target code input (strips non-digits)
        private void FormatTargetCodeInput(object sender, TextChangedEventArgs e)
        {
            // Auto-format remote TalneTix target codes as 3-3-3 digits (e.g. "123 456 789") as user types!
            string norm = CloudBrokerService.NormalizeDeskId(_txtTargetCode.Text);
            // Caps the input at 9 normalized characters. Together with the text box MaxLength,
            // pasted extra characters are cut off.
            if (norm.Length > 9) norm = norm.Substring(0, 9);

            // For example, a normalized value of 1234567 is formatted as "123 456 7", and 12 stays
            // "12".
            string formatted = FormatSpacedCode(norm);
            // Assigning Text raises TextChanged again. On that second pass the text already equals
            // its formatted form, so the guard stops the recursion. Moving the caret to the end
            // keeps typing appending after the reformat.
            if (_txtTargetCode.Text != formatted)
            {
                _txtTargetCode.Text = formatted;
                _txtTargetCode.CaretIndex = formatted.Length;
            }
        }

        /// <summary>
        /// Async void so it can be started from event handlers. The cloud request runs on a worker
        /// thread and the continuation returns to the UI thread, so the label and button can be
        /// updated after the await. Codes of fewer than 6 normalized characters are rejected before
        /// any network call.
        /// </summary>
        private async void StartRemoteConnect(string targetCode, bool useAccountProof, string password = "")
        {
            string normalizedCode = CloudBrokerService.NormalizeDeskId(targetCode);
            if (normalizedCode.Length < 6)
            {
                _lblConnectStatus.Foreground = DangerRed;
                _lblConnectStatus.Text = "Digite os 9 números do código TalneTix.";
                return;
            }

            // The button stays disabled only while the request runs and is re-enabled before any
            // result is handled, including errors.
            _btnConnectRemote.IsEnabled = false;
            _lblConnectStatus.Foreground = BrandBlue;
            // The waiting message depends on the request: account-proof connects, plain requests
            // waiting for the other side to click accept, and password attempts.
            _lblConnectStatus.Text = useAccountProof ? "Conectando ao seu computador..." : string.IsNullOrEmpty(password) ? "Solicitação enviada! Aguardando a pessoa clicar em Aceitar na tela dela..." : "Validando senha e iniciando conexão...";

            OutgoingConnectResult result = await System.Threading.Tasks.Task.Run(() => _cloud.RequestRemoteSession(normalizedCode, useAccountProof, password));
            _btnConnectRemote.IsEnabled = true;

            // CASE: Host requires password / custom PIN!
            if (!result.Ok && result.NeedsPassword)
            {
                // When the host reports that it needs a password, the user is prompted. The host
                // name from the result is shown if present, otherwise the returned desk id or,
                // failing that, the spaced form of the typed code.
                string promptedPw = ShowPasswordPromptPopup(result.HostName, result.DeskId ?? FormatSpacedCode(normalizedCode));
                if (!string.IsNullOrEmpty(promptedPw))
                {
                    // The retry is a new call with the typed password and useAccountProof false,
                    // so it goes through the same validation, button disabling and result
                    // handling. A null or empty entry, from Cancel or from closing the dialog,
                    // ends with a cancelled message instead.
                    StartRemoteConnect(normalizedCode, false, promptedPw);
                }
                else
                {
                    _lblConnectStatus.Foreground = TextMuted;
                    _lblConnectStatus.Text = "Conexão cancelada.";
                }
                return;
            }

            // Any other failure shows the service's error text as is, in red.
            if (!result.Ok)
            {
                _lblConnectStatus.Foreground = DangerRed;
                _lblConnectStatus.Text = result.Error;
                return;
            }

            _lblConnectStatus.Foreground = BrandGreen;
            _lblConnectStatus.Text = "✓ Conectado a " + result.HostName + "!";
            // On success, a separate viewer form is opened with the best base URL, the ticket, the
            // host name and the desk id from the result; this window stays open.
            RemoteViewerForm viewer = new RemoteViewerForm(result.BestBaseUrl, result.Ticket, result.HostName, result.DeskId);
            viewer.Show();
        }

        /// <summary>
        /// Modal prompt owned by this window. It returns the typed password only when closed
        /// through Entrar; Cancel or closing the window returns null, which the caller treats as a
        /// cancelled connection.
        /// </summary>
        private string ShowPasswordPromptPopup(string remoteName, string remoteCode)
        {
            Window dlg = new Window
            {
                Title = "Senha necessária",
                Width = 390.0,
                Height = 250.0,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = SurfaceWhite,
                FontFamily = FontFamily
            };

            StackPanel stack = new StackPanel { Margin = new Thickness(26.0, 22.0, 26.0, 20.0) };
            stack.Children.Add(new TextBlock { Text = "🔒 Este computador exige senha", FontSize = 17.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, Margin = new Thickness(0.0, 0.0, 0.0, 6.0) });
            stack.Children.Add(new TextBlock { Text = "Digite a senha de acesso configurada em " + (string.IsNullOrEmpty(remoteName) ? remoteCode : remoteName) + ":", FontSize = 13.0, Foreground = TextSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 0.0, 0.0, 14.0) });

            PasswordBox pb = new PasswordBox { Padding = new Thickness(12.0, 10.0, 12.0, 10.0), FontSize = 15.0, Background = CanvasBg, BorderBrush = BorderStrong, BorderThickness = new Thickness(1.2), Margin = new Thickness(0.0, 0.0, 0.0, 18.0) };
            stack.Children.Add(pb);

            StackPanel btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = MakePillButton("Cancelar", SubtleBg, TextSecondary, 13.0, new Thickness(16.0, 8.0, 16.0, 8.0));
            cancel.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            cancel.Click += delegate { dlg.DialogResult = false; dlg.Close(); };
            Button ok = MakePillButton("Entrar", BrandBlue, Brushes.White, 13.0, new Thickness(20.0, 8.0, 20.0, 8.0));
            // IsDefault lets Enter in the password box press Entrar.
            ok.IsDefault = true;
            ok.Click += delegate { dlg.DialogResult = true; dlg.Close(); };
            btns.Children.Add(cancel);
            btns.Children.Add(ok);
            stack.Children.Add(btns);
            dlg.Content = stack;

            // Focus is set on Loaded because the box can take keyboard focus only once the dialog
            // is shown.
            dlg.Loaded += (s, e) => pb.Focus();
            bool? r = dlg.ShowDialog();
            return r == true ? pb.Password : null;
        }

        /// <summary>
        /// Modal dialog pre-filled with the current DisplayPinHint and fully selected, so typing
        /// replaces it.
        /// </summary>
        private void ShowSetPasswordDialog()
        {
            Window dlg = new Window { Title = "Definir senha deste PC", Width = 390.0, Height = 235.0, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize, Background = SurfaceWhite, FontFamily = FontFamily };
            StackPanel stack = new StackPanel { Margin = new Thickness(26.0, 22.0, 26.0, 20.0) };
            stack.Children.Add(new TextBlock { Text = "Definir senha de acesso", FontSize = 17.0, FontWeight = FontWeights.Bold, Foreground = BrandBlue, Margin = new Thickness(0.0, 0.0, 0.0, 6.0) });
            stack.Children.Add(new TextBlock { Text = "Escolha uma senha (mínimo 4 caracteres):", FontSize = 13.0, Foreground = TextSecondary, Margin = new Thickness(0.0, 0.0, 0.0, 12.0) });

            TextBox txt = MakeStyledTextBox();
            txt.Text = _config.Data.DisplayPinHint;
            stack.Children.Add(txt);

            StackPanel btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = MakePillButton("Cancelar", SubtleBg, TextSecondary, 13.0, new Thickness(16.0, 8.0, 16.0, 8.0));
            cancel.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            cancel.Click += delegate { dlg.Close(); };
            Button ok = MakePillButton("Salvar senha", BrandGreen, Brushes.White, 13.0, new Thickness(18.0, 8.0, 18.0, 8.0));
            ok.IsDefault = true;
            // SetPassword is called with true as its second argument. If it throws, its message is
            // shown over the dialog and the dialog stays open so the user can correct the entry;
            // the toggle UI refreshes only on success.
            ok.Click += delegate
            {
                try
                {
                    _config.SetPassword(txt.Text, true);
                    RefreshPasswordToggleUi();
                    dlg.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dlg, ex.Message, "TalneTix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            };
            btns.Children.Add(cancel);
            btns.Children.Add(ok);
            stack.Children.Add(btns);
            dlg.Content = stack;

            dlg.Loaded += (s, e) => { txt.Focus(); txt.SelectAll(); };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Called by the server and cloud approval callbacks, which may run off the UI thread.
        /// Dispatcher.Invoke runs the dialog on the window thread and blocks the caller until it
        /// closes, so the returned bool is the user's actual answer. Closing the dialog without
        /// choosing leaves accepted false, which counts as a refusal.
        /// </summary>
        private bool ShowFriendlyIncomingRequestDialog(string requesterName, string subDetail)
        {
            bool accepted = false;
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Failure to play the system sound is ignored so the request dialog still
                    // appears.
                    System.Media.SystemSounds.Asterisk.Play();
                }
                catch { }

                // The window is shown and activated first, since the dialog is owned by it and
                // centers on it even if it was hidden in the tray.
                RestoreWindow();

                // Topmost keeps the request above other applications so it is not missed behind
                // them.
                Window dlg = new Window { Title = "Solicitação de Acesso — TalneTix", Width = 430.0, Height = 250.0, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize, Topmost = true, Background = SurfaceWhite, FontFamily = FontFamily };
                StackPanel stack = new StackPanel { Margin = new Thickness(28.0, 24.0, 28.0, 22.0) };
                stack.Children.Add(new TextBlock { Text = "Pedido de acesso remoto", FontSize = 19.0, FontWeight = FontWeights.ExtraBold, Foreground = BrandBlue, Margin = new Thickness(0.0, 0.0, 0.0, 8.0) });
                stack.Children.Add(new TextBlock { Text = requesterName + " (" + subDetail + ") está pedindo permissão para ver e controlar a tela deste computador.", FontSize = 13.5, Foreground = TextSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0.0, 0.0, 0.0, 24.0) });

                Grid btnsGrid = new Grid();
                btnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                btnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12.0) });
                btnsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

                Button reject = MakePillButton("Recusar", SubtleBg, DangerRed, 14.0, new Thickness(16.0, 11.0, 16.0, 11.0));
                // Both buttons just record the answer and close; the result is read after
                // ShowDialog returns inside the same Invoke.
                reject.Click += delegate { accepted = false; dlg.Close(); };
                Grid.SetColumn(reject, 0);

                Button approve = MakePillButton("✓ Aceitar acesso", BrandGreen, Brushes.White, 14.0, new Thickness(16.0, 11.0, 16.0, 11.0));
                approve.Click += delegate { accepted = true; dlg.Close(); };
                Grid.SetColumn(approve, 2);

                btnsGrid.Children.Add(reject);
                btnsGrid.Children.Add(approve);
                stack.Children.Add(btnsGrid);

                dlg.Content = stack;
                dlg.ShowDialog();
            });
            return accepted;
        }

        // Account Actions (register or log in)
        private async void SubmitAccountAuth(bool isRegister)
        {
            // The email is trimmed but the password is sent exactly as typed.
            string email = (_txtAccEmail.Text ?? "").Trim();
            string pass = _txtAccPass.Password ?? "";
            _lblAccAuthFeedback.Foreground = BrandBlue;
            _lblAccAuthFeedback.Text = isRegister ? "Criando sua conta..." : "Entrando...";
            string err = "";
            // The service call, which reports its error through an out parameter, runs on a worker
            // thread. Err is a captured local, so its value is readable here after the await.
            bool ok = await System.Threading.Tasks.Task.Run(() => isRegister
                ? _cloud.RegisterAccount(email, pass, out err)
                : _cloud.LoginAccount(email, pass, out err));
            // On failure the message stays and the password box is not cleared, so the user can
            // correct and resubmit.
            if (!ok)
            {
                _lblAccAuthFeedback.Foreground = DangerRed;
                _lblAccAuthFeedback.Text = err;
                return;
            }
            // On success the password is cleared and both the account view and the header status
            // are refreshed, since being logged in changes the banner.
            _txtAccPass.Clear();
            _lblAccAuthFeedback.Text = "";
            RefreshAccountView();
            RefreshLiveState();
        }

        private async void SubmitLicenseKeyAsync()
        {
            // With no license gate present the call returns without any feedback.
            if (LicenseGateService.Current == null) return;
            string rawKey = (_txtLicenseKey.Text ?? "").Trim();
            _btnActivateLicense.IsEnabled = false;
            _lblLicenseFeedback.Visibility = Visibility.Visible;
            _lblLicenseFeedback.Foreground = BrandBlue;
            _lblLicenseFeedback.Text = "Validando chave criptográfica no servidor TalneTix...";
            string msg = "";
            // Activation runs on a worker thread. The result message from the gate is shown with a
            // check mark or a cross, green or red, and the button is re-enabled in both cases.
            bool ok = await System.Threading.Tasks.Task.Run(() => LicenseGateService.Current.ActivateLicenseKey(rawKey, out msg));
            _btnActivateLicense.IsEnabled = true;
            _lblLicenseFeedback.Foreground = ok ? BrandGreen : DangerRed;
            _lblLicenseFeedback.Text = (ok ? "✓ " : "✕ ") + msg;
            // Both refreshes run whatever the outcome, since a failed activation can also change
            // the gate state shown in the plan card and the banner.
            RefreshAccountView();
            RefreshLiveState();
        }


        // Dynamic Account Page State
        private void RefreshAccountView()
        {
            // Toggles the header dot and swaps the logged-out and logged-in panels. The plan card
            // and the device list are refreshed only while logged in; when logged out, their old
            // contents stay hidden and untouched.
            bool loggedIn = _cloud.IsLoggedIn;
            _accountActiveDot.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            _accLoggedOutPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            _accLoggedInPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;

            if (loggedIn)
            {
                _lblAccLoggedEmail.Text = "● " + _cloud.LoggedEmail;
                RefreshPlanCardUi();
                // Runs in the background; RefreshAccountView returns before the list is rebuilt.
                LoadAccountDevicesAsync();
            }
        }

        private void RefreshPlanCardUi()
        {
            // With no gate the plan card keeps whatever text it last showed.
            LicenseGateService gate = LicenseGateService.Current;
            if (gate == null) return;
            // The checks are ordered: an active paid status wins, then needing a key, then
            // discontinued, otherwise the free plan. Only the needs-key state shows the buy
            // button.
            if (string.Equals(gate.CurrentStatus, "ACTIVE_PRO", StringComparison.OrdinalIgnoreCase))
            {
                string expiryStr;
                // A zero or negative expiry is shown as a lifetime license instead of being
                // converted.
                if (gate.LicenseExpiresAtUnix <= 0)
                {
                    expiryStr = "Vitalícia";
                }
                else
                {
                    // A positive expiry is read as Unix seconds, converted to local time and
                    // formatted day/month/year.
                    DateTimeOffset dto = DateTimeOffset.FromUnixTimeSeconds(gate.LicenseExpiresAtUnix);
                    dto = dto.ToLocalTime();
                    expiryStr = dto.ToString("dd/MM/yyyy");
                }
                _lblPlanBadge.Text = "⭐ Licença TalneTix Pro Anual — Ativa até " + expiryStr;
                _lblPlanBadge.Foreground = BrandGreen;
                _btnBuyLicense.Visibility = Visibility.Collapsed;
            }
            else if (gate.NeedsLicenseKey)
            {
                // The only branch that makes the buy button visible; every other branch collapses
                // it.
                _lblPlanBadge.Text = "🔑 Licença Anual Necessária ($15/ano) — Ative sua chave abaixo";
                _lblPlanBadge.Foreground = WarnAmber;
                _btnBuyLicense.Visibility = Visibility.Visible;
            }
            else if (gate.IsDiscontinued)
            {
                // The target version comes from the gate's LatestVersion as is.
                _lblPlanBadge.Text = "⚠️ Versão v2.4.1 descontinuada — Atualizando para v" + gate.LatestVersion;
                _lblPlanBadge.Foreground = DangerRed;
                _btnBuyLicense.Visibility = Visibility.Collapsed;
            }
            else
            {
                _lblPlanBadge.Text = "🟢 Plano Freemium Gratuito — Conta Verificada";
                _lblPlanBadge.Foreground = BrandGreen;
                _btnBuyLicense.Visibility = Visibility.Collapsed;
            }
            _lblPlanSubInfo.Text = "TalneTix v2.4.1 • Atualização automática assinada ativa";
        }

        /// <summary>
        /// Async void, started from refresh and button handlers without waiting. Each call clears
        /// and rebuilds the whole list, so two overlapping calls leave the result of whichever
        /// finishes last.
        /// </summary>
        private async void LoadAccountDevicesAsync()
        {
            if (!_cloud.IsLoggedIn) return;
            System.Collections.Generic.List<CloudDeviceItem> devs = await System.Threading.Tasks.Task.Run(() => _cloud.FetchMyAccountDevices());
            Dispatcher.Invoke(() =>
            {
                _myComputersStack.Children.Clear();
                // A null list is treated as a loading failure and shows a retry message instead of
                // an empty list.
                if (devs == null)
                {
                    _myComputersStack.Children.Add(new TextBlock { Text = "Não foi possível carregar seus computadores. Verifique a conexão e tente novamente.", FontSize = 13.0, Foreground = TextMuted, TextWrapping = TextWrapping.Wrap });
                    return;
                }
                // The local id is normalized with the same function the list is compared against,
                // so formatting differences in DeskId do not stop this PC from being recognized.
                string mine = CloudBrokerService.NormalizeDeskId(_config.Data.DeskId);
                foreach (CloudDeviceItem d in devs)
                {
                    // The row for this PC gets a badge instead of a connect button, so the user
                    // cannot connect to their own machine from the list.
                    bool isMe = d.NormId == mine;
                    Border rowBorder = new Border
                    {
                        Background = CanvasBg,
                        BorderBrush = d.IsOnline ? BrandGreenBdr : BorderSubtle,
                        BorderThickness = new Thickness(1.0),
                        CornerRadius = new CornerRadius(12.0),
                        Padding = new Thickness(16.0, 12.0, 16.0, 12.0),
                        Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
                    };
                    DockPanel rowDock = new DockPanel();

                    if (!isMe)
                    {
                        // Offline devices get a disabled grey button; the disabled trigger in
                        // MakePillButton dims it further.
                        Button connBtn = MakePillButton(d.IsOnline ? "Conectar" : "Offline", d.IsOnline ? BrandBlue : BorderStrong, Brushes.White, 12.5, new Thickness(16.0, 7.0, 16.0, 7.0));
                        connBtn.IsEnabled = d.IsOnline;
                        connBtn.VerticalAlignment = VerticalAlignment.Center;
                        // Since C# 5 each foreach iteration has its own d, so every button
                        // connects to its own device. The view returns home first so the
                        // connection status label is visible, and the request uses account proof
                        // instead of a password prompt.
                        connBtn.Click += delegate
                        {
                            ShowView("home");
                            StartRemoteConnect(d.DeskId, true);
                        };
                        DockPanel.SetDock(connBtn, Dock.Right);
                        rowDock.Children.Add(connBtn);
                    }
                    else
                    {
                        Border thisBadge = new Border { Background = SubtleBg, CornerRadius = new CornerRadius(99.0), Padding = new Thickness(10.0, 4.0, 10.0, 4.0), VerticalAlignment = VerticalAlignment.Center };
                        thisBadge.Child = new TextBlock { Text = "Este PC", FontSize = 11.5, Foreground = TextSecondary, FontWeight = FontWeights.SemiBold };
                        DockPanel.SetDock(thisBadge, Dock.Right);
                        rowDock.Children.Add(thisBadge);
                    }

                    StackPanel infoStack = new StackPanel();
                    infoStack.Children.Add(new TextBlock { Text = (d.IsOnline ? "🟢 " : "⚪ ") + d.Name, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = TextPrimary });
                    // The second line shows the desk id plus the GPU name, or the OS when no GPU
                    // name is given.
                    infoStack.Children.Add(new TextBlock { Text = d.DeskId + "  •  " + (string.IsNullOrEmpty(d.Gpu) ? d.Os : d.Gpu), FontSize = 12.0, Foreground = TextMuted, Margin = new Thickness(0.0, 2.0, 0.0, 0.0) });
                    rowDock.Children.Add(infoStack);

                    rowBorder.Child = rowDock;
                    _myComputersStack.Children.Add(rowBorder);
                }
            });
        }

        // Refresh Settings view active connections & logs
        private void RefreshSettingsView()
        {
            // Rebuilds the route status, the session list and the event log from scratch.
            // RefreshLiveState calls it every two seconds while the settings view is visible, so
            // any scroll position or selection in these lists is reset.
            _lblAdvRouteStatus.Text = _tunnel.StatusText;

            _activeSessionsStack.Children.Clear();
            // With no sessions a single message row is shown instead of an empty panel.
            if (_server.Sessions.IsEmpty)
            {
                _activeSessionsStack.Children.Add(new TextBlock
                {
                    Text = "Nenhum acesso externo conectado neste momento.",
                    FontSize = 13.0,
                    Foreground = TextMuted,
                    Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
                });
            }
            else
            {
                foreach (var kv in _server.Sessions)
                {
                    ConnectedSession sess = kv.Value;
                    Border sessBorder = new Border
                    {
                        Background = CanvasBg,
                        BorderBrush = BorderSubtle,
                        BorderThickness = new Thickness(1.0),
                        CornerRadius = new CornerRadius(10.0),
                        Padding = new Thickness(14.0, 10.0, 14.0, 10.0),
                        Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
                    };
                    DockPanel sessDock = new DockPanel();
                    Button discBtn = MakePillButton("Desconectar", DangerRed, Brushes.White, 12.0, new Thickness(12.0, 5.0, 12.0, 5.0));
                    // The id is copied into a local so each Disconnect button keeps its own
                    // session id; the list is rebuilt right after disconnecting.
                    string sid = sess.SessionId;
                    discBtn.Click += delegate
                    {
                        _server.DisconnectSession(sid);
                        RefreshSettingsView();
                    };
                    DockPanel.SetDock(discBtn, Dock.Right);
                    sessDock.Children.Add(discBtn);
                    sessDock.Children.Add(new TextBlock
                    {
                        Text = "🟢 " + sess.DeviceName + "  •  " + sess.FpsSent.ToString("0") + " FPS  •  Início " + sess.ConnectedAt.ToString("HH:mm"),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = TextPrimary,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    sessBorder.Child = sessDock;
                    _activeSessionsStack.Children.Add(sessBorder);
                }
            }

            _lstSecurityLogs.Items.Clear();
            // The list object itself is locked while it is read, so other code that locks the same
            // object cannot change it during the loop.
            lock (_config.AuditLogs)
            {
                // Iterates from the last index down, so the most recently appended entry appears
                // first.
                for (int i = _config.AuditLogs.Count - 1; i >= 0; i--)
                {
                    AuditEntry le = _config.AuditLogs[i];
                    _lstSecurityLogs.Items.Add("[" + le.Time + "] " + le.Message);
                }
            }
        }

        private string GetActivePairingUrl(bool preferGlobal)
        {
            // Uses the tunnel's public URL only when the global route is preferred and one exists;
            // otherwise it builds a local http address from the first local IPv4 address and the
            // configured port.
            string baseUrl = (preferGlobal && !string.IsNullOrEmpty(_tunnel.PublicUrl))
                ? _tunnel.PublicUrl
                : "http://" + ConfigManager.GetLocalIpv4Addresses()[0] + ":" + _config.Data.Port;
            // The active pair code is added as the pair query parameter, so rotating the code
            // changes every URL built after that.
            return baseUrl + "/?pair=" + _config.ActivePairCode;
        }

        private void RefreshQrImage()
        {
            try
            {
                // Renders the URL to a System.Drawing bitmap and re-encodes it as PNG in memory so
                // WPF can load it. Any failure is swallowed and the previous image stays on
                // screen.
                using (System.Drawing.Bitmap bmp = QrCodeGenerator.RenderBitmap(GetActivePairingUrl(_qrUseGlobal), 7, 2))
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    BitmapImage bimg = new BitmapImage();
                    bimg.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays valid
                    // after the using block disposes the stream. Freeze makes it read-only and
                    // usable across threads.
                    bimg.CacheOption = BitmapCacheOption.OnLoad;
                    bimg.StreamSource = ms;
                    bimg.EndInit();
                    bimg.Freeze();
                    _imgQrCode.Source = bimg;
                }
            }
            catch { }
        }

        private void BuildSystemTray()
        {
            // Tray actions go through Dispatcher.Invoke so the WPF window and clipboard are always
            // touched on the window's thread.
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Abrir TalneTix", null, delegate { Dispatcher.Invoke(RestoreWindow); });
            // The menu label and the icon tooltip include the DeskId as it was when the tray was
            // built; the clipboard action itself reads the current value when clicked.
            menu.Items.Add("Copiar meu código (" + _config.Data.DeskId + ")", null, delegate { Dispatcher.Invoke(() => Clipboard.SetText(_config.Data.DeskId)); });
            menu.Items.Add("Encerrar acessos ativos", null, delegate { _server.DisconnectAllSessions(); });
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // _reallyExit is set before Close so the Closing handler lets the window close instead
            // of hiding it to the tray.
            menu.Items.Add("Sair completamente", null, delegate { _reallyExit = true; Dispatcher.Invoke(Close); });

            _trayIcon = new NotifyIconWinForms { Icon = DashboardForm.CreateBrandIcon(), Text = "TalneTix — Código: " + _config.Data.DeskId, ContextMenuStrip = menu, Visible = true };
            _trayIcon.DoubleClick += delegate { Dispatcher.Invoke(RestoreWindow); };
        }

        private void WireBackendEvents()
        {
            // Backend events use BeginInvoke so the raising thread does not wait for the UI
            // refresh.
            _server.OnSessionsChanged += delegate { Dispatcher.BeginInvoke(new Action(() => RefreshLiveState())); };
            // Assigned, not added, so this window's approval dialog becomes the single handler and
            // its bool return value is the answer the server receives. The IP argument is not
            // shown; the dialog always describes the source as browser or local network.
            _server.OnApprovalRequested = (devName, ip) =>
                ShowFriendlyIncomingRequestDialog(devName, "Navegador / Rede Local");
            // Same approval dialog for requests by code; the caller's id is shown when present,
            // otherwise a generic code label.
            _cloud.OnRemoteCodeRequest = (fromName, fromId) =>
                ShowFriendlyIncomingRequestDialog(fromName, string.IsNullOrEmpty(fromId) ? "Código TalneTix" : "Código " + fromId);
            _cloud.OnAccountStateChanged += delegate
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshAccountView();
                    RefreshLiveState();
                }));
            };
            // Gate and updater events are wired only if those services exist when the window is
            // built; a service created later is not subscribed.
            if (LicenseGateService.Current != null)
            {
                LicenseGateService.Current.OnGateStateChanged += delegate
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RefreshAccountView();
                        RefreshLiveState();
                    }));
                };
            }
            if (AutoUpdaterService.Current != null)
            {
                AutoUpdaterService.Current.OnUpdateReady += delegate(string ver, bool mandatory)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RefreshLiveState();
                        ShowTrayToast("Nova versão oficial TalneTix v" + ver + " pronta!");
                    }));
                };
            }
            // A tunnel status change can change the public URL, so the QR is re-rendered along
            // with the live state.
            _tunnel.OnStatusChanged += delegate { Dispatcher.BeginInvoke(new Action(() => { RefreshQrImage(); RefreshLiveState(); })); };
            _config.OnChatAdded += delegate (ChatMessage msg)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _txtChatLog.AppendText("[" + msg.Time + "] " + msg.Sender + ": " + msg.Text + Environment.NewLine);
                    // Messages sent from this window are stored with the sender "PC", so only
                    // messages from others raise a tray toast, while every message is appended to
                    // the log.
                    if (msg.Sender != "PC") ShowTrayToast("Mensagem de " + msg.Sender + ": " + msg.Text);
                }));
            };
            Closing += delegate (object s, CancelEventArgs e)
            {
                // With minimize-to-tray on, closing the window only hides it and removes the
                // taskbar button; only the tray exit item, which sets _reallyExit, gets past this
                // check.
                if (!_reallyExit && _config.Data.MinimizeToTray)
                {
                    e.Cancel = true;
                    Hide();
                    ShowInTaskbar = false;
                    ShowTrayToast("O TalneTix continua pronto perto do relógio.");
                    return;
                }
                // On a real close the session pill is closed and the tray icon hidden and
                // disposed, so neither stays on screen after the window is gone.
                if (_sessionPill != null && !_sessionPill.IsDisposed) _sessionPill.Close();
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            };
        }

        /// <summary>
        /// Reverses both ways of hiding: Show undoes Hide, ShowInTaskbar brings back the taskbar
        /// button, and a minimized window is restored to Normal before Activate brings it forward.
        /// </summary>
        private void RestoreWindow()
        {
            Show();
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Recomputes the header pill, the banner and the session pill from the current service
        /// state. It runs every two seconds from the timer and after backend events, so every
        /// branch sets all the values it uses.
        /// </summary>
        private void RefreshLiveState()
        {
            LicenseGateService gate = LicenseGateService.Current;
            AutoUpdaterService updater = AutoUpdaterService.Current;
            int sessions = _server.Sessions.Count;

            // The states are checked in priority order: discontinued version, then not logged in,
            // then license key needed, then normal. For example, a logged-out user on a
            // discontinued version sees only the discontinued banner.
            if (gate != null && gate.IsDiscontinued)
            {
                _statusPill.Background = DangerSoft;
                _statusPill.BorderBrush = DangerBdr;
                _statusDotText.Foreground = DangerRed;
                _statusDotText.Text = "● Versão descontinuada";

                _gateBanner.Background = DangerSoft;
                _gateBanner.BorderBrush = DangerBdr;
                _lblGateBannerText.Foreground = DangerRed;
                // The banner text and button label depend on whether an update is already staged:
                // if it is, it can be applied now; otherwise the gate's update URL is offered.
                _lblGateBannerText.Text = (updater != null && updater.IsUpdateReady)
                    ? "⚠️ Esta versão foi descontinuada. O TalneTix v" + updater.StagedVersion + " já foi baixado e será aplicado agora."
                    : "⚠️ Esta versão (v2.4.1) foi descontinuada. Baixando automaticamente o TalneTix v" + gate.LatestVersion + "...";
                _btnGateBannerAction.Content = (updater != null && updater.IsUpdateReady) ? "Atualizar agora" : "Baixar atualização";
                _btnGateBannerAction.Background = DangerRed;
                // The callback captures this pass's updater and gate but checks IsUpdateReady
                // again when clicked, so an update that finishes downloading before the click is
                // applied instead of opening the download link.
                _gateBannerActionCallback = () =>
                {
                    if (updater != null && updater.IsUpdateReady)
                    {
                        updater.ApplyUpdateAndRestart();
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo(gate.UpdateUrl) { UseShellExecute = true });
                    }
                };
                _gateBanner.Visibility = Visibility.Visible;
            }
            else if (!_cloud.IsLoggedIn)
            {
                // Logged out blocks the normal state even when no gate exists, and its banner
                // action opens the account view with focus on the email box.
                _statusPill.Background = WarnSoft;
                _statusPill.BorderBrush = WarnBdr;
                _statusDotText.Foreground = WarnAmber;
                _statusDotText.Text = "● Entre na conta grátis";

                _gateBanner.Background = WarnSoft;
                _gateBanner.BorderBrush = WarnBdr;
                _lblGateBannerText.Foreground = WarnAmber;
                _lblGateBannerText.Text = "👤 Conta gratuita obrigatória: Crie ou entre na sua conta TalneTix grátis para liberar conexões neste PC.";
                _btnGateBannerAction.Content = "Criar conta grátis / Entrar →";
                _btnGateBannerAction.Background = BrandBlue;
                _gateBannerActionCallback = () =>
                {
                    ShowView("account");
                    _txtAccEmail?.Focus();
                };
                _gateBanner.Visibility = Visibility.Visible;
            }
            else if (gate != null && gate.NeedsLicenseKey)
            {
                // Reached only when logged in; the action opens the account view with focus on the
                // license key box.
                _statusPill.Background = WarnSoft;
                _statusPill.BorderBrush = WarnBdr;
                _statusDotText.Foreground = WarnAmber;
                _statusDotText.Text = "● Licença anual pendente";

                _gateBanner.Background = WarnSoft;
                _gateBanner.BorderBrush = WarnBdr;
                _lblGateBannerText.Foreground = WarnAmber;
                _lblGateBannerText.Text = "🔑 Para continuar usando o TalneTix é necessária uma Licença Anual ($15/ano).";
                _btnGateBannerAction.Content = "Ativar Chave →";
                _btnGateBannerAction.Background = BrandBlue;
                _gateBannerActionCallback = () =>
                {
                    ShowView("account");
                    _txtLicenseKey?.Focus();
                };
                _gateBanner.Visibility = Visibility.Visible;
            }
            else
            {
                // Normal state: green pill. With active sessions it shows their count, for example
                // 1 gives the singular text and 3 gives "3 acessos em andamento". Otherwise it
                // says ready, or ready on the local network when the tunnel has no public URL.
                _statusPill.Background = BrandGreenSoft;
                _statusPill.BorderBrush = BrandGreenBdr;
                _statusDotText.Foreground = BrandGreen;
                if (sessions > 0)
                {
                    _statusDotText.Text = sessions == 1 ? "● 1 acesso em andamento" : "● " + sessions + " acessos em andamento";
                }
                else
                {
                    _statusDotText.Text = !string.IsNullOrEmpty(_tunnel.PublicUrl) ? "● Pronto para conectar" : "● Pronto na rede local";
                }

                // In the normal state the banner is shown only for a staged update, offering
                // restart-and-apply; otherwise it is collapsed.
                if (updater != null && updater.IsUpdateReady)
                {
                    _gateBanner.Background = BrandGreenSoft;
                    _gateBanner.BorderBrush = BrandGreenBdr;
                    _lblGateBannerText.Foreground = BrandGreen;
                    _lblGateBannerText.Text = "🔄 Nova versão oficial TalneTix v" + updater.StagedVersion + " baixada e verificada!";
                    _btnGateBannerAction.Content = "Reiniciar e atualizar";
                    _btnGateBannerAction.Background = BrandGreen;
                    _gateBannerActionCallback = () => updater.ApplyUpdateAndRestart();
                    _gateBanner.Visibility = Visibility.Visible;
                }
                else
                {
                    _gateBanner.Visibility = Visibility.Collapsed;
                }
            }

            // Keeps the open settings view current without a separate timer, rebuilding its lists
            // on each pass.
            if (_settingsView.Visibility == Visibility.Visible)
            {
                RefreshSettingsView();
            }

            // The pill appears only while sessions exist and the window is hidden or minimized. It
            // is created on demand, recreated after disposal, and its callbacks restore the window
            // or disconnect everything. Otherwise a visible pill is hidden, not disposed, so it
            // can be reused.
            if (sessions > 0 && (!IsVisible || WindowState == WindowState.Minimized))
            {
                if (_sessionPill == null || _sessionPill.IsDisposed)
                {
                    _sessionPill = new SessionPillForm(
                        () => Dispatcher.Invoke(RestoreWindow),
                        () => _server.DisconnectAllSessions());
                }
                _sessionPill.UpdateCount(sessions);
                if (!_sessionPill.Visible) _sessionPill.Show();
            }
            else if (_sessionPill != null && !_sessionPill.IsDisposed && _sessionPill.Visible)
            {
                _sessionPill.Hide();
            }
        }

        private void ShowTrayToast(string text)
        {
            try
            {
                _trayIcon.BalloonTipTitle = "TalneTix";
                _trayIcon.BalloonTipText = text;
                // The balloon is requested for 2200 milliseconds. Any exception from the tray icon
                // is swallowed, so a toast never interrupts the caller.
                _trayIcon.ShowBalloonTip(2200);
            }
            catch { }
        }

        // ──────────────────────────────────────────────────────────
        // 🎨 BEAUTIFUL HELPERS
        // ──────────────────────────────────────────────────────────
        private static Border CreateCardBorder(Thickness padding)
        {
            // Shared style for every card: white surface, subtle border, 18-pixel corners and a
            // very faint shadow. Only the padding varies per card.
            return new Border
            {
                Background = SurfaceWhite,
                BorderBrush = BorderSubtle,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(18.0),
                Padding = padding,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(15, 36, 58),
                    BlurRadius = 22.0,
                    ShadowDepth = 4.0,
                    Opacity = 0.05
                }
            };
        }

        /// <summary>
        /// Builds a button with its own template instead of the system look. Background and Padding
        /// are template-bound to the inner Border, so the values set on the button still control
        /// its colour and inner spacing.
        /// </summary>
        private static Button MakePillButton(string text, Brush bg, Brush fg, double fontSize, Thickness pad)
        {
            Button b = new Button()
            {
                Content = text,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                Background = bg,
                Padding = pad,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0.0)
            };
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "bdr";
            borderFactory.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(11.0));
            borderFactory.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));

            FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);

            // Hover lowers opacity to 0.9 and disabled to 0.55. The disabled trigger is added
            // later, and in WPF the later trigger wins when both apply, so a disabled button under
            // the mouse stays at 0.55.
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
            template.Triggers.Add(hoverTrigger);

            Trigger disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
            template.Triggers.Add(disabledTrigger);
            b.Template = template;

            return b;
        }

        /// <summary>
        /// Parses the given path markup into the icon geometry, scaled uniformly into 18 by 18
        /// pixels. Stroke mode draws lines with round caps; otherwise the shape is filled.
        /// </summary>
        private static Button MakeCircleIconButton(string svgPathData, string tooltip, bool isStroke = false)
        {
            System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(svgPathData),
                Width = 18.0,
                Height = 18.0,
                Stretch = Stretch.Uniform
            };
            if (isStroke)
            {
                path.Stroke = BrandBlue;
                path.StrokeThickness = 2.1;
                path.StrokeStartLineCap = PenLineCap.Round;
                path.StrokeEndLineCap = PenLineCap.Round;
            }
            else
            {
                path.Fill = BrandBlue;
            }

            Button b = new Button
            {
                Content = path,
                Width = 38.0,
                Height = 38.0,
                Background = SubtleBg,
                ToolTip = tooltip,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0.0)
            };
            FrameworkElementFactory bf = new FrameworkElementFactory(typeof(Border));
            bf.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
            // A corner radius larger than half the 38-pixel size is clamped by Border, so the
            // button renders as a full circle.
            bf.SetValue(Border.CornerRadiusProperty, new CornerRadius(99.0));

            FrameworkElementFactory cf = new FrameworkElementFactory(typeof(ContentPresenter));
            cf.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cf.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bf.AppendChild(cf);

            ControlTemplate tmpl = new ControlTemplate(typeof(Button)) { VisualTree = bf };
            Trigger ht = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // With no target name, this trigger sets the button's own Background; the inner Border
            // is template-bound to it, so hovering turns the circle green.
            ht.Setters.Add(new Setter(Button.BackgroundProperty, BrandGreenSoft));
            tmpl.Triggers.Add(ht);

            b.Template = tmpl;
            return b;
        }

        private static TextBlock MakeFieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextSecondary,
                Margin = new Thickness(0.0, 0.0, 0.0, 5.0)
            };
        }

        private static TextBox MakeStyledTextBox()
        {
            return new TextBox
            {
                Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
                FontSize = 14.0,
                Background = CanvasBg,
                BorderBrush = BorderStrong,
                BorderThickness = new Thickness(1.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 14.0)
            };
        }

        /// <summary>
        /// Shared look for settings checkboxes; the initial checked state comes from the caller.
        /// </summary>
        private static CheckBox MakeSettingsCheck(string label, bool isChecked)
        {
            return new CheckBox
            {
                Content = label,
                IsChecked = isChecked,
                FontSize = 13.2,
                Foreground = TextPrimary,
                Margin = new Thickness(0.0, 0.0, 0.0, 9.0),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Splits the normalized code into groups of three with single spaces. Lengths up to 3 are
        /// returned as they are, 4 to 6 give two groups, and anything longer puts all characters
        /// after the sixth in the third group, so an 11-character value ends in a group of five.
        /// </summary>
        private static string FormatSpacedCode(string raw)
        {
            string norm = CloudBrokerService.NormalizeDeskId(raw);
            if (norm.Length <= 3) return norm;
            if (norm.Length <= 6) return norm.Substring(0, 3) + " " + norm.Substring(3);
            return norm.Substring(0, 3) + " " + norm.Substring(3, 3) + " " + norm.Substring(6);
        }

        private static SolidColorBrush BrushHex(string hex)
        {
            // The string is parsed by WPF's BrushConverter, and the brush is frozen so the static
            // palette can be shared safely and cheaply by every control.
            SolidColorBrush b = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Returns null for a missing or empty resource and for any decoding failure, so callers
        /// only need a null check.
        /// </summary>
        private static BitmapImage LoadEmbeddedPng(string resName)
        {
            try
            {
                byte[] b = ResourceLoader.ReadEmbeddedBytes(resName);
                if (b == null || b.Length == 0) return null;
                using (MemoryStream ms = new MemoryStream(b))
                {
                    BitmapImage bimg = new BitmapImage();
                    bimg.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the using block disposes the memory stream.
                    bimg.CacheOption = BitmapCacheOption.OnLoad;
                    bimg.StreamSource = ms;
                    bimg.EndInit();
                    bimg.Freeze();
                    return bimg;
                }
            }
            catch { return null; }
        }

        // DEFINITIVE WPF BRUSH MODERN PALETTE
        private static readonly Brush CanvasBg = BrushHex("#F5F7FA");
        private static readonly Brush SurfaceWhite = BrushHex("#FFFFFF");
        private static readonly Brush SubtleBg = BrushHex("#EEF2F6");
        private static readonly Brush BorderSubtle = BrushHex("#E2E8F0");
        private static readonly Brush BorderStrong = BrushHex("#CBD5E1");
        private static readonly Brush BrandBlue = BrushHex("#173758");
        private static readonly Brush BrandBlueHover = BrushHex("#1E466E");
        private static readonly Brush BrandGreen = BrushHex("#1D6F5A");
        private static readonly Brush BrandGreenSoft = BrushHex("#EDF5F2");
        private static readonly Brush BrandGreenBdr = BrushHex("#CBE0D9");
        private static readonly Brush TextPrimary = BrushHex("#0F1F30");
        private static readonly Brush TextSecondary = BrushHex("#475569");
        private static readonly Brush TextMuted = BrushHex("#64748B");
        private static readonly Brush DangerRed = BrushHex("#DC2626");
        private static readonly Brush DangerSoft = BrushHex("#FEF2F2");
        private static readonly Brush DangerBdr = BrushHex("#FECACA");
        private static readonly Brush WarnAmber = BrushHex("#B45309");
        private static readonly Brush WarnSoft = BrushHex("#FFFBEB");
        private static readonly Brush WarnBdr = BrushHex("#FDE68A");
    }
}
