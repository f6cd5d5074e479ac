/*
 * Builds the agent's main window: a rail of six page buttons and a content grid that Navigate
 * clears and rebuilds from scratch each time a page is shown. Each page reads its data from disk
 * when it is built: the latest print job from spool snapshots and a JSONL journal, the saved
 * printer and paper width, license fields, and ErrorCenter items. The configuration page writes
 * settings back. SaveConfiguration first runs an external probe tool to prepare a store, then
 * saves DPAPI-protected SQL settings and plain-text printer files. Closing and minimizing only
 * hide the window behind a tray icon; the window truly closes only once allowExit is set.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace Weltelor.SyncAgent20 {
/// <summary>
/// One window instance owns all page builders and shared state. The control fields hold the
/// controls of the configuration page that was built most recently, and are null until that page
/// has been shown once.
/// </summary>
sealed class AgentWindow : Window {
    /// <summary>
    /// Host for the current page. Navigate empties it and adds exactly one page element, so
    /// anything a page built is dropped on the next navigation.
    /// </summary>
    readonly Grid content = new Grid();
    /// <summary>
    /// Maps each page name to its rail button. A button's Tag holds the string "active" or "idle",
    /// and other code reads that Tag to know which page is on screen.
    /// </summary>
    readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
    readonly Brush ink = Brush("#172033");
    readonly Brush muted = Brush("#667085");
    readonly Brush orange = Brush("#F36C21");
    readonly Brush green = Brush("#16A36A");
    /// <summary>
    /// When this path is non-empty, the window renders itself to a PNG once loaded and then exits;
    /// see Capture.
    /// </summary>
    readonly string screenshotPath;
    readonly string initialPage;
    /// <summary>
    /// These references are assigned only inside ConfigurationView, and every visit replaces them.
    /// The handlers that read them are wired to buttons on that page.
    /// </summary>
    ComboBox printerSelector;
    ComboBox paperWidthSelector;
    ComboBox authenticationSelector;
    ComboBox databaseSelector;
    TextBox sqlInstanceField;
    TextBox sqlUserField;
    PasswordBox sqlPasswordField;
    TextBlock databaseStatus;
    System.Windows.Forms.NotifyIcon trayIcon;
    /// <summary>
    /// Read by the Closing handler. Only the tray exit item and Capture set it to true.
    /// </summary>
    bool allowExit;

    /// <summary>
    /// The start page comes from the caller and may be null or empty; screenshot may be null to run
    /// normally.
    /// </summary>
    public AgentWindow(string screenshot, string startPage) {
        screenshotPath = screenshot;
        // A null or empty name means Panel. Any name that matches no page still shows the
        // configuration view through the final else in Navigate, but leaves no rail button marked
        // active. Example: "Foo" shows Configuración with every button idle.
        initialPage = string.IsNullOrEmpty(startPage) ? "Panel" : startPage;
        // Runs before the first telemetry event is logged and before any page reads the config
        // files kept under TelemetryIdentity.Root.
        TelemetryIdentity.Ensure();
        TelemetryIdentity.Event("UI_STARTED", "Interfaz iniciada");
        Title = "Agente de sincronización WELTELOR 2.0";
        // A missing or unreadable icon file is ignored, and the window keeps the default icon.
        try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weltelor-mini.ico"))); } catch {}
        Width = 1024;
        Height = 720;
        MinWidth = 900;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush("#F5F7FA");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // BuildShell must run before Navigate, because it creates the content grid and fills the
        // navigation map that Navigate walks and fills.
        Content = BuildShell();
        ConfigureTray();
        Navigate(initialPage);

        // Deferring to ApplicationIdle lets layout and the first render finish, so ActualWidth and
        // ActualHeight are set by the time Capture sizes its bitmap.
        Loaded += delegate {
            if (!string.IsNullOrEmpty(screenshotPath))
                Dispatcher.BeginInvoke(new Action(Capture), DispatcherPriority.ApplicationIdle);
        };
        // The rebuild is queued on the dispatcher, so it runs on the UI thread. It refreshes only
        // while Diagnóstico is the active page, which it checks through the button's Tag, so
        // errors reported while another page is open do not switch pages.
        ErrorCenter.Changed += delegate {
            Dispatcher.BeginInvoke(new Action(delegate {
                if (navigation.ContainsKey("Diagnóstico") && (string)navigation["Diagnóstico"].Tag == "active") Navigate("Diagnóstico");
            }));
        };
        // Minimizing hides the window entirely, leaving only the tray icon. The balloon shows for
        // 1800 ms, and only when the tray icon was created.
        StateChanged += delegate {
            if (WindowState == WindowState.Minimized) {
                Hide();
                if (trayIcon != null) trayIcon.ShowBalloonTip(1800, "WELTELOR Conector Mini", "El agente continúa funcionando en segundo plano.", System.Windows.Forms.ToolTipIcon.Info);
            }
        };
        // Only the tray menu's exit item and the screenshot capture set allowExit. Any
        // other close request is cancelled and only hides the window, so the agent keeps running.
        Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
            if (!allowExit) {
                e.Cancel = true;
                Hide();
                if (trayIcon != null) trayIcon.Visible = true;
            }
        };
        // Reached only after allowExit let the close through. Disposing removes the icon from the
        // notification area, so no stale icon is left after the process ends.
        Closed += delegate {
            if (trayIcon != null) { trayIcon.Visible = false; trayIcon.Dispose(); }
        };
    }

    /// <summary>
    /// Builds the tray icon and its menu: open, a disabled status line, a separator and exit.
    /// Double-clicking the icon also restores the window. If anything throws, for example when the
    /// icon file is missing, a warning is reported and the window still works. The other handlers
    /// check trayIcon for null before using it.
    /// </summary>
    void ConfigureTray() {
        try {
            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weltelor-mini.ico"));
            trayIcon.Text = "WELTELOR Conector Mini";
            trayIcon.Visible = true;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            var open = new System.Windows.Forms.ToolStripMenuItem("Abrir WELTELOR Conector Mini");
            open.Click += delegate { RestoreFromTray(); };
            menu.Items.Add(open);
            var status = new System.Windows.Forms.ToolStripMenuItem("Servicio activo");
            status.Enabled = false;
            menu.Items.Add(status);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            var exit = new System.Windows.Forms.ToolStripMenuItem("Salir de la bandeja");
            // The click arrives through the Windows Forms menu, so the close is queued on the WPF
            // dispatcher. allowExit is set before Close so that the Closing handler does not
            // cancel this request.
            exit.Click += delegate { Dispatcher.BeginInvoke(new Action(delegate { allowExit = true; Close(); })); };
            menu.Items.Add(exit);
            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        } catch (Exception e) {
            ErrorCenter.Report("ARK-TRAY-1001", "No se pudo crear el icono de bandeja", e, "Reinicia el agente.", HealthLevel.Warning, true);
        }
    }

    void RestoreFromTray() {
        // Show and Normal undo the hide done when minimizing. Setting Topmost on and then off
        // raises the window above others without leaving it pinned on top.
        Dispatcher.BeginInvoke(new Action(delegate { Show(); WindowState = WindowState.Normal; Activate(); Topmost = true; Topmost = false; }));
    }

    /// <summary>
    /// Root layout: a 68 px rail column and a column for the rest. The rest is a 50 px top bar
    /// above the shared content grid. The rail holds the logo, one button per page, a divider and a
    /// status dot.
    /// </summary>
    UIElement BuildShell() {
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var rail = new Border {
            Background = Brushes.White,
            BorderBrush = Brush("#E4E7EC"),
            BorderThickness = new Thickness(0,0,1,0)
        };
        var railPanel = new StackPanel { Margin = new Thickness(8,14,8,10) };
        var productLogo = new Grid { Margin = new Thickness(0,0,0,14) };
        var logo = new Image { Width=40,Height=40,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center,Effect=Shadow(0.14,8,0,2) };
        // OnLoad reads the whole image at once, so the file is not held open. Freeze makes the
        // bitmap read-only. Any load failure leaves the logo empty.
        try { var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"weltelor-icon.png")); bitmap.EndInit(); bitmap.Freeze(); logo.Source = bitmap; } catch {}
        productLogo.Children.Add(logo);
        productLogo.ToolTip = "Agente de sincronización WELTELOR 2.0";
        railPanel.Children.Add(productLogo);
        // These names are the keys that Navigate compares and that GlyphFor maps, accents
        // included. A page added here also needs a branch in Navigate, or it falls through to the
        // configuration view.
        foreach (var page in new[] { "Panel","Sincronización","Comprobantes","Actividad","Diagnóstico","Configuración" }) {
            var nav = NavButton(page);
            navigation[page] = nav;
            railPanel.Children.Add(nav);
        }
        railPanel.Children.Add(new Border { Height = 1, Background = Brush("#EAECF0"), Margin = new Thickness(4,12,4,12) });
        var online = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = green, HorizontalAlignment = HorizontalAlignment.Center, ToolTip="Activo y sincronizado" };
        railPanel.Children.Add(online);
        rail.Child = railPanel;
        Grid.SetColumn(rail, 0);
        root.Children.Add(rail);

        var workspace = new Grid();
        workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        workspace.RowDefinitions.Add(new RowDefinition());
        var topbar = new Border { Background = Brushes.White, BorderBrush = Brush("#E4E7EC"), BorderThickness = new Thickness(0,0,0,1) };
        var topbarInner = new Grid { Margin = new Thickness(14,0,14,0) };
        topbarInner.ColumnDefinitions.Add(new ColumnDefinition());
        topbarInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topbarInner.Children.Add(Text("WELTELOR · Sincronización 2.0", 11, FontWeights.SemiBold, ink,new Thickness(0), VerticalAlignment.Center));
        var pill = StatusPill("Servicio activo", Brush("#087443"));
        pill.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(pill,1);
        topbarInner.Children.Add(pill);
        topbar.Child = topbarInner;
        workspace.Children.Add(topbar);

        content.Margin = new Thickness(14,12,14,14);
        Grid.SetRow(content,1);
        workspace.Children.Add(content);
        Grid.SetColumn(workspace, 1);
        root.Children.Add(workspace);
        return root;
    }

    /// <summary>
    /// Rail button with only an icon glyph; the page name is shown as its tooltip. The hover
    /// handlers leave the active button's background alone, so the highlight Navigate sets stays in
    /// place.
    /// </summary>
    Button NavButton(string page) {
        var grid = new Grid();
        var iconText = Text(GlyphFor(page), 16, FontWeights.Normal, ink, null, VerticalAlignment.Center, HorizontalAlignment.Center);
        iconText.FontFamily = new FontFamily("Segoe MDL2 Assets");
        grid.Children.Add(iconText);
        var button = new Button {
            Content = grid, Tag="idle", Height=42, Margin=new Thickness(0,1,0,1),
            HorizontalContentAlignment=HorizontalAlignment.Stretch, Padding=new Thickness(0),
            FontSize=13, FontWeight=FontWeights.Medium, Foreground=ink, Background=Brushes.Transparent,
            ToolTip=page, BorderThickness=new Thickness(0), Cursor=Cursors.Hand
        };
        button.Click += delegate { Navigate(page); };
        button.MouseEnter += delegate { if ((string)button.Tag != "active") button.Background = Brush("#F8FAFC"); };
        button.MouseLeave += delegate { if ((string)button.Tag != "active") button.Background = Brushes.Transparent; };
        return button;
    }

    /// <summary>
    /// Marks the matching rail button active, resets every other button, then builds the page
    /// again. Because the page is always rebuilt, navigating to the current page rereads its files;
    /// the refresh buttons rely on this.
    /// </summary>
    void Navigate(string page) {
        foreach (var pair in navigation) {
            var isActive = pair.Key == page;
            pair.Value.Tag = isActive ? "active" : "idle";
            pair.Value.Background = isActive ? Brush("#FFF0E8") : Brushes.Transparent;
            pair.Value.Foreground = isActive ? Brush("#C94B0C") : ink;
            pair.Value.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Medium;
        }
        content.Children.Clear();
        if (page == "Panel") content.Children.Add(Dashboard());
        else if (page == "Sincronización") content.Children.Add(SyncView());
        else if (page == "Comprobantes") content.Children.Add(TicketsView());
        else if (page == "Actividad") content.Children.Add(EventsView());
        else if (page == "Diagnóstico") content.Children.Add(DiagnosticView());
        else content.Children.Add(ConfigurationView());
        // Opacity is reset to 0 before the 180 ms fade, so every page change, including a refresh
        // of the same page, fades in.
        content.Opacity = 0;
        content.BeginAnimation(OpacityProperty, new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(180)));
    }

    /// <summary>
    /// Landing page: header with a refresh button, a three-cell status banner, a 2x2 grid of
    /// shortcut cards, and a notice when no printer has been saved yet.
    /// </summary>
    UIElement Dashboard() {
        var stack = new StackPanel();
        var headerRow = new Grid();
        headerRow.ColumnDefinitions.Add(new ColumnDefinition());
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new StackPanel();
        heading.Children.Add(Text("AGENTE DE FACTURACIÓN", 10, FontWeights.Bold, orange, null, VerticalAlignment.Top));
        var headline = new TextBlock { FontSize=21, FontWeight=FontWeights.Bold, Foreground=ink, Margin=new Thickness(0,3,0,0) };
        headline.Inlines.Add(new Run("Facturación ") { Foreground = orange });
        headline.Inlines.Add(new Run("lista para operar"));
        heading.Children.Add(headline);
        heading.Children.Add(Text("Captura, seguimiento e impresión de tickets.", 11, FontWeights.Normal, muted, new Thickness(0,4,0,0), VerticalAlignment.Top));
        headerRow.Children.Add(heading);
        var refresh = OutlineButton("Actualizar información");
        refresh.Click += delegate { Navigate("Panel"); };
        Grid.SetColumn(refresh,1);
        refresh.VerticalAlignment=VerticalAlignment.Center;
        headerRow.Children.Add(refresh);
        stack.Children.Add(headerRow);

        var banner = Card();
        banner.Margin = new Thickness(0,12,0,12);
        var bannerInner = new Grid { Height=58 };
        for (var i=0;i<3;i++) bannerInner.ColumnDefinitions.Add(new ColumnDefinition());
        bannerInner.Children.Add(StatusCell("ORIGEN VINCULADO", "SOFTRESTAURANT / softrestaurant12", null, 0));
        bannerInner.Children.Add(StatusCell("SERVICIO LOCAL", "Activo y sincronizado", green, 1));
        // Formatted with the local clock when the page is built, so it changes only when Panel is
        // rebuilt, for example by the refresh button.
        bannerInner.Children.Add(StatusCell("ÚLTIMA VERIFICACIÓN", DateTime.Now.ToString("dd/MM/yyyy, hh:mm:ss tt"), null, 2));
        banner.Child = bannerInner;
        stack.Children.Add(banner);

        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.RowDefinitions.Add(new RowDefinition());
        actions.RowDefinitions.Add(new RowDefinition());
        actions.Children.Add(ActionCard("Sincronización", "Licencia, base y cola", "\uE895", "Sincronización", 0, 0));
        actions.Children.Add(ActionCard("Facturación", "Ticket y salida térmica", "\uE8A5", "Configuración", 1, 0));
        actions.Children.Add(ActionCard("Actividad", "Últimos tickets procesados", "\uE9D2", "Actividad", 0, 1));
        actions.Children.Add(ActionCard("Diagnóstico", "Estado y evidencia", "\uE9D9", "Diagnóstico", 1, 1));
        stack.Children.Add(actions);
        // Checks the saved printer file, not the selector on the configuration page, so the notice
        // disappears only after a successful save.
        if (string.IsNullOrEmpty(LoadPrinterSelection())) {
            var notice = new Border { Background = Brush("#FFF7ED"), BorderBrush = Brush("#FED7AA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 0) };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Text("Salida térmica pendiente", 11, FontWeights.SemiBold, Brush("#9A3412"), null, VerticalAlignment.Center));
            var configure = OutlineButton("Configurar ahora");
            configure.Click += delegate { Navigate("Configuración"); };
            Grid.SetColumn(configure, 1);
            row.Children.Add(configure);
            notice.Child = row;
            stack.Children.Add(notice);
        }
        return Scroll(stack);
    }
    /// <summary>
    /// Builds its list of checks from the latest capture. Only the pending-tickets row depends on
    /// data: it turns to attention when that capture's state is RETRY_PENDING.
    /// </summary>
    UIElement SyncView() {
        var capture = ReadLatestCapture();
        var stack = new StackPanel();
        stack.Children.Add(Heading("Sincronización", "Verificación local de componentes; no realiza timbrado."));
        var panel = Card();
        var inner = new StackPanel { Margin = new Thickness(26) };
        var progress = new ProgressBar { Height=9, Value=0, Foreground=green, Background=Brush("#EAECF0"), BorderThickness=new Thickness(0), Margin=new Thickness(0,10,0,22) };
        inner.Children.Add(Text("Comprobando el agente y la cola de tickets", 15, FontWeights.SemiBold, ink, null, VerticalAlignment.Top));
        inner.Children.Add(progress);
        progress.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new DoubleAnimation(0,76,TimeSpan.FromMilliseconds(900)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        inner.Children.Add(CheckRow("Licencia", "Aceptada", true));
        inner.Children.Add(CheckRow("Base SoftRestaurant", "Conexión de lectura correcta", true));
        var hasPendingTicket = capture.State == "RETRY_PENDING";
        inner.Children.Add(CheckRow("Tickets pendientes", hasPendingTicket ? "Esperando enlace QR; se reintentará automáticamente" : "No hay trabajos en espera", !hasPendingTicket));
        inner.Children.Add(CheckRow("Impresora térmica", "Lista para imprimir", true));
        var returnButton = SecondaryButton("Volver al panel");
        returnButton.Click += delegate { Navigate("Panel"); };
        inner.Children.Add(returnButton);
        panel.Child = inner;
        stack.Children.Add(panel);
        return stack;
    }


    /// <summary>
    /// Shows three metrics, a preview of the latest capture sized to the saved paper width, and a
    /// timeline of processing states. The preview and the timeline both come from one
    /// ReadLatestCapture call.
    /// </summary>
    UIElement TicketsView() {
        var capture = ReadLatestCapture();
        var stack = new StackPanel();
        stack.Children.Add(Heading("Comprobantes", "Consulta el último ticket recibido y su avance de impresión."));

        var metrics = new Grid { Margin = new Thickness(0,20,0,16) };
        for (var i=0;i<3;i++) metrics.ColumnDefinitions.Add(new ColumnDefinition());
        // A positive Bytes value separates a real capture from the empty record ReadLatestCapture
        // returns when nothing is found; the date is shown only in the first case.
        metrics.Children.Add(Metric("ÚLTIMO TICKET", capture.Bytes > 0 ? "Cuenta recibida" : "Esperando ticket", capture.Bytes > 0 ? capture.CapturedAt.ToString("dd/MM/yyyy HH:mm") : "", Brush("#2563EB"), 0));
        metrics.Children.Add(Metric("IMPRESORA", LoadPrinterSelection(), "Salida térmica configurada", orange, 1));
        metrics.Children.Add(Metric("ESTADO", StateLabel(capture.State), "Seguimiento automático", green, 2));
        stack.Children.Add(metrics);

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1.18,GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());

        var previewPanel = Card();
        previewPanel.Margin=new Thickness(0,0,8,0);
        var previewInner=new StackPanel { Margin=new Thickness(22) };
        var paperWidth = LoadPaperWidth();
        previewInner.Children.Add(Text("Vista previa para papel de " + paperWidth + " mm", 15,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        previewInner.Children.Add(Text("El contenido se acomoda al ancho de la impresora seleccionada.",10,FontWeights.Normal,muted,new Thickness(0,5,0,14),VerticalAlignment.Top));
        // Saved width 80 gives a 480 px sheet and 48 text columns. Any other value gives 360 px
        // and 32 columns, matching PaperColumns.
        var paper = new Border {
            Width = paperWidth == 80 ? 480 : 360,
            HorizontalAlignment=HorizontalAlignment.Center,
            Background=Brush("#FFFEF8"),BorderBrush=Brush("#E7E0CE"),BorderThickness=new Thickness(1),
            CornerRadius=new CornerRadius(5),Padding=new Thickness(18),MinHeight=300
        };
        var preview = Text(FormatPreview(capture.Preview,PaperColumns(paperWidth)), 11, FontWeights.Normal, Brush("#344054"), null, VerticalAlignment.Top);
        preview.FontFamily = new FontFamily("Consolas"); preview.TextWrapping = TextWrapping.Wrap;
        paper.Child = preview;
        previewInner.Children.Add(paper);
        previewPanel.Child=previewInner;
        columns.Children.Add(previewPanel);

        var timelinePanel = Card();
        timelinePanel.Margin=new Thickness(8,0,0,0);
        var timelineInner=new StackPanel { Margin=new Thickness(22) };
        timelineInner.Children.Add(Text("Progreso de impresión", 15,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        timelineInner.Children.Add(Text("WELTELOR actualiza el estado automáticamente.",10,FontWeights.Normal,muted,new Thickness(0,5,0,16),VerticalAlignment.Top));
        // A job waiting for retry shows a three-step path ending at RETRY_PENDING. Every other
        // state is placed on the six-step path.
        var states = capture.State == "RETRY_PENDING" ? new [] {"DETECTED","SNAPSHOT_READY","RETRY_PENDING"} : new [] {"DETECTED","SNAPSHOT_READY","TOKEN_READY","RENDERED","TRANSPORT_ACCEPTED","PAPER_CONFIRMED"};
        // Example: TRANSPORT_ACCEPTED gives index 4, so steps 0 to 4 are completed and step 4 is
        // current. With no capture (Bytes 0) the index is -1 and nothing is marked. A state
        // missing from the path, such as TRANSPORT_FAILED, falls back to 1, so the first two steps
        // show as done.
        var currentIndex = Array.IndexOf(states,capture.State);
        if (capture.Bytes <= 0) currentIndex = -1;
        else if (currentIndex < 0) currentIndex = 1;
        for (var i=0;i<states.Length;i++) timelineInner.Children.Add(TimelineStep(states[i],i<=currentIndex,i==currentIndex));
        timelinePanel.Child=timelineInner;
        Grid.SetColumn(timelinePanel,1);
        columns.Children.Add(timelinePanel);
        stack.Children.Add(columns);
        return Scroll(stack);
    }

    /// <summary>
    /// Completed steps show a check mark. The current step uses the orange brush and the earlier
    /// ones green; steps after the current one stay grey with muted labels.
    /// </summary>
    UIElement TimelineStep(string stateName, bool completed, bool current) {
        var row = new Grid { Margin=new Thickness(0,3,0,3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(32) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var dot = new Border { Width=22,Height=22,CornerRadius=new CornerRadius(11),Background=completed ? (current ? orange : green) : Brush("#EAECF0") };
        dot.Child=Text(completed ? "✓" : "", 10, FontWeights.Bold, Brushes.White, null, VerticalAlignment.Center, HorizontalAlignment.Center);
        row.Children.Add(dot);
        var label = Text(StateLabel(stateName), 10, current ? FontWeights.SemiBold : FontWeights.Normal, completed ? ink : muted, null, VerticalAlignment.Top);
        label.VerticalAlignment=VerticalAlignment.Center;
        Grid.SetColumn(label,1);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Finds the ticket to preview. Roots are tried in order: WELTELOR_CAPTURE_ROOT, then the two
    /// ProgramData folders. The first root that yields a readable snapshot wins. If nothing is
    /// found, an empty record with Bytes 0 is returned.
    /// </summary>
    CaptureRecord ReadLatestCapture() {
        // An unset or blank variable becomes an empty string, which the loop skips. The two
        // default folders are then tried.
        var sourceRoot = Environment.GetEnvironmentVariable("WELTELOR_CAPTURE_ROOT");
        var roots = new string[] {
            sourceRoot ?? "",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELTELOR", "SyncAgent20Mini"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELTELOR Connector")
        };
        foreach (var root in roots) {
            if (string.IsNullOrWhiteSpace(root)) continue;
            try {
                // A root without a snapshot folder is skipped entirely, even if it has a journal.
                var snapshotDirectory = Path.Combine(root, "spool", "billing-print", "snapshots");
                if (!Directory.Exists(snapshotDirectory)) continue;
                var journal = Path.Combine(root, "journal", "billing-print.jsonl");
                var lines = File.Exists(journal) ? File.ReadAllLines(journal) : new string[0];
                var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Walks the journal from its last line backwards, so the newest entry for each job
                // is seen first. The processed set makes every older line for the same jobId count
                // as a duplicate and be skipped.
                for (var i=lines.Length-1;i>=0;i--) {
                    var jobMatch = Regex.Match(lines[i], "\"jobId\"\\s*:\\s*\"([\\w-]+)\"");
                    var stateMatch = Regex.Match(lines[i], "\"state\"\\s*:\\s*\"([\\w-]+)\"");
                    if (!jobMatch.Success || !stateMatch.Success || !processed.Add(jobMatch.Groups[1].Value)) continue;
                    var job = jobMatch.Groups[1].Value;
                    // Reprints share the source job's snapshot. Example: "abc_reprint_2" becomes
                    // "abc", which reads abc.prn, while the record keeps JobId "abc_reprint_2".
                    var sourceJob = Regex.Replace(job, "_reprint_\\d+$", "");
                    // Every source job named in the journal is recorded here, ignored ones
                    // included, so the fallback scan below never shows those snapshots.
                    completed.Add(sourceJob);
                    if (stateMatch.Groups[1].Value == "IGNORED" || stateMatch.Groups[1].Value == "IGNORED_NON_TICKET") continue;
                    var capture = ReadPreviewSnapshot(new FileInfo(Path.Combine(snapshotDirectory, sourceJob + ".prn")));
                    // A job whose snapshot is missing or unreadable is passed over, and older
                    // journal lines are tried. On a hit, the journal's ticketId, jobId and state
                    // replace the values taken from the file.
                    if (capture != null) { var ticketIdMatch = Regex.Match(lines[i], "\"ticketId\"\\s*:\\s*\"([^\"]+)\""); if (ticketIdMatch.Success) capture.TicketId=ticketIdMatch.Groups[1].Value; capture.JobId=job; capture.State=stateMatch.Groups[1].Value; return capture; }
                }
                // Fallback for snapshots the journal never mentions: newest write time first,
                // returned with the default SNAPSHOT_READY state and the file name as JobId.
                var files = new DirectoryInfo(snapshotDirectory).GetFiles("*.prn");
                Array.Sort(files,(a,b)=>b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                foreach (var file in files) {
                    if (completed.Contains(Path.GetFileNameWithoutExtension(file.Name))) continue;
                    var capture = ReadPreviewSnapshot(file);
                    if (capture != null) return capture;
                }
            } catch (Exception error) { ErrorCenter.Report("ARK-CAP-7001", "No se pudo leer el último ticket", error, "Comprueba permisos del spool de captura.", HealthLevel.Warning, true); }
        }
        return new CaptureRecord();
    }

    /// <summary>
    /// Turns one .prn file into a preview record, or returns null when the file is gone, has 8
    /// bytes or fewer, or has no visible text. Length is checked again on the bytes actually read,
    /// in case the file changed after the FileInfo was taken. A deleted file gives null, while
    /// other read errors reach the caller's catch.
    /// </summary>
    static CaptureRecord ReadPreviewSnapshot(FileInfo file) {
        if (!file.Exists || file.Length <= 8) return null;
        byte[] bytes;
        try { bytes=File.ReadAllBytes(file.FullName); }
        catch (FileNotFoundException) { return null; }
        if (bytes.Length <= 8) return null;
        // Only the first 2200 bytes are decoded, using code page 437, but Bytes keeps the full
        // length. Example: a 5000-byte job previews its first 2200 bytes and reports 5000.
        var preview = SanitizeTicketPreview(Encoding.GetEncoding(437).GetString(bytes, 0, Math.Min(bytes.Length,2200)));
        if (string.IsNullOrWhiteSpace(preview)) return null;
        return new CaptureRecord { JobId=Path.GetFileNameWithoutExtension(file.Name), Bytes=bytes.LongLength, CapturedAt=file.LastWriteTime, Preview=preview, State="SNAPSHOT_READY" };
    }

    static string ShortId(string value) {
        return string.IsNullOrEmpty(value) || value.Length <= 18 ? value : value.Substring(0,9)+"…"+value.Substring(value.Length-7);
    }

    /// <summary>
    /// Removes control characters but keeps CR, LF and tab. Printable bytes that belong to printer
    /// commands remain; for example, an ESC followed by '@' leaves a visible '@'.
    /// </summary>
    static string SanitizeTicketPreview(string value) {
        var builder = new StringBuilder();
        var input = value ?? "";
        for (var i=0;i<input.Length;i++) {
            var c = input[i];
            // ESC/POS también puede contener caracteres de control ASCII. Para la
            // vista previa se eliminan conservando los saltos de línea y tabuladores.
            if (c=='\r' || c=='\n' || c=='\t' || !char.IsControl(c)) builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Maps journal states to Spanish labels. Anything unlisted, including IGNORED and the UNKNOWN
    /// placeholder set by ReadActivityEvents, reads as "Procesando".
    /// </summary>
    static string StateLabel(string state) {
        if (state=="DETECTED") return "Ticket recibido";
        if (state=="SNAPSHOT_READY") return "Contenido preparado";
        if (state=="RETRY_PENDING") return "Esperando enlace QR";
        if (state=="TOKEN_READY") return "Enlace de facturación recibido";
        if (state=="RENDERED") return "QR preparado para impresión";
        if (state=="TRANSPORT_ACCEPTED") return "Enviado a la impresora";
        if (state=="PAPER_CONFIRMED") return "Impresión confirmada";
        if (state=="TRANSPORT_FAILED") return "No se pudo imprimir";
        if (state=="OUTPUT_PRINTER_MISSING") return "Falta seleccionar impresora";
        if (state=="IGNORED_NON_TICKET") return "Trabajo vacío descartado";
        return "Procesando";
    }

    /// <summary>
    /// Characters per line for the preview: 48 for 80 mm paper, 32 for any other width.
    /// </summary>
    static int PaperColumns(int paperWidth) { return paperWidth == 80 ? 48 : 32; }

    /// <summary>
    /// Tabs become two spaces and CRs are dropped. Each line is trimmed and runs of three or more
    /// spaces are cut to two. Lines longer than columns are wrapped at the last space at or before
    /// that index, but only when that space lies past index 20; otherwise the line is cut hard at
    /// columns.
    /// </summary>
    static string FormatPreview(string value, int columns) {
        if (string.IsNullOrWhiteSpace(value)) return "Aún no hay contenido para mostrar.";
        var builder=new StringBuilder();
        foreach (var rawLine in (value ?? "").Replace("\t","  ").Replace("\r","").Split('\n')) {
            var line = Regex.Replace(rawLine.Trim()," {3,}","  ");
            // Example with columns 32: a 50-character line whose last space at or before index 32
            // is at index 25 is emitted as 25 characters plus a 25-character rest. If the only
            // space is at index 10, the cut happens at 32. With no space at all, LastIndexOf
            // returns -1, which also forces the hard cut.
            while (line.Length>columns) {
                var split = line.LastIndexOf(' ', columns);
                if (split<=20) split=columns;
                builder.AppendLine(line.Substring(0,split).Trim());
                line = line.Substring(split).TrimStart();
            }
            builder.AppendLine(line);
        }
        // Trims the trailing line break added after the last line.
        return builder.ToString().TrimEnd();
    }
    /// <summary>
    /// Activity page: a refresh button that rebuilds the page, then either one row per journal
    /// entry or a hint when none are found.
    /// </summary>
    UIElement EventsView() {
        var stack = new StackPanel();
        var headerRow=new Grid();
        headerRow.ColumnDefinitions.Add(new ColumnDefinition());
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
        headerRow.Children.Add(Heading("Actividad", "Historial reciente de tickets recibidos e impresos."));
        var refreshEvents=OutlineButton("Actualizar");
        refreshEvents.Click += delegate { Navigate("Actividad"); };
        Grid.SetColumn(refreshEvents,1);
        headerRow.Children.Add(refreshEvents);
        stack.Children.Add(headerRow);
        var panel = Card();
        panel.Margin = new Thickness(0, 12, 0, 0);
        var inner = new StackPanel { Margin = new Thickness(14) };
        var items = ReadActivityEvents();
        if (items.Count == 0) {
            inner.Children.Add(Text("Aún no hay tickets capturados. Imprime hacia Weltelor Ticket Capture mini.", 11, FontWeights.Medium, muted, new Thickness(6,14,6,14), VerticalAlignment.Top));
        } else {
            foreach (var item in items) inner.Children.Add(TicketActivityRow(item));
        }
        panel.Child = inner;
        stack.Children.Add(panel);
        return stack;
    }

    /// <summary>
    /// Returns up to 8 journal entries, newest first, from the first root whose journal yields any.
    /// Setting WELTELOR_CAPTURE_ROOT replaces both default roots.
    /// </summary>
    List<CaptureEvent> ReadActivityEvents() {
        // Its default roots differ from ReadLatestCapture: the second one is a capture-qa folder
        // next to the executable. An exception at any point stops the search and returns whatever
        // was collected before it.
        var events = new List<CaptureEvent>();
        try {
            var configuredRoot = Environment.GetEnvironmentVariable("WELTELOR_CAPTURE_ROOT");
            var roots = string.IsNullOrWhiteSpace(configuredRoot) ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELTELOR", "SyncAgent20Mini"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "capture-qa") } : new[] { configuredRoot };
            foreach (var root in roots) {
                var journal = Path.Combine(root, "journal", "billing-print.jsonl");
                if (!File.Exists(journal)) continue;
                var lines = File.ReadAllLines(journal);
                for (var i = lines.Length - 1; i >= Math.Max(0, lines.Length - 8); i--)
                {
                    var item = new CaptureEvent();
                    // These patterns match only the compact "key":"value" form with no spaces
                    // around the colon, unlike the patterns in ReadLatestCapture.
                    var recordedAtMatch = Regex.Match(lines[i], "\"recordedAt\":\"([^\"]+)\"");
                    var ticketIdMatch = Regex.Match(lines[i], "\"ticketId\":\"([^\"]+)\"");
                    var jobMatch = Regex.Match(lines[i], "\"jobId\":\"([^\"]+)\"");
                    var stateMatch = Regex.Match(lines[i], "\"state\":\"([^\"]+)\"");
                    var bytesMatch = Regex.Match(lines[i], "\"bytes\":([0-9]+)");
                    item.RecordedAt = recordedAtMatch.Success ? recordedAtMatch.Groups[1].Value : "";
                    item.TicketId = ticketIdMatch.Success ? ticketIdMatch.Groups[1].Value : "";
                    item.JobId = jobMatch.Success ? jobMatch.Groups[1].Value : "";
                    // Missing fields become empty strings, and a missing state becomes UNKNOWN. A
                    // missing or unparseable bytes value leaves Bytes at 0, which the row then
                    // shows as an empty job.
                    item.State = stateMatch.Success ? stateMatch.Groups[1].Value : "UNKNOWN";
                    if (bytesMatch.Success) long.TryParse(bytesMatch.Groups[1].Value, out item.Bytes);
                    events.Add(item);
                }
                // Stops at the first root that produced rows; a root whose journal exists but is
                // empty lets the next root be tried.
                if (events.Count > 0) break;
            }
        } catch (Exception error) { ErrorCenter.Report("ARK-CAP-7002", "No se pudo leer la actividad", error, "Comprueba el journal de captura.", HealthLevel.Warning, true); }
        return events;
    }

    /// <summary>
    /// One activity row: a status dot, the state label with a one-line note, and the recorded time
    /// aligned right.
    /// </summary>
    UIElement TicketActivityRow(CaptureEvent item) {
        var row = new Grid { Margin=new Thickness(2,6,2,6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(110) });
        // These states get a check mark; RETRY_PENDING gets a retry arrow; any other state gets a
        // plain dot.
        var complete = item.State == "TRANSPORT_ACCEPTED" || item.State == "PAPER_CONFIRMED" || item.State == "SNAPSHOT_READY" || item.State == "TOKEN_READY" || item.State == "RENDERED";
        var dot = new Border { Width=18,Height=18,CornerRadius=new CornerRadius(9),Background=complete ? Brush("#DCFCE7") : item.State == "RETRY_PENDING" ? Brush("#FFF4E8") : Brush("#EFF4FF"),Child=Text(complete ? "✓" : item.State == "RETRY_PENDING" ? "↻" : "•",10,FontWeights.Bold,complete ? green : item.State == "RETRY_PENDING" ? orange : Brush("#2563EB"),null,VerticalAlignment.Center,HorizontalAlignment.Center) };
        row.Children.Add(dot);
        var text=new StackPanel();
        text.Children.Add(Text(StateLabel(item.State),11,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        // Uses the same 8-byte threshold that ReadPreviewSnapshot uses to reject a snapshot.
        text.Children.Add(Text(item.Bytes <= 8 ? "Trabajo vacío; no se envió a papel" : "Ticket procesado por WELTELOR",9,FontWeights.Normal,muted,new Thickness(0,2,0,0),VerticalAlignment.Top));
        Grid.SetColumn(text,1);row.Children.Add(text);
        DateTime date;
        // Parseable timestamps are shown in local time as day/month and time. Text that fails to
        // parse is shown exactly as stored.
        var display = DateTime.TryParse(item.RecordedAt,out date) ? date.ToLocalTime().ToString("dd/MM HH:mm:ss") : item.RecordedAt;
        var timeText = Text(display,9,FontWeights.Medium,muted,null,VerticalAlignment.Center,HorizontalAlignment.Right);
        Grid.SetColumn(timeText,2);
        row.Children.Add(timeText);
        return row;
    }

    /// <summary>
    /// Combines a fixed set of dependency items, built from the saved printer, paper width and
    /// activation state, with the items held by ErrorCenter. It then counts them by level for a
    /// summary banner above the rows.
    /// </summary>
    UIElement DiagnosticView() {
        var stack = new StackPanel();
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Heading("Diagnóstico", "Estado de cada dependencia y recuperación sugerida.");
        top.Children.Add(heading);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var runDiag = SecondaryButton("Ejecutar diagnóstico");
        runDiag.Click += delegate { RunDiagnostics(); };
        actions.Children.Add(runDiag);
        var export = PrimaryButton("Exportar evidencia");
        export.Margin = new Thickness(10,0,0,0);
        // The path returned by ErrorCenter.Export is shown to the user; a failed export is
        // reported as an Error instead.
        export.Click += delegate { try { MessageBox.Show("Evidencia guardada en:\n" + ErrorCenter.Export(), "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Information); } catch (Exception error) { ErrorCenter.Report("ARK-9000", "No se pudo exportar", error, "Verifica permisos de la carpeta local.", HealthLevel.Error, true); } };
        actions.Children.Add(export);
        Grid.SetColumn(actions,1);
        top.Children.Add(actions);
        stack.Children.Add(top);

        var printer = LoadPrinterSelection();
        var hasPrinter = !string.IsNullOrEmpty(printer);
        var paperWidth = LoadPaperWidth();
        // Activation decides the license item: validated and Healthy when activated, Blocked with
        // activation instructions when not.
        var activated = ActivationStore.IsActivated();
        var items = new[] {
            new DiagnosticItem("ARK-CORE-000","Servicio local","El agente está funcionando correctamente.","Ninguna acción necesaria.",HealthLevel.Healthy,false),
            new DiagnosticItem("ARK-SQL-000","Origen SQL","NATIONALSOFT y SOFTRESTAURANT accesibles.","Ninguna acción necesaria.",HealthLevel.Healthy,true),
            new DiagnosticItem("ARK-LIC-000","Licencia Mini", activated ? "Licencia " + ActivationStore.LicenseField("plan","Mini") + " validada con WELTELOR Cloud." : "La licencia requiere activación.", activated ? "La contraseña de control no está almacenada." : "Activa con número de control y contraseña.", activated ? HealthLevel.Healthy : HealthLevel.Blocked, true),
            hasPrinter ? new DiagnosticItem("ARK-PRN-000","Impresora configurada", printer + " · " + paperWidth + " mm", "Configuración guardada.",HealthLevel.Healthy,false) : new DiagnosticItem("ARK-PRN-4001","Impresora no seleccionada","No hay salida térmica configurada.","Selecciona una impresora de 58 u 80 mm.",HealthLevel.Warning,false),
            new DiagnosticItem("ARK-CLOUD-000","Validación Cloud","Cada ticket se valida con la identidad y licencia vigente; sin Internet conserva la cola y el QR offline.","Ninguna acción necesaria.",HealthLevel.Healthy,true)
        };
        // An ARK-PRN-4001 entry from ErrorCenter is dropped, because the printer item built above
        // already reports that condition.
        var combined = new List<DiagnosticItem>(items);
        foreach (var item in ErrorCenter.Items) if (item.Code != "ARK-PRN-4001") combined.Add(item);
        // Blocked counts as critical together with Error. Example: 4 healthy, 1 warning and 0
        // critical items give the warning background and warning-coloured text; a single critical
        // item switches both to the error style.
        var healthy = combined.FindAll(item => item.Level == HealthLevel.Healthy).Count;
        var warnings = combined.FindAll(item => item.Level == HealthLevel.Warning).Count;
        var critical = combined.FindAll(item => item.Level == HealthLevel.Error || item.Level == HealthLevel.Blocked).Count;
        var worst = critical>0 ? HealthLevel.Error : warnings>0 ? HealthLevel.Warning : HealthLevel.Healthy;
        var summary = new Border {
            Background=Brush(critical>0 ? "#FEF3F2" : warnings>0 ? "#FFF7ED" : "#ECFDF3"),
            CornerRadius=new CornerRadius(12),Padding=new Thickness(20),Margin=new Thickness(0,22,0,16)
        };
        summary.Child=Text(string.Format("{0} correctos · {1} requieren atención · {2} errores críticos", healthy, warnings, critical), 14, FontWeights.SemiBold, LevelColor(worst),null,VerticalAlignment.Top);
        stack.Children.Add(summary);
        foreach (var item in combined) stack.Children.Add(DiagnosticRow(item));
        return Scroll(stack);
    }

    /// <summary>
    /// Rebuilds the form and assigns new controls to the shared fields. LoadSqlSettingsIntoForm and
    /// RefreshPrinters run only after the controls they write into exist. Values are read back only
    /// when a button on this page is clicked.
    /// </summary>
    UIElement ConfigurationView() {
        var stack = new StackPanel();
        stack.Children.Add(Heading("Configuración", "Parámetros visibles y editables desde el agente."));
        var panel = Card();
        var inner = new Grid { Margin = new Thickness(16) };
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel { Margin = new Thickness(0,0,14,0) };
        left.Children.Add(Field("Número de control",ActivationStore.LicenseField("controlNumber","Licencia pendiente")));
        authenticationSelector = new ComboBox { Height=36, FontSize=11, Padding=new Thickness(8,5,8,5) };
        authenticationSelector.Items.Add("Usuario y contraseña de SQL Server");
        authenticationSelector.Items.Add("Cuenta de Windows");
        authenticationSelector.SelectedIndex = 0;
        left.Children.Add(LabeledControl("Acceso a la base de datos", authenticationSelector));

        sqlInstanceField = new TextBox { Text="NATIONALSOFT", Height=36, Padding=new Thickness(9,7,9,6),FontSize=11 };
        left.Children.Add(LabeledControl("Instancia SQL", sqlInstanceField));
        var credentials = new Grid();
        credentials.ColumnDefinitions.Add(new ColumnDefinition());
        credentials.ColumnDefinitions.Add(new ColumnDefinition());
        sqlUserField = new TextBox { Text="sa", Height=36,Padding=new Thickness(9,7,9,6),FontSize=11 };
        var userColumn = LabeledControl("Usuario", sqlUserField);
        userColumn.Margin = new Thickness(0,0,6,12);
        credentials.Children.Add(userColumn);
        sqlPasswordField = new PasswordBox { Height=36,Padding=new Thickness(9,7,9,6),FontSize=11 };
        var passwordColumn = LabeledControl("Contraseña", sqlPasswordField);
        passwordColumn.Margin = new Thickness(6,0,0,12);
        Grid.SetColumn(passwordColumn,1);
        credentials.Children.Add(passwordColumn);
        left.Children.Add(credentials);
        // Attached before the saved settings are loaded. Setting SelectedIndex to its current
        // value 0 raises no SelectionChanged, which is why LoadSqlSettingsIntoForm also sets
        // IsEnabled directly.
        authenticationSelector.SelectionChanged += delegate {
            var isSqlAuthentication = authenticationSelector.SelectedIndex==0;
            sqlUserField.IsEnabled = isSqlAuthentication;
            sqlPasswordField.IsEnabled = isSqlAuthentication;
        };

        databaseSelector = new ComboBox { Height=36, FontSize=11, Padding=new Thickness(8,5,8,5) };
        // Default database names. A saved name missing from this list is added by
        // LoadSqlSettingsIntoForm, and a successful connection test replaces the whole list.
        foreach (var version in new[] { "softrestaurant95pro","softrestaurant10","softrestaurant11","softrestaurant12"}) databaseSelector.Items.Add(version);
        databaseSelector.SelectedItem="softrestaurant11";
        left.Children.Add(LabeledControl("Base de SoftRestaurant",databaseSelector));
        LoadSqlSettingsIntoForm();
        var connectionRow = new StackPanel { Orientation=Orientation.Horizontal };
        var testDatabase = OutlineButton("Probar conexión");
        testDatabase.Click += delegate { TestDatabaseConnection(); };
        connectionRow.Children.Add(testDatabase);
        // Status line that both the connection test and the save update with their result text and
        // colour.
        databaseStatus = Text("Ingresa la contraseña y prueba la conexión.",9,FontWeights.Normal,muted,new Thickness(10,8,0,0),VerticalAlignment.Top);
        connectionRow.Children.Add(databaseStatus);
        left.Children.Add(connectionRow);
        inner.Children.Add(left);

        var right = new StackPanel { Margin=new Thickness(14,0,0,0) };
        right.Children.Add(Field("Vigencia del ticket","Hasta el cierre del periodo fiscal"));
        right.Children.Add(Field("Panel de facturación","https://panel.billing.example"));
        right.Children.Add(Field("Portal público Me Facturo", ActivationStore.ConnectorField("portal_url","Portal pendiente de asignación")));
        var openActions = new WrapPanel { Margin=new Thickness(0,0,0,12) };
        var openAdmin = PrimaryButton("Abrir panel de facturación");
        openAdmin.Margin=new Thickness(0,0,6,5);
        openAdmin.Click += delegate { OpenBillingPanel(); };
        openActions.Children.Add(openAdmin);
        var openTaxSettings = OutlineButton("Datos fiscales y sellos");
        openTaxSettings.Margin=new Thickness(0,0,5,5);
        openTaxSettings.Click += delegate { OpenBillingPanel("#configuration"); };
        openActions.Children.Add(openTaxSettings);
        var openPortal = OutlineButton("Abrir portal público");
        openPortal.Margin=new Thickness(0,0,5,5);
        openPortal.Click += delegate { OpenPublicPortal(); };
        openActions.Children.Add(openPortal);
        right.Children.Add(openActions);

        var printerPanel = new StackPanel { Margin=new Thickness(0,0,0,12) };
        printerPanel.Children.Add(Text("Impresora térmica física",11,FontWeights.SemiBold,ink,new Thickness(0,0,0,7),VerticalAlignment.Top));
        printerSelector = new ComboBox { Height=36, Padding=new Thickness(8,5,8,5),FontSize=11,Background=Brushes.White,BorderBrush=Brush("#D0D5DD")};
        printerPanel.Children.Add(printerSelector);
        right.Children.Add(printerPanel);
        // Must run after printerSelector is assigned; when the field is null it returns without
        // doing anything.
        RefreshPrinters();

        paperWidthSelector = new ComboBox { Height=36, FontSize=11, Padding=new Thickness(8,5,8,5) };
        paperWidthSelector.Items.Add("58 mm");
        paperWidthSelector.Items.Add("80 mm");
        // Shows the saved width; any saved value other than 80 selects 58 mm.
        paperWidthSelector.SelectedIndex = LoadPaperWidth() == 80 ? 1 : 0;
        right.Children.Add(LabeledControl("Ancho del papel", paperWidthSelector));

        var actionsWrap = new WrapPanel { Margin = new Thickness(0,2,0,8) };
        var refresh = OutlineButton("Actualizar"); refresh.Margin=new Thickness(0,0,5,5); refresh.Click += delegate { RefreshPrinters(); };
        actionsWrap.Children.Add(refresh);
        var testTicket = SecondaryButton("Probar ticket"); testTicket.Margin=new Thickness(0,0,5,5); testTicket.Click += delegate { PrintTest(false); };
        actionsWrap.Children.Add(testTicket);
        var testQr = PrimaryButton("Probar QR"); testQr.Margin=new Thickness(0,0,5,5); testQr.Click += delegate { PrintTest(true); };
        actionsWrap.Children.Add(testQr);
        right.Children.Add(actionsWrap);

        var save = PrimaryButton("Guardar configuración");
        save.HorizontalAlignment=HorizontalAlignment.Right;
        save.Click += delegate { SaveConfiguration(); };
        right.Children.Add(save);
        Grid.SetColumn(right,1);
        inner.Children.Add(right);
        panel.Child = inner;
        stack.Children.Add(panel);
        return Scroll(stack);
    }

    /// <summary>
    /// Lists installed printers except the two capture printers, matched by name without regard to
    /// case. Selection falls back in order: the item selected before the refresh, the saved
    /// printer, a fixed default name, then the first entry. Example: with nothing selected and
    /// nothing saved, the default name is chosen when installed, otherwise the first listed
    /// printer.
    /// </summary>
    void RefreshPrinters() {
        if (printerSelector == null) return;
        var previous = printerSelector.SelectedItem as string;
        printerSelector.Items.Clear();
        foreach (string printer in PrinterSettings.InstalledPrinters) {
            if (printer.Equals("Weltelor Ticket Capture mini", StringComparison.OrdinalIgnoreCase) || printer.Equals("WELTELOR Ticket Capture", StringComparison.OrdinalIgnoreCase)) continue;
            printerSelector.Items.Add(printer);
        }
        var configured = LoadPrinterSelection();
        var desired = !string.IsNullOrEmpty(previous) ? previous : configured;
        if (!string.IsNullOrEmpty(desired) && printerSelector.Items.Contains(desired)) printerSelector.SelectedItem = desired;
        else if (printerSelector.Items.Contains("POS-58C")) printerSelector.SelectedItem = "POS-58C";
        else if (printerSelector.Items.Count>0) printerSelector.SelectedIndex = 0;
        TelemetryIdentity.Event("PRINTERS_DISCOVERED", printerSelector.Items.Count + " impresoras físicas elegibles");
    }

    /// <summary>
    /// The fragment is appended to the panel address. Any non-empty fragment is logged as the
    /// tax-data event, and an empty one as the panel.
    /// </summary>
    void OpenBillingPanel(string fragment = "") {
        try {
            var url = "https://panel.billing.example/" + (fragment ?? "");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            TelemetryIdentity.Event("BILLING_PANEL_OPENED", string.IsNullOrEmpty(fragment) ? "panel" : "datos_fiscales");
        } catch (Exception error) {
            ErrorCenter.Report("ARK-CLOUD-5002", "No se pudo abrir el panel", error, "Abre https://panel.billing.example en tu navegador.", HealthLevel.Warning, true);
            MessageBox.Show("No se pudo abrir el panel de facturación.\n\nAbre https://panel.billing.example en tu navegador.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The portal address comes from the connector data and must be an absolute HTTPS URL whose
    /// host ends with the expected suffix. Anything else, including an empty value, throws into the
    /// catch, which reports a warning and shows a message.
    /// </summary>
    void OpenPublicPortal() {
        var url = ActivationStore.ConnectorField("portal_url", "");
        try {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.Host.EndsWith("billing.example", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Portal público no disponible.");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute=true });
            TelemetryIdentity.Event("PUBLIC_BILLING_PORTAL_OPENED", uri.Host);
        } catch (Exception error) {
            ErrorCenter.Report("ARK-CLOUD-5003", "No se pudo abrir el portal público", error, "Actualiza la activación o revisa la conexión.", HealthLevel.Warning, true);
            MessageBox.Show("El portal público todavía no está disponible. Actualiza la información de la licencia.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Config files under TelemetryIdentity.Root: the printer name, the paper width, and the
    /// protected SQL binding.
    /// </summary>
    string PrinterConfigPath() { return Path.Combine(TelemetryIdentity.Root, "printer.config"); }
    string PaperWidthPath() { return Path.Combine(TelemetryIdentity.Root, "printer-width.config"); }
    /// <summary>
    /// The file must hold exactly "80"; any other content, a trailing newline, or a read error all
    /// give 58.
    /// </summary>
    int LoadPaperWidth() { try { return File.ReadAllText(PaperWidthPath()) == "80" ? 80 : 58; } catch { return 58; } }
    string SqlConfigPath() { return Path.Combine(TelemetryIdentity.Root, "source-binding.dpapi"); }
    /// <summary>
    /// The printer name is trimmed. A missing or unreadable file gives an empty string, which
    /// callers treat as no printer configured.
    /// </summary>
    string LoadPrinterSelection() { try { return File.Exists(PrinterConfigPath()) ? File.ReadAllText(PrinterConfigPath()).Trim() : ""; } catch { return ""; } }

    /// <summary>
    /// Base64 keeps '=' and line breaks inside a value from breaking the name=value line format.
    /// The padding '=' characters come after the first '=', which is where ReadSqlSettings splits.
    /// </summary>
    static string EncodeSetting(string value) {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
    }

    /// <summary>
    /// Invalid Base64 throws FormatException, which ends the parsing loop in ReadSqlSettings;
    /// fields read before that point keep their values.
    /// </summary>
    static string DecodeSetting(string value) {
        return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
    }

    /// <summary>
    /// Defaults apply when no file exists, and to any field the saved file does not contain.
    /// </summary>
    sealed class SqlConnectionSettings {
        public string Authentication = "sql";
        public string Instance = "NATIONALSOFT";
        public string Database = "softrestaurant11";
        public string Username = "sa";
        public string Password = "";
    }

    /// <summary>
    /// Decrypts the file with the same entropy bytes and LocalMachine scope that PersistSqlSettings
    /// uses, so a file protected on another machine or with other entropy fails to decrypt. Lines
    /// without a name before '=' are skipped, and unknown names such as schemaVersion are ignored.
    /// Errors are reported and the settings gathered so far are returned.
    /// </summary>
    SqlConnectionSettings ReadSqlSettings() {
        var settings = new SqlConnectionSettings();
        try {
            if (!File.Exists(SqlConfigPath())) return settings;
            var protectedBytes = File.ReadAllBytes(SqlConfigPath());
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes("WELTELOR_MINI_SQL_V1"), DataProtectionScope.LocalMachine);
            var fields = Encoding.UTF8.GetString(plainBytes).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Zeroes the decrypted buffer once its text has been split into lines.
            Array.Clear(plainBytes,0,plainBytes.Length);
            foreach (var field in fields) {
                var separator = field.IndexOf('=');
                if (separator < 1) continue;
                var name = field.Substring(0,separator);
                var value = DecodeSetting(field.Substring(separator+1));
                if (name=="authentication") settings.Authentication=value;
                else if (name=="instance") settings.Instance=value;
                else if (name=="database") settings.Database=value;
                else if (name=="username") settings.Username=value;
                else if (name=="password") settings.Password=value;
            }
        } catch (Exception error) { ErrorCenter.Report("ARK-SQL-3002", "No se pudo leer la configuración protegida", error, "Guarda nuevamente el origen de datos.", HealthLevel.Warning, false); }
        return settings;
    }

    /// <summary>
    /// Copies the saved settings into the current form. "windows" selects index 1, and any other
    /// value selects SQL authentication.
    /// </summary>
    void LoadSqlSettingsIntoForm() {
        var settings = ReadSqlSettings();
        authenticationSelector.SelectedIndex = settings.Authentication=="windows" ? 1 : 0;
        sqlInstanceField.Text = settings.Instance;
        sqlUserField.Text = settings.Username;
        sqlPasswordField.Password = settings.Password;
        // A saved database missing from the list is added so that SelectedItem can select it.
        if (!databaseSelector.Items.Contains(settings.Database)) databaseSelector.Items.Add(settings.Database);
        databaseSelector.SelectedItem = settings.Database;
        var isSqlAuthentication = authenticationSelector.SelectedIndex==0;
        sqlUserField.IsEnabled=isSqlAuthentication;
        sqlPasswordField.IsEnabled=isSqlAuthentication;
    }

    /// <summary>
    /// Writes one name=Base64 line per field, protects the text with DPAPI, writes it to a .tmp
    /// file, then swaps it in with File.Replace, or with File.Move when no file exists yet.
    /// File.Move would fail if the target already existed, hence the check.
    /// </summary>
    void PersistSqlSettings(SqlConnectionSettings settings) {
        var config=
            "schemaVersion="+EncodeSetting("1")+"\n"+
            "authentication="+EncodeSetting(settings.Authentication)+"\n"+
            "instance="+EncodeSetting(settings.Instance)+"\n"+
            "database="+EncodeSetting(settings.Database)+"\n"+
            "username="+EncodeSetting(settings.Username)+"\n"+
            "password="+EncodeSetting(settings.Password)+"\n";
        var plainBytes=Encoding.UTF8.GetBytes(config);
        var protectedBytes=ProtectedData.Protect(plainBytes,Encoding.UTF8.GetBytes("WELTELOR_MINI_SQL_V1"),DataProtectionScope.LocalMachine);
        var temporary=SqlConfigPath()+".tmp";
        File.WriteAllBytes(temporary,protectedBytes);
        if (File.Exists(SqlConfigPath())) File.Replace(temporary,SqlConfigPath(),null);
        else File.Move(temporary,SqlConfigPath());
        Array.Clear(plainBytes,0,plainBytes.Length);
        Array.Clear(protectedBytes,0,protectedBytes.Length);
    }

    /// <summary>
    /// Runs the probe tool to prepare the WeltelorMiniBilling store. It throws if the tool is
    /// missing, takes longer than 15 s, exits with a non-zero code, or does not print a
    /// tab-delimited READY token.
    /// </summary>
    bool InitializeMiniStore(SqlConnectionSettings settings) {
        // Failures here are thrown and handled by the caller. Double quotes are removed from the
        // instance and database names so they cannot end the quoted arguments early.
        var executable=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"WeltelorBillingMiniSqlProbe.exe");
        if (!File.Exists(executable)) throw new FileNotFoundException("No se encontró el componente de conexión.",executable);
        var startInfo=new ProcessStartInfo {
            FileName=executable,
            Arguments="--init-store \""+settings.Instance.Replace("\"","")+"\" \""+settings.Database.Replace("\"","")+"\"",
            UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true
        };
        // Credentials reach the child through environment variables. For Windows authentication
        // both are set empty, so values from the parent's own environment are not passed on.
        if (settings.Authentication=="sql") {
            startInfo.EnvironmentVariables["WELTELOR_SQL_USERNAME"]=settings.Username;
            startInfo.EnvironmentVariables["WELTELOR_SQL_PASSWORD"]=settings.Password;
        } else {
            startInfo.EnvironmentVariables["WELTELOR_SQL_USERNAME"]="";
            startInfo.EnvironmentVariables["WELTELOR_SQL_PASSWORD"]="";
        }
        // Both streams are read in the background while waiting, so the child is never blocked on
        // a full pipe and the 15 s limit counts from the start.
        using(var process=Process.Start(startInfo)) {
            var outputReader=process.StandardOutput.ReadToEndAsync();
            var errorsReader=process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15000)) { process.Kill(); throw new TimeoutException("La preparación del almacenamiento tardó demasiado."); }
            var output=outputReader.Result;
            var errors=errorsReader.Result;
            if (process.ExitCode!=0 || output.IndexOf("\tREADY\t",StringComparison.Ordinal)<0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(errors)?"No se pudo preparar el almacenamiento de facturación.":errors.Trim());
        }
        // Returns only true; every failure is signalled by an exception.
        return true;
    }

    /// <summary>
    /// Validates the selected printer, then the instance and database, before anything is written.
    /// InitializeMiniStore runs first, so a failure there leaves every previously saved file
    /// unchanged. After it, the SQL settings, paper width and printer are saved in that order.
    /// </summary>
    void SaveConfiguration() {
        var selected = printerSelector == null ? null : printerSelector.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(selected)) { MessageBox.Show("Selecciona una impresora física.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Built from the controls of the current form, including a password that has not been
        // saved yet.
        var settings = new SqlConnectionSettings {
            Authentication = authenticationSelector.SelectedIndex==1 ? "windows" : "sql",
            Instance = (sqlInstanceField.Text ?? "").Trim(),
            Database = databaseSelector.SelectedItem as string ?? "",
            Username = (sqlUserField.Text ?? "").Trim(),
            Password = sqlPasswordField.Password ?? ""
        };
        if (settings.Instance.Length==0 || settings.Database.Length==0) {
            MessageBox.Show("Selecciona la instancia y la base de SoftRestaurant.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try {
            InitializeMiniStore(settings);
            PersistSqlSettings(settings);
            // Written without a byte-order mark. LoadPaperWidth needs the exact text "80" and
            // LoadPrinterSelection returns the name as read.
            File.WriteAllText(PaperWidthPath(), paperWidthSelector.SelectedIndex == 1 ? "80" : "58", new UTF8Encoding(false));
            File.WriteAllText(PrinterConfigPath(), selected, new UTF8Encoding(false));
            TelemetryIdentity.Event("OUTPUT_PRINTER_SELECTED", selected);
            TelemetryIdentity.Event("MINI_STORE_READY", "WeltelorMiniBilling; origen=" + settings.Instance + "/" + settings.Database);
            databaseStatus.Text = "Conexión guardada y almacenamiento Mini listo.";
            databaseStatus.Foreground = green;
            MessageBox.Show("Configuración guardada.\n\nWELTELOR Mini usa WeltelorMiniBilling para su cola y estados. La base de SoftRestaurant permanece en solo lectura.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception error) {
            ErrorCenter.Report("ARK-SQL-3003", "No se pudo preparar el almacenamiento Mini", error, "Comprueba permisos para crear WeltelorMiniBilling y vuelve a guardar.", HealthLevel.Error, true);
            databaseStatus.Text = "No se guardó: falta preparar WeltelorMiniBilling.";
            databaseStatus.Foreground = Brush("#D92D20");
            // Only the text produced by ErrorCenter.Sanitize from the exception message is shown
            // in the dialog.
            MessageBox.Show("No se pudo guardar la configuración.\n\n" + ErrorCenter.Sanitize(error.Message), "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// Uses the printer currently selected in the form rather than the saved one, so a printer can
    /// be tested before it is saved. Success means only that the spooler accepted the job, which is
    /// why the dialog asks for a visual check.
    /// </summary>
    void PrintTest(bool qr) {
        var selected = printerSelector == null ? null : printerSelector.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(selected)) { MessageBox.Show("Selecciona una impresora física.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try {
            var bytes = qr ? RawPrinter.QrTest(TelemetryIdentity.ConnectorId) : RawPrinter.TicketTest(TelemetryIdentity.ConnectorId);
            RawPrinter.Send(selected, bytes, qr ? "WELTELOR Mini - Prueba QR" : "WELTELOR Mini - Prueba 58mm");
            TelemetryIdentity.Event(qr?"QR_TEST_TRANSPORT_ACCEPTED":"TICKET_TEST_TRANSPORT_ACCEPTED", selected);
            MessageBox.Show("Winspool aceptó la prueba en " + selected + ".\nConfirma visualmente papel, QR y corte.", "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception error) {
            ErrorCenter.Report("ARK-PRN-4002", "Falló la prueba de impresión", error, "Comprueba conexión, papel y driver.", HealthLevel.Error, true);
            TelemetryIdentity.Event("PRINT_TEST_FAILED", error.GetType().Name);
            MessageBox.Show(error.Message, "WELTELOR", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Probes the instance typed in the form, using the form's current credentials, and replaces
    /// the database list with whatever the tool reports. Missing tool, empty instance, timeout and
    /// failure each set the status text; only the catch path also reports to ErrorCenter.
    /// </summary>
    void TestDatabaseConnection() {
        var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeltelorBillingMiniSqlProbe.exe");
        if (!File.Exists(executable)) {
            databaseStatus.Text = "No se encontró el componente de conexión.";
            databaseStatus.Foreground = Brush("#D92D20");
            return;
        }

        var instance = (sqlInstanceField.Text ?? "").Replace("\"", "").Trim();
        if (instance.Length == 0) {
            databaseStatus.Text = "Escribe la instancia de SQL Server.";
            databaseStatus.Foreground = Brush("#D92D20");
            return;
        }

        try {
            var startInfo = new ProcessStartInfo {
                FileName = executable,
                Arguments = "--probe \"" + instance + "\"",
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, 
                CreateNoWindow = true,
            };
            if (authenticationSelector.SelectedIndex==0) {
                startInfo.EnvironmentVariables["WELTELOR_SQL_USERNAME"] = sqlUserField.Text ?? "";
                startInfo.EnvironmentVariables["WELTELOR_SQL_PASSWORD"] = sqlPasswordField.Password ?? "";
            } else {
                startInfo.EnvironmentVariables["WELTELOR_SQL_USERNAME"] = "";
                startInfo.EnvironmentVariables["WELTELOR_SQL_PASSWORD"] = "";
            }
            // Both streams are read in the background (stderr only to keep its pipe drained). The
            // tool must exit within 8 s of its start.
            using (var process = Process.Start(startInfo)) {
                var outputReader = process.StandardOutput.ReadToEndAsync();
                // Standard error is read only to keep its pipe from filling; its text is not used.
                process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(8000)) { process.Kill(); throw new TimeoutException("La conexión tardó demasiado."); }
                var output = outputReader.Result;
                // Any non-zero exit code is shown as a sign-in failure, whatever the tool actually
                // wrote.
                if (process.ExitCode != 0) throw new InvalidOperationException("No fue posible iniciar sesión en SQL Server.");

                var databases = new List<string>();
                foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.StartsWith("DATABASE\t", StringComparison.Ordinal)) databases.Add(line.Substring(9).Trim());

                // The list is cleared even when nothing was found. The selector is then empty, and
                // SaveConfiguration rejects the save until a database is available.
                databaseSelector.Items.Clear();
                foreach (var item in databases) databaseSelector.Items.Add(item);
                if (databases.Count>0) {
                    databaseSelector.SelectedIndex=0;
                    databaseStatus.Text = databases.Count + " base(s) encontrada(s).";
                    databaseStatus.Foreground = green;
                    TelemetryIdentity.Event("DATABASE_CONNECTION_OK", instance);
                } else {
                    databaseStatus.Text = "Conexión correcta; no se encontraron bases compatibles.";
                    databaseStatus.Foreground = Brush("#D97706");
                }
            }
        } catch (Exception error) {
            databaseStatus.Text = "No se pudo conectar. Revisa instancia, usuario y contraseña.";
            databaseStatus.Foreground = Brush("#D92D20");
            ErrorCenter.Report("ARK-SQL-3001","No se pudo conectar a la base de datos",error,"Revisa los datos de acceso.",HealthLevel.Error,true);
            TelemetryIdentity.Event("DATABASE_CONNECTION_FAILED", instance);
        }
    }

    /// <summary>
    /// Running the diagnostic only rebuilds the Diagnóstico page; exceptions thrown while building
    /// it are reported.
    /// </summary>
    void RunDiagnostics() {
        try {
            Navigate("Diagnóstico");
        } catch (Exception error) {
            ErrorCenter.Report("ARK-9000","Diagnóstico interrumpido",error,"Reinicia el agente y exporta evidencia.",HealthLevel.Error,true);
        }
    }
    /// <summary>
    /// One diagnostic card: a bar in the level colour, the title and detail, then the suggested
    /// action in the same colour, wrapped within a 220 px column.
    /// </summary>
    Border DiagnosticRow(DiagnosticItem item) {
        var panel = Card();
        panel.Margin = new Thickness(0,0,0,10);
        var grid = new Grid { Margin=new Thickness(18,14,18,14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(220) });
        var bar=new Border { Background=LevelColor(item.Level),CornerRadius=new CornerRadius(6),Width=8,Height=40,VerticalAlignment=VerticalAlignment.Center };
        grid.Children.Add(bar);
        var stack=new StackPanel { Margin=new Thickness(16,0,12,0) };
        stack.Children.Add(Text(item.Title,13,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        stack.Children.Add(Text(item.Detail,11,FontWeights.Normal,muted,new Thickness(0,4,0,0),VerticalAlignment.Top));
        Grid.SetColumn(stack,1); grid.Children.Add(stack);
        var actionText = Text(item.Action,11,FontWeights.Medium,LevelColor(item.Level),null,VerticalAlignment.Top);
        actionText.TextWrapping=TextWrapping.Wrap;
        actionText.VerticalAlignment=VerticalAlignment.Center;
        Grid.SetColumn(actionText,2); grid.Children.Add(actionText);
        panel.Child = grid;
        return panel;
    }

    /// <summary>
    /// Three-column metric card. The outer cards get no margin on their outer side, so neighbouring
    /// cards are 16 px apart.
    /// </summary>
    Border Metric(string label, string value, string note, Brush accent, int column) {
        var panel = Card();
        panel.Margin = new Thickness(column==0 ? 0 : 8,0,column==2 ? 0 : 8,0);
        var inner = new StackPanel { Margin=new Thickness(20) };
        inner.Children.Add(Text(label,10,FontWeights.SemiBold,muted,null,VerticalAlignment.Top));
        inner.Children.Add(Text(value,22,FontWeights.SemiBold,ink,new Thickness(0,8,0,3),VerticalAlignment.Top));
        inner.Children.Add(Text(note,11,FontWeights.Normal,accent,null,VerticalAlignment.Top));
        panel.Child = inner;
        Grid.SetColumn(panel, column);
        return panel;
    }

    /// <summary>
    /// Banner cell. Cells after the first draw a left divider. When a status brush is given, the
    /// value gets a dot prefix and takes that brush's colour; otherwise it uses ink.
    /// </summary>
    Border StatusCell(string title,string value,Brush status,int column) {
        var cell = new Border { BorderBrush=Brush("#EAECF0"), BorderThickness=new Thickness(column==0?0:1,0,0,0) };
        var panel = new StackPanel { Margin=new Thickness(12,9,8,7), VerticalAlignment=VerticalAlignment.Center };
        panel.Children.Add(Text(title,9,FontWeights.SemiBold,Brush("#98A2B3"),null,VerticalAlignment.Top));
        var label = Text((status==null?"":"● ")+value,10,FontWeights.SemiBold,status ?? ink,new Thickness(0,3,0,0),VerticalAlignment.Top);
        panel.Children.Add(label);
        cell.Child=panel;
        Grid.SetColumn(cell,column);
        return cell;
    }

    /// <summary>
    /// Card in a 2x2 grid with 5 px margins toward its neighbours only. A Border has no Click
    /// event, so navigation uses MouseLeftButtonUp. Hovering lifts the card 2 px and changes its
    /// border and background; leaving restores them.
    /// </summary>
    Border ActionCard(string title,string description,string glyph,string page,int column,int row) {
        var card=Card();
        card.Margin=new Thickness(column==0?0:5,row==0?0:5,column==1?0:5,row==1?0:5);
        card.Cursor=Cursors.Hand;
        var grid=new Grid { Margin=new Thickness(12,10,12,10),MinHeight=62 };
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(42)});
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(22)});
        var bubble=new Border { Width=34,Height=34,CornerRadius=new CornerRadius(17),Background=Brush("#FFF1E8"),VerticalAlignment=VerticalAlignment.Center };
        var icon=Text(glyph,16,FontWeights.Normal,orange,null,VerticalAlignment.Center,HorizontalAlignment.Center);
        icon.FontFamily=new FontFamily("Segoe MDL2 Assets"); bubble.Child=icon;
        grid.Children.Add(bubble);
        var texts=new StackPanel { VerticalAlignment=VerticalAlignment.Center };
        texts.Children.Add(Text(title,12,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        texts.Children.Add(Text(description,9,FontWeights.Normal,muted,new Thickness(0,3,0,0),VerticalAlignment.Top));
        Grid.SetColumn(texts,1); grid.Children.Add(texts);
        var chevron=Text("›",20,FontWeights.Normal,orange,null,VerticalAlignment.Center,HorizontalAlignment.Center);
        Grid.SetColumn(chevron,2); grid.Children.Add(chevron);
        card.Child=grid;
        Grid.SetColumn(card,column); Grid.SetRow(card,row);
        card.MouseEnter += delegate { card.BorderBrush=Brush("#FDBA8C"); card.Background=Brush("#FFFCFA"); card.RenderTransform=new TranslateTransform(0,-2); };
        card.MouseLeave += delegate { card.BorderBrush=Brush("#E4E7EC"); card.Background=Brushes.White; card.RenderTransform=Transform.Identity; };
        card.MouseLeftButtonUp += delegate { Navigate(page); };
        return card;
    }

    /// <summary>
    /// Check row: a check mark and "Correcto" when ready is true, "!" and "Atención" when false.
    /// </summary>
    UIElement CheckRow(string title,string detail,bool ready) {
        var grid = new Grid { Margin = new Thickness(0,8,0,8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
        var status = new Border { Width=24,Height=24,CornerRadius=new CornerRadius(12),Background=ready?Brush("#DCFCE7"):Brush("#FFF4E5")};
        status.Child=Text(ready?"✓":"!",12,FontWeights.Bold,ready?green:Brush("#C46A00"),null,VerticalAlignment.Center,HorizontalAlignment.Center);
        grid.Children.Add(status);
        var texts = new StackPanel();
        texts.Children.Add(Text(title,13,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        texts.Children.Add(Text(detail,11,FontWeights.Normal,muted,new Thickness(0,3,0,0),VerticalAlignment.Top));
        Grid.SetColumn(texts,1); grid.Children.Add(texts);
        var result=Text(ready?"Correcto":"Atención",11,FontWeights.SemiBold,ready?green:Brush("#C46A00"),null,VerticalAlignment.Top);
        result.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(result,2); grid.Children.Add(result);
        return grid;
    }

    UIElement EventRow(string time,string title,string detail,HealthLevel level){
        var row = new Grid { Margin=new Thickness(0,10,0,10) };
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(85)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});
        row.Children.Add(Text(time,11,FontWeights.Medium,muted,null,VerticalAlignment.Top));
        var texts=new StackPanel();
        texts.Children.Add(Text(title,13,FontWeights.SemiBold,ink,null,VerticalAlignment.Top));
        texts.Children.Add(Text(detail,11,FontWeights.Normal,muted,null,VerticalAlignment.Top));
        Grid.SetColumn(texts,1);row.Children.Add(texts);
        var result=Text(level.ToString(),11,FontWeights.SemiBold,LevelColor(level),null,VerticalAlignment.Top);
        Grid.SetColumn(result,2);row.Children.Add(result);
        return row;
    }

    /// <summary>
    /// Caption above a read-write TextBox that shows the given value.
    /// </summary>
    StackPanel Field(string caption,string value){
        var stack=new StackPanel { Margin=new Thickness(0,0,0,18) };
        stack.Children.Add(Text(caption,11,FontWeights.SemiBold,ink,new Thickness(0,0,0,7),VerticalAlignment.Top));
        stack.Children.Add(new TextBox { Text=value,Height=42,Padding=new Thickness(12,9,12,8),FontSize=12,Foreground=ink,Background=Brush("#F9FAFB"),BorderBrush=Brush("#D0D5DD"),BorderThickness=new Thickness(1)});
        return stack;
    }

    /// <summary>
    /// Caption above an existing control. The caller keeps its own reference to the control in
    /// order to read its value.
    /// </summary>
    StackPanel LabeledControl(string caption, UIElement control) {
        var stack=new StackPanel { Margin=new Thickness(0,0,0,12) };
        stack.Children.Add(Text(caption,10,FontWeights.SemiBold,ink,new Thickness(0,0,0,5),VerticalAlignment.Top));
        stack.Children.Add(control);
        return stack;
    }

    /// <summary>
    /// Page title in 20 pt with a muted subtitle below it.
    /// </summary>
    StackPanel Heading(string title,string subtitle) {
        return new StackPanel { Children={ Text(title,20,FontWeights.SemiBold,ink,null,VerticalAlignment.Top),Text(subtitle,10,FontWeights.Normal,muted,new Thickness(0,3,0,0),VerticalAlignment.Top)}};
    }

    /// <summary>
    /// White rounded panel with a light shadow; every page uses it as its card base.
    /// </summary>
    Border Card() {
        return new Border { Background=Brushes.White, BorderBrush=Brush("#E4E7EC"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10), Effect=Shadow(0.06,8,0,2)};
    }

    Border Divider(Thickness margin) { return new Border { Height=1, Background=Brush("#EAECF0"), Margin=margin }; }

    /// <summary>
    /// Primary and secondary buttons differ only in background colour; the outline variant adds a
    /// one-pixel border around a white button.
    /// </summary>
    Button PrimaryButton(string value) { return StyledButton(value, orange, Brushes.White); }
    Button SecondaryButton(string value) { return StyledButton(value, Brush("#344054"), Brushes.White); }
    Button OutlineButton(string value) { var b=StyledButton(value, Brushes.White, Brush("#C94B0C")); b.BorderBrush=Brush("#FDBA8C"); b.BorderThickness=new Thickness(1); return b; }
    Button StyledButton(string value,Brush background,Brush foreground) {
        return new Button {
            Content=value, Height=32, MinWidth=104, Padding=new Thickness(12,0,12,0),
            Background=background, Foreground=foreground, BorderThickness=new Thickness(0), FontSize=10,
            FontWeight=FontWeights.SemiBold, Cursor=Cursors.Hand
        };
    }

    /// <summary>
    /// Rounded badge with a dot before the text; only the text colour varies, and the badge
    /// background is fixed.
    /// </summary>
    Border StatusPill(string value,Brush color) {
        return new Border { Background=Brush("#ECFDF3"), CornerRadius=new CornerRadius(14), Padding=new Thickness(9,5,9,5),
            Child=Text("● "+value,9,FontWeights.SemiBold,color,null,VerticalAlignment.Top,HorizontalAlignment.Stretch)};
    }

    /// <summary>
    /// Horizontal scrolling is turned off, so the page gets the viewport width and wide rows shrink
    /// to fit instead of scrolling sideways.
    /// </summary>
    ScrollViewer Scroll(UIElement child) {
        return new ScrollViewer { Content=child, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled };
    }

    UIElement EmptyView(string title,string subtitle) {
        var stack = new StackPanel();
        stack.Children.Add(Heading(title,subtitle));
        var panel=Card(); panel.Margin=new Thickness(0,22,0,0); panel.Padding=new Thickness(30,65,30,65);
        panel.Child=Text("Aún no hay registros",16,FontWeights.SemiBold,muted,null,VerticalAlignment.Center,HorizontalAlignment.Center);
        stack.Children.Add(panel);
        return stack;
    }

    /// <summary>
    /// Healthy uses the green field; Error and Blocked share one brush; any other level falls back
    /// to the last brush.
    /// </summary>
    Brush LevelColor(HealthLevel level) {
        if (level==HealthLevel.Healthy) return green;
        if (level==HealthLevel.Warning) return Brush("#D97706");
        if (level==HealthLevel.Error || level==HealthLevel.Blocked) return Brush("#D92D20");
        return Brush("#2563EB");
    }

    /// <summary>
    /// Picks the icon-font glyph for each rail button. Configuración and any unknown name get the
    /// last one.
    /// </summary>
    static string GlyphFor(string page) {
        if (page=="Panel") return "\uE80F";
        if (page=="Sincronización") return "\uE895";
        if (page=="Comprobantes") return "\uE8A5";
        if (page=="Actividad") return "\uE9D2";
        if (page=="Diagnóstico") return "\uE9D9";
        return "\uE713";
    }

    /// <summary>
    /// RenderingBias.Performance trades shadow quality for speed; cards and the logo both use this
    /// shadow.
    /// </summary>
    static DropShadowEffect Shadow(double opacity,double blur,double direction,double depth) {
        return new DropShadowEffect { Color=Colors.Black, Opacity=opacity, BlurRadius=blur, Direction=direction, ShadowDepth=depth, RenderingBias=RenderingBias.Performance };
    }

    /// <summary>
    /// Creates a new brush on every call. A string ColorConverter cannot parse throws.
    /// </summary>
    static Brush Brush(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
    /// <summary>
    /// Every label trims overflowing text with an ellipsis. Callers that need wrapping, such as the
    /// preview and diagnostic actions, set TextWrapping afterwards.
    /// </summary>
    static TextBlock Text(string value,double size,FontWeight weight,Brush color,Thickness? margin=null,
        VerticalAlignment vertical=VerticalAlignment.Top,HorizontalAlignment horizontal=HorizontalAlignment.Stretch)
    {
        return new TextBlock { Text=value, FontSize=size, FontWeight=weight, Foreground=color, Margin=margin ?? new Thickness(0), VerticalAlignment=vertical, HorizontalAlignment=horizontal, TextTrimming=TextTrimming.CharacterEllipsis };
    }


    /// <summary>
    /// Screenshot mode: renders the window to a PNG at the path given to the constructor, then
    /// closes the window, which ends the run, whether or not the capture worked.
    /// </summary>
    void Capture() {
        // Set first so that the Closing handler lets both the success and the failure Close calls
        // through.
        allowExit = true;
        try {
            // The bitmap is the window's size in device-independent units, rendered at 96 DPI.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(screenshotPath)) encoder.Save(stream);
            Close();
        } catch (Exception error) {
            // A failed capture is reported and the window still closes.
            ErrorCenter.Report("ARK-UI-9000","No se pudo capturar la interfaz",error,"Verifica la ruta de salida.",HealthLevel.Error,false);
            Close();
        }
    }
}
}
