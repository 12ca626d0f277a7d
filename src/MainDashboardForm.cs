/*
 * Builds and runs the main window of the print monitor: the list of watched folders, the printer
 * settings, a live feed of processed tickets, a tray icon and a background update check. The
 * constructor builds the controls, forces a window handle, loads today's tickets and then
 * subscribes to the static events of FolderWatcherService and CloudSyncService before starting
 * them. Those events can fire on other threads, so their handlers re-post themselves through
 * BeginInvoke. Configuration is shared through ConfigManager.Current: most controls write to it
 * and call ConfigManager.Save as soon as they change. Closing the window only hides it in the
 * tray. The process ends only through Application.Exit, called by the PIN-protected tray item or
 * after the installer starts.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// Main window that owns the lifetime of the background services. It starts them in the
    /// constructor and stops them in Dispose, so disposing this form also ends the folder watching
    /// and the local bridge.
    /// </summary>
    public class MainDashboardForm : Form
    {
        /// <summary>
        /// Header badge that shows the online or offline state. Only OnOnlineChangedThreadSafe
        /// changes its text and colours after construction.
        /// </summary>
        private Label lblStatusPill;
        /// <summary>
        /// Shows the terminal name from config. It is rebuilt after the settings dialog closes,
        /// because that dialog can rename the terminal.
        /// </summary>
        private Label lblTerminal;
        /// <summary>
        /// Each row's Text is a SystemName. The remove and saved-ticket actions match it
        /// case-insensitively against ConfigManager.Current.WatchedFolders, so the list must be
        /// rebuilt through RefrescarCarpetas whenever that list changes.
        /// </summary>
        private ListView lvFolders;
        private ComboBox cmbPrinters;
        private CheckBox chkCutPaper;
        /// <summary>
        /// Each item's Tag holds the TicketInfo it shows, and sub-item 4 is the status column that
        /// OnLiveVoid rewrites in place. Reprint, void and delete act only on the first selected
        /// item.
        /// </summary>
        private ListView lvLiveLog;
        private NotifyIcon trayIcon;
        /// <summary>
        /// The user can close the widget, which disposes it. Every use checks for null and
        /// IsDisposed, and the toolbar and tray actions create a new instance when needed.
        /// </summary>
        private FloatingWidgetForm widgetForm;
        /// <summary>
        /// Gate read by OnFormClosing. It is set to true only just before Application.Exit, either
        /// after the PIN check from the tray or after the update installer has started.
        /// </summary>
        private bool allowExit = false;
        /// <summary>
        /// A single flag shared by the update check and the update install, so that only one of
        /// them runs at a time. It is set and reset on the UI thread; the worker threads reset it
        /// only through BeginInvoke.
        /// </summary>
        private bool updateCheckRunning = false;

        /// <summary>
        /// The order of the steps matters: the controls must exist before the feed is loaded, and
        /// the handle must exist before any service can post events back to this form.
        /// </summary>
        public MainDashboardForm()
        {
            // This must come first because CargarTicketsDeHoy and the event handlers below use
            // lvLiveLog and lblStatusPill, which are only created here.
            InitializeUI();
            // Runs after InitializeUI because the tray falls back to this.Icon, which InitializeUI
            // sets when the icon file is present.
            InitializeTray();

            // Start Services
            CreateHandle(); // Los avisos del vigilante llegan por BeginInvoke aunque la ventana aún no se haya mostrado
            // Fills the feed with today's tickets before the watcher starts. Tickets processed
            // after that are added at the top by OnTicketProcessedThreadSafe instead of triggering
            // a full reload.
            CargarTicketsDeHoy();
            // These handlers are subscribed before FolderWatcherService.Start so that the first
            // ticket the watcher handles already reaches the feed.
            FolderWatcherService.OnTicketProcessed += OnTicketProcessedThreadSafe;
            FolderWatcherService.OnLogMessage += OnLogMessageThreadSafe;
            // Online-state changes come from the sync service, possibly on a worker thread. The
            // handler marshals them onto the UI thread before it recolours the status badge.
            CloudSyncService.OnOnlineStateChanged += OnOnlineChangedThreadSafe;
            // The watcher is started only after all subscriptions are in place.
            FolderWatcherService.Start();
            // El modo PILOTO no arranca el puente local del puerto 18181.
            if (!Program.IsPilot)
                HttpBridgeService.Start();
            // Start Floating Widget SubForm
            CloudSyncService.ForceSyncAllToday(ConfigManager.Current.HistoryRootPath);
            // The floating widget opens at once, next to the main window, and keeps its own
            // reference so the toolbar, the tray and ticket events can refresh or reopen it.
            widgetForm = new FloatingWidgetForm();
            widgetForm.Show();

            // Comprobación diferida de actualizaciones.
            Shown += (sender, args) =>
            {
                // The automatic check passes manual=false, so it shows a dialog only when a newer
                // release is found. Errors and the up-to-date case stay silent. It waits for Shown
                // so that any prompt has a visible owner.
                if (!Program.IsPilot) BeginUpdateCheck(false);
            };
        }

        /// <summary>
        /// Builds the whole control tree in code: the header with its title, status and toolbar,
        /// and a body with folders, printer settings and the live feed. It wires every button to
        /// its handler. The body is added before the header so that docking lays them out
        /// correctly.
        /// </summary>
        private void InitializeUI()
        {
            this.Text = "PrintBridge Enterprise POS - Monitor & Print Service";
            // Ventana ajustada al área útil de la pantalla, con un mínimo compacto
            // pero redimensionable y maximizable.
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // Clamps the width between 740 and 950 based on the working area minus 20. For
            // example, a 1366-pixel-wide area gives 950, a 800-pixel area gives 780, and a
            // 700-pixel area is raised to 740.
            int width = Math.Min(950, Math.Max(740, workingArea.Width - 20));
            // Same clamp for the height, between 500 and 700, using the working area minus 40. A
            // 768-pixel area gives 700, a 600-pixel area gives 560, and a 500-pixel area is raised
            // to 500.
            int height = Math.Min(700, Math.Max(500, workingArea.Height - 40));
            this.Size = new Size(width, height);
            // The minimum size is smaller than the clamped start size, so the user can still
            // shrink the window on small screens.
            this.MinimumSize = new Size(700, 460);
            this.MaximizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);
            this.KeyPreview = true; // Para capturar hotkeys globales en el formulario
            this.KeyDown += (s, e) =>
            {
                // F8 starts a manual check, which reports errors and the up-to-date case. Marking
                // it Handled stops the key from reaching the focused child control.
                if (e.KeyCode == Keys.F8)
                {
                    BeginUpdateCheck(true); // Actualización manual vía atajo F8
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.F3 || (e.Control && e.KeyCode == Keys.F))
                {
                    // F3 and Ctrl+F open the search dialog modally. The feed is reloaded
                    // afterwards because a reprint or deletion there may have changed today's
                    // files.
                    using (TicketSearchForm searchForm = new TicketSearchForm())
                        searchForm.ShowDialog(this);
                    CargarTicketsDeHoy(); // Refrescar si reimprimió o eliminó
                }
            };

            // Set app icon
            try
            {
                // The icon is read from an assets folder next to the executable. A missing file or
                // an unreadable icon leaves the default form icon, because the catch swallows the
                // error.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "app.ico");
                if (File.Exists(iconPath))
                    this.Icon = new Icon(iconPath);
            }
            catch { }

            // 1. Header Panel
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 120,
                BackColor = Color.FromArgb(30, 41, 59)
            };

            // The top half of the header holds the title, the status badge, the terminal label and
            // the update and pairing buttons. The bottom half holds the toolbar.
            Panel pnlHeaderTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = Color.FromArgb(30, 41, 59),
                Padding = new Padding(20, 10, 20, 10)
            };

            Label lblTitle = new Label
            {
                Text = "PrintBridge Enterprise POS",
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                AutoSize = true,
                Location = new Point(20, 10)
            };

            Label lblSub = new Label
            {
                Text = "Servicio Corporativo de Monitoreo e Impresión | 🌐 Puente Web Chrome Activo (:18181)",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(22, 38)
            };

            // Anchored to the top and right so it keeps its distance from the right edge of the
            // header as the window is resized. OnOnlineChangedThreadSafe later swaps its text and
            // colours between the online and offline variants.
            lblStatusPill = new Label
            {
                Text = "🟢 EN LÍNEA | ACTIVO",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 197, 94),
                BackColor = Color.FromArgb(20, 83, 45),
                Padding = new Padding(8, 4, 8, 4),
                AutoSize = true,
                Location = new Point(pnlHeaderTop.Width - 210, 14),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            // Anchored like the status badge, so the two stay aligned on the right as the window
            // widens.
            lblTerminal = new Label
            {
                Text = "🖥️ Terminal: " + ConfigManager.Current.TerminalName,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(226, 232, 240),
                AutoSize = true,
                Location = new Point(pnlHeaderTop.Width - 210, 42),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            pnlHeaderTop.Controls.Add(lblTitle);
            pnlHeaderTop.Controls.Add(lblSub);
            pnlHeaderTop.Controls.Add(lblStatusPill);
            pnlHeaderTop.Controls.Add(lblTerminal);

            // Update button (F8)
            Button btnUpdate = new Button
            {
                Text = "Actualizar (F8)",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Size = new Size(115, 27),
                Location = new Point(500, 12),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White
            };
            // The button passes manual=true, so failures and the up-to-date result are reported in
            // a dialog, unlike the silent check started at Shown.
            btnUpdate.Click += (sender, args) => BeginUpdateCheck(true);
            pnlHeaderTop.Controls.Add(btnUpdate);

            // Chrome pairing button
            Button btnChrome = new Button
            {
                Text = "Vincular Chrome",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Size = new Size(115, 22),
                Location = new Point(500, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(13, 148, 136),
                ForeColor = Color.White
            };
            // Copies the browser pairing key only when the local bridge can serve it. In pilot
            // mode, or when the bridge is not running, it shows an explanation instead and copies
            // nothing.
            btnChrome.Click += (sender, args) =>
            {
                if (Program.IsPilot)
                {
                    MessageBox.Show(this, "El puente Chrome no funciona en modo piloto. Utiliza la version instalada.", "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!HttpBridgeService.IsRunning)
                {
                    MessageBox.Show(this, "El servicio local de Chrome no esta activo. Comprueba el puerto 18181.", "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                try
                {
                    // The pairing key goes straight to the clipboard. Any exception from fetching
                    // it or writing the clipboard, for example when another process holds the
                    // clipboard, ends in the error message below.
                    Clipboard.SetText(HttpBridgeService.GetChromePairingCode());
                    MessageBox.Show(this, "Clave copiada al portapapeles. Abre la extension PrintBridge en Chrome, pega la clave en 'Vinculacion' y pulsa Guardar. No compartas esta clave con nadie.", "Vincular Chrome", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    MessageBox.Show(this, "No se pudo copiar la clave local. Vuelve a intentarlo.", "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            pnlHeaderTop.Controls.Add(btnChrome);

            // Docked to the bottom of the 120-pixel header, so it takes the lower 52 pixels while
            // pnlHeaderTop, docked Top, takes the upper part.
            Panel pnlHeaderBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = Color.FromArgb(24, 33, 47),
                Padding = new Padding(15, 8, 15, 8)
            };

            // Toolbar buttons are 135 pixels wide and placed 140 pixels apart, starting at x = 15:
            // 15, 155, 295, 435, 575 and 715, which leaves a 5-pixel gap between them.
            Button btnDaily = CreateToolbarButton("📊 Cuadre de Caja", Color.FromArgb(14, 165, 233), 15);
            btnDaily.Click += (s, e) =>
            {
                using (DailyReportForm rep = new DailyReportForm())
                    rep.ShowDialog(this);
            };

            // Recreates the widget if the user closed it, since a closed form is disposed and
            // cannot be shown again.
            Button btnWidget = CreateToolbarButton("📋 Widget Flotante", Color.FromArgb(16, 185, 129), 155);
            btnWidget.Click += (s, e) =>
            {
                if (widgetForm == null || widgetForm.IsDisposed)
                    widgetForm = new FloatingWidgetForm();
                widgetForm.Show();
                widgetForm.BringToFront();
            };

            // Shares OnLiveVoid with the feed button and the context menu, so it always acts on
            // the selection in lvLiveLog.
            Button btnVoid = CreateToolbarButton("❌ Anular Ticket", Color.FromArgb(220, 38, 38), 295);
            btnVoid.Click += OnLiveVoid;

            Button btnSync = CreateToolbarButton("🔄 Sincronizar Hoy", Color.FromArgb(99, 102, 241), 435);
            btnSync.Click += (s, e) =>
            {
                // Starts the sync for today and then reloads the feed and the widget from the
                // local history.
                CloudSyncService.ForceSyncAllToday(ConfigManager.Current.HistoryRootPath);
                CargarTicketsDeHoy();
                if (widgetForm != null && !widgetForm.IsDisposed)
                    widgetForm.RefreshData();
                MessageBox.Show("Sincronización en segundo plano iniciada para los tickets de hoy.", "Sincronización", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            Button btnAdmin = CreateToolbarButton("⚙️ Ajustes (PIN)", Color.FromArgb(71, 85, 105), 575);
            btnAdmin.Click += (s, e) =>
            {
                // The settings dialog opens only after RequestPinAuth returns true. A wrong or
                // cancelled PIN does nothing.
                if (AdminSettingsForm.RequestPinAuth(this))
                {
                    using (AdminSettingsForm admin = new AdminSettingsForm())
                    {
                        admin.ShowDialog(this);
                        // Reads TerminalName from config again, since the settings dialog may have
                        // changed it.
                        lblTerminal.Text = "🖥️ Terminal: " + ConfigManager.Current.TerminalName;
                    }
                }
            };

            Button btnSearch = CreateToolbarButton("🔍 Buscar Ticket", Color.FromArgb(245, 158, 11), 715);
            btnSearch.Click += (s, e) =>
            {
                // Same as the F3 shortcut, but this version also refreshes the floating widget
                // after the dialog closes.
                using (TicketSearchForm searchForm = new TicketSearchForm())
                    searchForm.ShowDialog(this);
                CargarTicketsDeHoy(); // Refrescar si reimprimió o eliminó
                if (widgetForm != null && !widgetForm.IsDisposed)
                    widgetForm.RefreshData();
            };

            // The six toolbar buttons use absolute positions, so the order in which they are added
            // only changes their z-order, not where they sit.
            pnlHeaderBottom.Controls.Add(btnDaily);
            pnlHeaderBottom.Controls.Add(btnWidget);
            pnlHeaderBottom.Controls.Add(btnVoid);
            pnlHeaderBottom.Controls.Add(btnSync);
            pnlHeaderBottom.Controls.Add(btnAdmin);
            pnlHeaderBottom.Controls.Add(btnSearch);

            pnlHeader.Controls.Add(pnlHeaderBottom);
            // Top and bottom docking use opposite edges, so the two halves of the header do not
            // compete for space.
            pnlHeader.Controls.Add(pnlHeaderTop);

            // 2. Main Body
            Panel pnlBody = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(20, 15, 20, 15),
                AutoScroll = true
            };

            // Folders Section Title
            Label lblFolders = new Label
            {
                Text = "Sistemas y Carpetas Monitoreadas en Tiempo Real:",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(20, 15),
                AutoSize = true
            };
            // The folder title sits above lvFolders at y = 15. Everything in the body uses
            // absolute positions inside the scrollable pnlBody.
            pnlBody.Controls.Add(lblFolders);

            // Folders List
            lvFolders = new ListView
            {
                Location = new Point(20, 42),
                Size = new Size(pnlBody.ClientSize.Width - 190, 130),
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The first column holds SystemName. OpenSavedTicketsReview and OnRemoveFolderClicked
            // read it back through Items[i].Text to find the config entry.
            lvFolders.Columns.Add("Sistema", 120);
            lvFolders.Columns.Add("Ruta de Monitoreo", 350);
            // The status column shows whether the folder existed at the last RefrescarCarpetas
            // call. It does not update while the folder changes on disk.
            lvFolders.Columns.Add("Estado", 100);
            pnlBody.Controls.Add(lvFolders);

            // Buttons next to Folders
            Button btnAddFolder = new Button
            {
                Text = "+ Añadir",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(14, 165, 233),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 42),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnAddFolder.FlatAppearance.BorderSize = 0;
            // Despite its layout as a single "add" action, this handler both records a watched
            // folder and, optionally, installs a virtual printer for it.
            btnAddFolder.Click += OnAddFolderClicked;

            Button btnRemoveFolder = new Button
            {
                Text = "- Eliminar",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 82),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnRemoveFolder.FlatAppearance.BorderSize = 0;
            // Opens a dialog with three separate operations rather than deleting the entry
            // directly.
            btnRemoveFolder.Click += OnRemoveFolderClicked;

            Button btnAutoVirtual = new Button
            {
                Text = "🛠️ Crear Virtuales",
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 122),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnAutoVirtual.FlatAppearance.BorderSize = 0;
            // Opens the virtual-printer dialog, which can install the default set of systems or a
            // single named one.
            btnAutoVirtual.Click += OnAutoSetupVirtualPrintersClicked;

            Button btnViewSaved = new Button
            {
                Text = "Ver guardados",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(99, 102, 241),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 24),
                Location = new Point(pnlBody.ClientSize.Width - 150, 158),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnViewSaved.FlatAppearance.BorderSize = 0;
            // Uses the selected folder row if there is one. Otherwise OpenSavedTicketsReview falls
            // back to a fixed system name.
            btnViewSaved.Click += (s, e) => OpenSavedTicketsReview();
            pnlBody.Controls.Add(btnAddFolder);
            pnlBody.Controls.Add(btnRemoveFolder);
            pnlBody.Controls.Add(btnAutoVirtual);
            pnlBody.Controls.Add(btnViewSaved);

            // Printer & Settings panel
            Panel pnlSettings = new Panel
            {
                Location = new Point(20, 185),
                Size = new Size(pnlBody.ClientSize.Width - 40, 58),
                BackColor = Color.FromArgb(30, 41, 59),
                Padding = new Padding(10),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            Label lblPrinterTxt = new Label
            {
                Text = "Impresora:",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(10, 18),
                AutoSize = true
            };

            cmbPrinters = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9.5f),
                Size = new Size(240, 28),
                Location = new Point(90, 14)
            };
            // Filling the combo before SelectedIndexChanged is attached means the initial
            // selection does not trigger the save handler. CargarImpresoras saves an auto-detected
            // default itself when it chooses one.
            CargarImpresoras();
            cmbPrinters.SelectedIndexChanged += (s, e) =>
            {
                // Index 0 is the "none" placeholder added by CargarImpresoras, so choosing it
                // stores an empty string. Test print and reprint then refuse to run until a real
                // printer is chosen.
                ConfigManager.Current.PhysicalPrinter = cmbPrinters.SelectedIndex > 0 ? cmbPrinters.SelectedItem.ToString() : "";
                ConfigManager.Save();
            };

            ComboBox cmbPrintMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9f),
                Size = new Size(220, 26),
                Location = new Point(340, 15)
            };
            // The three item positions form the contract with the mapping below: 0 is "Ask", 1 is
            // "Auto" and 2 is "None".
            cmbPrintMode.Items.Add("❓ Preguntar (Tikera o WhatsApp)");
            cmbPrintMode.Items.Add("🖨️ Auto-imprimir directo");
            cmbPrintMode.Items.Add("📱 Solo WhatsApp (Cero papel)");
            // Maps the stored mode to an index. "Auto" gives 1, "None" gives 2, and any other
            // value, including "Ask", an empty value or an unknown one, gives 0. The handler is
            // attached after this, so loading does not save.
            if (ConfigManager.Current.PrintMode == "Auto")
                cmbPrintMode.SelectedIndex = 1;
            else if (ConfigManager.Current.PrintMode == "None")
                cmbPrintMode.SelectedIndex = 2;
            else
                cmbPrintMode.SelectedIndex = 0;

            // The reverse mapping. Index 0 always writes "Ask", so an unknown stored value is only
            // replaced once the user changes the combo.
            cmbPrintMode.SelectedIndexChanged += (s, e) =>
            {
                if (cmbPrintMode.SelectedIndex == 1)
                    ConfigManager.Current.PrintMode = "Auto";
                else if (cmbPrintMode.SelectedIndex == 2)
                    ConfigManager.Current.PrintMode = "None";
                else
                    ConfigManager.Current.PrintMode = "Ask";
                // Each change is saved at once. OnTicketProcessedThreadSafe reads PrintMode for
                // every new ticket, so the new mode applies to the next ticket.
                ConfigManager.Save();
            };

            chkCutPaper = new CheckBox
            {
                Text = "Auto-corte",
                Checked = ConfigManager.Current.CutPaperEnabled,
                ForeColor = Color.White,
                Location = new Point(575, 17),
                AutoSize = true
            };
            // The handler is attached after Checked is set from config, so building the form does
            // not write the setting back.
            chkCutPaper.CheckedChanged += (s, e) =>
            {
                // The cut flag is saved at once and read directly from config by test print and
                // reprint.
                ConfigManager.Current.CutPaperEnabled = chkCutPaper.Checked;
                ConfigManager.Save();
            };

            Button btnTest = new Button
            {
                Text = "Probar",
                BackColor = Color.FromArgb(14, 165, 233),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(80, 28),
                Location = new Point(675, 14),
                Cursor = Cursors.Hand
            };
            btnTest.FlatAppearance.BorderSize = 0;
            // The test uses the printer stored in config, which the combo's handler keeps in step
            // with the visible selection.
            btnTest.Click += OnTestPrintClicked;

            pnlSettings.Controls.Add(lblPrinterTxt);
            pnlSettings.Controls.Add(cmbPrinters);
            pnlSettings.Controls.Add(cmbPrintMode);
            pnlSettings.Controls.Add(chkCutPaper);
            pnlSettings.Controls.Add(btnTest);
            pnlBody.Controls.Add(pnlSettings);

            // Last Tickets Live Feed
            Label lblFeed = new Label
            {
                Text = "Registro de Actividad y Tickets Procesados (Doble clic para ver):",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(20, 258),
                AutoSize = true
            };
            pnlBody.Controls.Add(lblFeed);

            Button btnSearchInFeed = new Button
            {
                Text = "🔍 Buscar en Cualquier Fecha...",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(245, 158, 11),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(220, 26),
                Location = new Point(pnlBody.ClientSize.Width - 415, 254),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnSearchInFeed.FlatAppearance.BorderSize = 0;
            // Same search dialog as the toolbar button. Only the feed is reloaded afterwards, not
            // the widget.
            btnSearchInFeed.Click += (s, e) =>
            {
                using (TicketSearchForm searchForm = new TicketSearchForm())
                    searchForm.ShowDialog(this);
                CargarTicketsDeHoy(); // Refrescar si reimprimió o eliminó
            };
            pnlBody.Controls.Add(btnSearchInFeed);

            lvLiveLog = new ListView
            {
                Location = new Point(20, 285),
                Size = new Size(pnlBody.ClientSize.Width - 190, 230),
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The column order is relied on elsewhere: OnLiveVoid writes to sub-item 4, the status
            // column.
            lvLiveLog.Columns.Add("Hora", 80);
            lvLiveLog.Columns.Add("Sistema", 110);
            lvLiveLog.Columns.Add("Serial", 160);
            lvLiveLog.Columns.Add("Monto Total", 130, HorizontalAlignment.Right);
            lvLiveLog.Columns.Add("Estado / Sync", 160);
            // This column shows only the file name. The full path stays in TicketInfo.FilePath in
            // the item's Tag.
            lvLiveLog.Columns.Add("Archivo", 80);

            // Double-click to view ticket
            lvLiveLog.DoubleClick += (s, e) =>
            {
                // A double-click with no selection, or on an item whose Tag is not a TicketInfo,
                // does nothing.
                if (lvLiveLog.SelectedItems.Count > 0)
                {
                    TicketInfo tkt = lvLiveLog.SelectedItems[0].Tag as TicketInfo;
                    if (tkt != null)
                    {
                        using (TicketViewerForm viewer = new TicketViewerForm(tkt))
                            viewer.ShowDialog(this);
                    }
                }
            };

            // Auto-adjust column widths so there's no white space
            lvLiveLog.Resize += (s, e) =>
            {
                // Widths are reset only when the client area is wider than 550 pixels; narrower
                // lists keep their current widths. The other five columns add up to 510 pixels,
                // and Serial gets the width minus 480. For example, 800 gives Serial 320, while
                // 560 gives the 120-pixel minimum.
                int listWidth = lvLiveLog.ClientSize.Width;
                if (listWidth > 550)
                {
                    lvLiveLog.Columns[0].Width = 80;
                    lvLiveLog.Columns[1].Width = 110;
                    lvLiveLog.Columns[2].Width = Math.Max(120, listWidth - 480); // Serial takes remaining space
                    lvLiveLog.Columns[3].Width = 120;
                    lvLiveLog.Columns[4].Width = 120;
                    lvLiveLog.Columns[5].Width = 80;
                }
            };

            // Live Feed Quick Actions
            Button btnViewFeed = new Button
            {
                Text = "📄 Ver Ticket",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(71, 85, 105),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 285),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnViewFeed.FlatAppearance.BorderSize = 0;
            // Unlike the double-click, this button explains an empty selection instead of ignoring
            // it.
            btnViewFeed.Click += (s, e) =>
            {
                if (lvLiveLog.SelectedItems.Count > 0)
                {
                    TicketInfo tkt = lvLiveLog.SelectedItems[0].Tag as TicketInfo;
                    if (tkt != null)
                    {
                        using (TicketViewerForm viewer = new TicketViewerForm(tkt))
                            viewer.ShowDialog(this);
                    }
                }
                else
                {
                    MessageBox.Show("Seleccione un ticket para ver.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Button btnReprintFeed = new Button
            {
                Text = "🖨️ Reimprimir",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(2, 132, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 325),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnReprintFeed.FlatAppearance.BorderSize = 0;
            // The same OnLiveReprint handler is used by the feed button and the context menu.
            btnReprintFeed.Click += OnLiveReprint;

            Button btnVoidFeed = new Button
            {
                Text = "❌ Anular Ticket",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 365),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnVoidFeed.FlatAppearance.BorderSize = 0;
            // The second entry point to OnLiveVoid, next to the feed, alongside the toolbar
            // button.
            btnVoidFeed.Click += OnLiveVoid;

            Button btnDeleteFeed = new Button
            {
                Text = "🗑️ Eliminar Fila",
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(239, 68, 68),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(pnlBody.ClientSize.Width - 150, 405),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnDeleteFeed.FlatAppearance.BorderSize = 0;
            // OnLiveDelete removes the file from disk as well as the row, and it asks for
            // confirmation first.
            btnDeleteFeed.Click += OnLiveDelete;
            pnlBody.Controls.Add(btnViewFeed);
            pnlBody.Controls.Add(btnReprintFeed);
            pnlBody.Controls.Add(btnVoidFeed);
            pnlBody.Controls.Add(btnDeleteFeed);

            // Context menu for the live log
            ContextMenuStrip ctxMenu = new ContextMenuStrip();
            // The context menu repeats the feed actions. Right-clicking does not change the
            // selection by itself, so each item acts on whatever is selected.
            ctxMenu.Items.Add("📄 Ver Ticket Completo", null, (s, e) =>
            {
                if (lvLiveLog.SelectedItems.Count > 0)
                {
                    TicketInfo tkt = lvLiveLog.SelectedItems[0].Tag as TicketInfo;
                    if (tkt != null)
                    {
                        using (TicketViewerForm viewer = new TicketViewerForm(tkt))
                            viewer.ShowDialog(this);
                    }
                }
            });
            ctxMenu.Items.Add("🖨️ Reimprimir Ticket", null, OnLiveReprint);
            ctxMenu.Items.Add("❌ Anular Ticket", null, OnLiveVoid);
            ctxMenu.Items.Add("🗑️ Eliminar de la Pantalla", null, OnLiveDelete);
            // Opens the history folder for today, named by the date in yyyy-MM-dd form under
            // HistoryRootPath. If that folder does not exist nothing happens, and any error
            // starting the file manager is swallowed.
            ctxMenu.Items.Add("📂 Abrir Carpeta de Historial", null, (s, e) =>
            {
                try
                {
                    string dayFolder = DateTime.Now.ToString("yyyy-MM-dd");
                    string folderPath = Path.Combine(ConfigManager.Current.HistoryRootPath, dayFolder);
                    if (Directory.Exists(folderPath))
                        System.Diagnostics.Process.Start("explorer.exe", folderPath);
                }
                catch { }
            });
            // Attached to lvLiveLog only, so the menu appears when right-clicking inside the feed.
            lvLiveLog.ContextMenuStrip = ctxMenu;
            pnlBody.Controls.Add(lvLiveLog);

            // pnlBody is added before pnlHeader, so it ends up lowest in the docking order. The
            // Fill panel is then laid out last and takes only the space left below the Top-docked
            // header.
            this.Controls.Add(pnlBody);
            this.Controls.Add(pnlHeader);

            // Initial folder load
            RefrescarCarpetas();
        }

        /// <summary>
        /// Gives all bottom-toolbar buttons the same look. The y of 7 centres a 34-pixel button in
        /// the 52-pixel toolbar strip, and only x varies between them.
        /// </summary>
        private Button CreateToolbarButton(string text, Color bg, int x)
        {
            Button btn = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(135, 34),
                Location = new Point(x, 7),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Checks for a newer release on a pool thread and then shows the result on the UI thread.
        /// A manual check reports every outcome, while the automatic one speaks only when an update
        /// exists. Accepting the update hands over to BeginUpdateInstall.
        /// </summary>
        private void BeginUpdateCheck(bool manual)
        {
            // Pilot builds never contact the update service. Only a manual request explains why.
            if (Program.IsPilot)
            {
                if (manual) MessageBox.Show(this, "Modo piloto: no se instalan actualizaciones. Instala la version probada para activar el actualizador.", "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Returns at once if a check or install is already in progress, or if the form is
            // being torn down. This keeps repeated F8 presses from starting several checks.
            if (updateCheckRunning || this.IsDisposed || this.Disposing) return;
            updateCheckRunning = true;
            // The network call runs off the UI thread so the window stays responsive. All later UI
            // work is marshalled back with BeginInvoke.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
                UpdateManifest update = null;
                string error = null;
                // A null result with no error means no newer release was found. An exception is
                // reduced to its message and reported later, and only for manual checks.
                try { update = UpdateService.FindNewRelease(); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    // BeginInvoke needs a live handle, so the result is dropped if the form is
                    // gone. The outer catch covers the case where the form is disposed between
                    // this test and the call.
                    if (this.IsDisposed || this.Disposing || !this.IsHandleCreated) return;
                    this.BeginInvoke((Action)(delegate() {
                        // The flag is cleared first, on the UI thread, so that
                        // BeginUpdateInstall's own guard passes if the user accepts the update
                        // below.
                        updateCheckRunning = false;
                        if (this.IsDisposed || this.Disposing) return;
                        // For the automatic check, errors are swallowed silently.
                        if (error != null)
                        {
                            if (manual) MessageBox.Show(this, "No se pudo consultar la actualizacion: " + error, "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (update == null)
                        {
                            // The "up to date" message shows the running assembly's version so the
                            // user can see what is installed.
                            if (manual) MessageBox.Show(this, "PrintBridge v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + " esta actualizado.", "Version", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // The prompt shows the release version and notes, and it says the download
                        // is checked with SHA-256 before replacing the program. Only a Yes answer
                        // goes on to the install.
                        DialogResult res = MessageBox.Show(this, "Nueva version de PrintBridge: " + update.Version + "\n\n" +
                            update.Notes + "\n\nSe descargara por HTTPS y se verificara el SHA-256 antes de reemplazar el programa.\n" +
                            "Los tickets, ajustes, historial y el BOT anterior no se modifican.\n\n¿Descargar e instalar ahora?",
                            "Actualizacion central", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res != DialogResult.Yes) return;
                        BeginUpdateInstall(update);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Downloads the release on a pool thread, then starts the installer and exits on the UI
        /// thread. It shares updateCheckRunning with BeginUpdateCheck, so a check and an install
        /// never overlap.
        /// </summary>
        private void BeginUpdateInstall(UpdateManifest update)
        {
            if (updateCheckRunning) return;
            updateCheckRunning = true;
            // The wait cursor shows that a download is under way. It is cleared in the marshalled
            // callback, together with the flag.
            this.UseWaitCursor = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
                string stage = null;
                string error = null;
                // DownloadVerified returns the staged location of the download, which is then
                // passed to StartInstaller. Any exception becomes a message shown to the user.
                try { stage = UpdateService.DownloadVerified(update); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    // Same handle and disposal guard as in the check. If the form is gone, the
                    // staged download is never installed from here.
                    if (this.IsDisposed || this.Disposing || !this.IsHandleCreated) return;
                    this.BeginInvoke((Action)(delegate() {
                        updateCheckRunning = false;
                        this.UseWaitCursor = false;
                        if (this.IsDisposed || this.Disposing) return;
                        if (error != null)
                        {
                            MessageBox.Show(this, "No se instalo: " + error, "Actualizacion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        // The app exits only after StartInstaller returns without throwing. If it
                        // throws, the app keeps running and shows why.
                        try
                        {
                            UpdateService.StartInstaller(update, stage);
                            // Setting allowExit means OnFormClosing will not turn the exit into a
                            // hide-to-tray.
                            allowExit = true;
                            Application.Exit();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, "No se pudo iniciar el instalador: " + ex.Message, "Actualizacion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Creates the notification-area icon and its menu. This lets the app stay reachable while
        /// the main window is hidden, and it is the normal way to quit.
        /// </summary>
        private void InitializeTray()
        {
            // The icon is visible from the start, even before the main window is shown.
            trayIcon = new NotifyIcon
            {
                Text = "PrintBridge Enterprise POS - En Línea 🟢",
                Visible = true
            };
            try
            {
                // Prefers the icon file. If the file is missing, it reuses the form icon set in
                // InitializeUI. Any failure leaves the tray icon without an image.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "app.ico");
                if (File.Exists(iconPath))
                    trayIcon.Icon = new Icon(iconPath);
                else if (this.Icon != null)
                    trayIcon.Icon = this.Icon;
            }
            catch { }

            ContextMenuStrip trayMenu = new ContextMenuStrip();
            // A disabled first item used only as a status header; it cannot be clicked.
            trayMenu.Items.Add("🟢 PrintBridge Enterprise (En Línea)").Enabled = false;
            trayMenu.Items.Add(new ToolStripSeparator());
            // No owner is passed here, because the main window may be hidden when this is used.
            // Unlike the window's own search, it does not reload the feed afterwards.
            trayMenu.Items.Add("🔍 Buscar Ticket (Cualquier Fecha)", null, (s, e) =>
            {
                using (TicketSearchForm form = new TicketSearchForm())
                    form.ShowDialog();
            });
            // Brings the hidden window back to a normal state, which undoes the hide done in
            // OnFormClosing.
            trayMenu.Items.Add("📊 Abrir Panel de Control", null, (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; this.BringToFront(); });
            // The same recreate-if-disposed logic as the toolbar widget button.
            trayMenu.Items.Add("📋 Mostrar Widget Flotante", null, (s, e) => { if (widgetForm == null || widgetForm.IsDisposed) widgetForm = new FloatingWidgetForm(); widgetForm.Show(); });
            trayMenu.Items.Add("💰 Cuadre del Día", null, (s, e) => { using (DailyReportForm rep = new DailyReportForm()) rep.ShowDialog(); });
            trayMenu.Items.Add("🔄 Forzar Sincronización", null, (s, e) => { CloudSyncService.ForceSyncAllToday(ConfigManager.Current.HistoryRootPath); });
            trayMenu.Items.Add("⬆️ Comprobar actualizaciones (F8)", null, (s, e) => { BeginUpdateCheck(true); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // Quitting requires the admin PIN. Without it the app keeps monitoring, because
            // closing the window only hides it.
            trayMenu.Items.Add("🚪 Cerrar Aplicación (PIN)", null, (s, e) =>
            {
                if (AdminSettingsForm.RequestPinAuth(this))
                {
                    allowExit = true;
                    Application.Exit();
                }
            });

            trayIcon.ContextMenuStrip = trayMenu;
            // Double-clicking the tray icon restores the window in the same way as the menu entry.
            trayIcon.DoubleClick += (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; this.BringToFront(); };
        }

        /// <summary>
        /// Turns the user's close request into hide-to-tray so monitoring continues. Closes with
        /// any other reason, such as Application.Exit or a Windows shutdown, or once allowExit is
        /// set, go through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                // The balloon tip tells the user the service is still running after the window
                // disappears. The first argument is the timeout in milliseconds.
                trayIcon.ShowBalloonTip(2000, "PrintBridge Enterprise", "El servicio sigue ejecutándose en segundo plano y monitoreando tickets.", ToolTipIcon.Info);
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Rebuilds the printer list and chooses the selection. Priority goes to the configured
        /// printer if it is still installed, then the first receipt-style physical printer, then
        /// any other physical printer, and finally the "none" placeholder.
        /// </summary>
        private void CargarImpresoras()
        {
            cmbPrinters.Items.Clear();
            // The placeholder is always at index 0. The combo's change handler treats index 0 as
            // "no printer".
            cmbPrinters.Items.Add("-- Ninguna (Solo Nube) --");
            string posPrinter = null;
            string fallbackPrinter = null;
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbPrinters.Items.Add(printer);
                // Names are lower-cased so the keyword tests below ignore case.
                string low = printer.ToLower();

                // 1. Prefer POS/receipt printers as default
                if (low.Contains("pos") || low.Contains("58") || low.Contains("80") || low.Contains("termica") || low.Contains("xprinter") || low.Contains("epson") || low.Contains("generic"))
                {
                    // The first name that matches a receipt-printer keyword, and is neither
                    // "virtual" nor in the "impresora_" form the app uses for its own virtual
                    // printers, becomes the preferred default.
                    if (posPrinter == null && !low.Contains("virtual") && !low.Contains("impresora_"))
                        posPrinter = printer; // first physical POS found
                }

                // 2. Fallback to any physical printer if no POS printer found
                if (fallbackPrinter == null && !low.Contains("pdf") && !low.Contains("xps") && !low.Contains("onenote") && !low.Contains("fax") && !low.Contains("virtual") && !low.Contains("impresora_"))
                {
                    // The first printer whose name does not match any document-writer, fax or
                    // virtual keyword becomes the fallback. This is used only when no
                    // receipt-style printer was found.
                    fallbackPrinter = printer;
                }
            }

            // Prioridad:
            // 1. La impresora guardada en config, si sigue instalada.
            // 2. La primera impresora física POS encontrada.
            // 3. Cualquier otra impresora física de este PC.
            string configuredPrinter = ConfigManager.Current.PhysicalPrinter;
            // Items.Contains compares the strings exactly, so the saved name must match an
            // installed printer name, including case. When it matches, the method returns without
            // saving, because config already holds it.
            if (!string.IsNullOrEmpty(configuredPrinter) && cmbPrinters.Items.Contains(configuredPrinter))
            {
                cmbPrinters.SelectedItem = configuredPrinter;
                return;
            }

            // When no configured printer is usable, a receipt-style printer is preferred over the
            // fallback. The chosen name is saved so the next load finds it through the first rule.
            string selectedDefault = posPrinter ?? fallbackPrinter;
            if (!string.IsNullOrEmpty(selectedDefault) && cmbPrinters.Items.Contains(selectedDefault))
            {
                cmbPrinters.SelectedItem = selectedDefault;
                ConfigManager.Current.PhysicalPrinter = selectedDefault;
                ConfigManager.Save();
                return;
            }

            // No usable printer was found, so the "none" placeholder is selected.
            cmbPrinters.SelectedIndex = 0;
        }

        /// <summary>
        /// Replaces the whole feed with today's tickets from DailyStatsHelper. Any exception is
        /// swallowed, which leaves the feed showing whatever it held before.
        /// </summary>
        private void CargarTicketsDeHoy()
        {
            try
            {
                DailySummary summary = DailyStatsHelper.GetTodaySummary();
                // BeginUpdate stops the list from redrawing for every row while it is rebuilt.
                lvLiveLog.BeginUpdate();
                lvLiveLog.Items.Clear();
                foreach (var t in summary.LastTickets)
                {
                    // "USD" shows as "$"; any other value, including null, shows as "Bs".
                    string cur = t.Moneda == "USD" ? "$" : "Bs";
                    ListViewItem item = new ListViewItem(t.Hora);
                    item.SubItems.Add(t.Sistema);
                    item.SubItems.Add(t.Serial);
                    // N2 uses the current culture. For example, 1234.5 in USD shows as "1,234.50
                    // $" under an en-US culture.
                    item.SubItems.Add(string.Format("{0:N2} {1}", t.MontoTotal, cur));
                    item.SubItems.Add(t.Anulado ? "❌ ANULADO" : "🟢 Sincronizado");
                    item.SubItems.Add(Path.GetFileName(t.FilePath));
                    // Storing the TicketInfo in Tag is what lets view, reprint, void and delete
                    // work on the selected row.
                    item.Tag = t;
                    // Voided tickets are shown in red, matching the colour OnLiveVoid applies when
                    // voiding in place.
                    if (t.Anulado) item.ForeColor = Color.FromArgb(239, 68, 68);
                    lvLiveLog.Items.Add(item);
                }
                lvLiveLog.EndUpdate();
            }
            catch { }
        }

        /// <summary>
        /// Chooses which watched folder to review. It uses the selected row if its name matches a
        /// config entry, otherwise the entry named "GATO-PRO1". If neither exists, it asks the user
        /// to select one.
        /// </summary>
        private void OpenSavedTicketsReview()
        {
            WatchedFolderEntry target = null;
            if (lvFolders.SelectedItems.Count > 0)
            {
                string selected = lvFolders.SelectedItems[0].Text;
                foreach (WatchedFolderEntry entry in ConfigManager.Current.WatchedFolders) {
                    // Names are compared case-insensitively, matching how the add and remove paths
                    // compare them.
                    if (string.Equals(selected, entry.SystemName, StringComparison.OrdinalIgnoreCase)) { target = entry; break; }
                }
            }
            if (target == null) {
                foreach (WatchedFolderEntry entry in ConfigManager.Current.WatchedFolders) {
                    if (string.Equals(entry.SystemName, "GATO-PRO1", StringComparison.OrdinalIgnoreCase)) { target = entry; break; }
                }
            }
            if (target == null) {
                MessageBox.Show(this, "Selecciona una carpeta de la lista y pulsa Ver guardados.", "Consultar originales", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The review dialog is modal and receives the config entry itself, not a copy of the
            // row text.
            using (SavedTicketsReviewForm form = new SavedTicketsReviewForm(target))
                form.ShowDialog(this);
        }

        /// <summary>
        /// Rebuilds the folder list from config. A null WatchedFolders list leaves the list empty,
        /// without an error.
        /// </summary>
        private void RefrescarCarpetas()
        {
            lvFolders.Items.Clear();
            List<WatchedFolderEntry> folders = ConfigManager.Current.WatchedFolders;
            if (folders != null)
            {
                foreach (var f in folders)
                {
                    ListViewItem item = new ListViewItem(f.SystemName);
                    item.SubItems.Add(f.FolderPath);
                    // Directory.Exists is checked once, at refresh time. A folder created later
                    // still shows as missing until the next refresh.
                    item.SubItems.Add(Directory.Exists(f.FolderPath) ? "🟢 Vigilando" : "🔴 No existe");
                    lvFolders.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Asks for a system name and a folder. With the checkbox ticked, the name and folder are
        /// handed to VirtualPrinterManager. Otherwise the entry is added to config directly and the
        /// watchers are reloaded. An empty name ignores the dialog result.
        /// </summary>
        private void OnAddFolderClicked(object sender, EventArgs e)
        {
            using (Form prompt = new Form())
            {
                prompt.Text = "Añadir Carpeta a Monitorear";
                prompt.Size = new Size(420, 200);
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.BackColor = Color.FromArgb(15, 23, 42);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;

                Label lblName = new Label { Text = "Nombre del Sistema (Ej: GATO, MAXPLAY):", ForeColor = Color.White, Location = new Point(20, 15), AutoSize = true };
                TextBox txtName = new TextBox { Location = new Point(20, 38), Size = new Size(360, 25) };
                Label lblPath = new Label { Text = "Ruta de la Carpeta (Ej: C:\\TicketsVirtuales\\GATO):", ForeColor = Color.White, Location = new Point(20, 75), AutoSize = true };
                TextBox txtPath = new TextBox { Location = new Point(20, 98), Size = new Size(290, 25) };
                Button btnBrowse = new Button { Text = "...", Location = new Point(320, 97), Size = new Size(60, 27), BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White };
                // The browse dialog only fills the path box; nothing is saved until Añadir is
                // pressed.
                btnBrowse.Click += (b, be) =>
                {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                    {
                        if (fbd.ShowDialog() == DialogResult.OK)
                            txtPath.Text = fbd.SelectedPath;
                    }
                };

                // Ticked by default, so the usual path also installs the virtual printer.
                CheckBox chkCreateVirtual = new CheckBox
                {
                    Text = "Instalar también la Impresora Virtual en Windows (Generic / Text Only)",
                    Checked = true,
                    ForeColor = Color.FromArgb(56, 189, 248),
                    Location = new Point(20, 130),
                    Size = new Size(380, 24)
                };

                // DialogResult.OK on the button closes the modal prompt with OK. Closing with the
                // window's X returns Cancel, and then nothing is changed.
                Button btnSave = new Button { Text = "Añadir", DialogResult = DialogResult.OK, Location = new Point(20, 160), Size = new Size(110, 30), BackColor = Color.FromArgb(14, 165, 233), ForeColor = Color.White };
                btnSave.FlatAppearance.BorderSize = 0;
                btnSave.FlatStyle = FlatStyle.Flat;

                prompt.Size = new Size(430, 240);
                prompt.Controls.Add(lblName);
                prompt.Controls.Add(txtName);
                prompt.Controls.Add(lblPath);
                prompt.Controls.Add(txtPath);
                prompt.Controls.Add(btnBrowse);
                prompt.Controls.Add(chkCreateVirtual);
                prompt.Controls.Add(btnSave);
                prompt.AcceptButton = btnSave;

                if (prompt.ShowDialog(this) == DialogResult.OK)
                {
                    // The name is trimmed and upper-cased, so " abc " becomes "ABC". Duplicate
                    // checks therefore see one spelling.
                    string sName = txtName.Text.Trim().ToUpper();
                    var sPath = txtPath.Text.Trim();
                    if (!string.IsNullOrEmpty(sName))
                    {
                        // An empty path defaults to a folder named after the system, for example
                        // C:\TicketsVirtuales\ABC for "ABC".
                        if (string.IsNullOrEmpty(sPath))
                            sPath = Path.Combine(@"C:\TicketsVirtuales", sName);

                        if (chkCreateVirtual.Checked)
                        {
                            this.Cursor = Cursors.WaitCursor;
                            // The bool result is not checked in this branch. Both lists are
                            // refreshed below either way.
                            VirtualPrinterManager.CreateVirtualPrinter(sName, sPath, true);
                            this.Cursor = Cursors.Default;
                        }
                        else
                        {
                            // A name already present, in any case, is not added again, and the
                            // existing entry keeps its old path. The watchers are still reloaded.
                            if (!ConfigManager.Current.WatchedFolders.Exists(delegate (WatchedFolderEntry x) { return x.SystemName.Equals(sName, StringComparison.OrdinalIgnoreCase); }))
                            {
                                ConfigManager.Current.WatchedFolders.Add(new WatchedFolderEntry(sName, sPath));
                                ConfigManager.Save();
                            }
                            FolderWatcherService.ReloadWatchers();
                        }
                        // The printer list is reloaded as well, since a virtual printer may have
                        // been installed.
                        RefrescarCarpetas();
                        CargarImpresoras();
                    }
                }
            }
        }

        /// <summary>
        /// Shows a management dialog for the selected system rather than deleting it directly. The
        /// three choices are stop watching, uninstall only its virtual printer, or both. Each
        /// choice is confirmed separately, and files, folders and tickets are left in place.
        /// </summary>
        private void OnRemoveFolderClicked(object sender, EventArgs e)
        {
            if (lvFolders.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Selecciona un sistema vigilado primero.", "PrintBridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Finds the config entry by the row's text, ignoring case and skipping null entries.
            string sys = lvFolders.SelectedItems[0].Text;
            WatchedFolderEntry watch = null;
            foreach (WatchedFolderEntry f in ConfigManager.Current.WatchedFolders) {
                if (f != null && string.Equals(f.SystemName, sys, StringComparison.OrdinalIgnoreCase)) { watch = f; break; }
            }
            // A row that no longer matches any config entry is ignored without a message.
            if (watch == null) return;
            using (Form dialog = new Form())
            {
                dialog.Text = "Administrar " + sys;
                dialog.Size = new Size(560, 355);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(15, 23, 42);
                dialog.ForeColor = Color.White;
                Label label = new Label { Text = "Sistema: " + sys + "\nCarpeta: " + watch.FolderPath + "\n\nElige una operación. Los tickets, carpetas, puertos e historial se conservarán.", AutoSize = false, Location = new Point(20, 16), Size = new Size(510, 85) };
                dialog.Controls.Add(label);
                // The management buttons are spaced 45 pixels apart, from y = 110 to y = 245.
                Button stopBtn = CreateManagementButton("Dejar de vigilar (permanente)", 110, Color.FromArgb(37, 99, 235));
                Button printerBtn = CreateManagementButton("Desinstalar solo impresora virtual", 155, Color.FromArgb(71, 85, 105));
                Button bothBtn = CreateManagementButton("Eliminar vigilancia e impresora", 200, Color.FromArgb(185, 28, 28));
                Button cancelBtn = CreateManagementButton("Cancelar", 245, Color.FromArgb(51, 65, 85));
                // Cancel closes the dialog through DialogResult, and the Escape key does the same
                // through CancelButton.
                cancelBtn.DialogResult = DialogResult.Cancel;
                dialog.CancelButton = cancelBtn;
                dialog.Controls.Add(stopBtn); dialog.Controls.Add(printerBtn); dialog.Controls.Add(bothBtn); dialog.Controls.Add(cancelBtn);
                stopBtn.Click += (o, a) => {
                    if (MessageBox.Show(dialog, "¿Dejar de vigilar " + sys + "? La impresora se conservará.", "Confirmar eliminación de vigilancia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The dialog closes only when the save succeeded. On failure
                    // RemoveWatchAndSave has already shown the error and restored the list, so the
                    // dialog stays open for another choice.
                    if (RemoveWatchAndSave(sys)) dialog.Close();
                };
                printerBtn.Click += (o, a) => {
                    if (MessageBox.Show(dialog, "¿Desinstalar Impresora_" + sys + " de Windows?\nSe conservará la vigilancia. No se borrarán carpetas, puertos ni tickets.", "Confirmar impresora", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    // Pilot mode refuses to change system printers. This check comes after the
                    // user's confirmation.
                    if (Program.IsPilot) { MessageBox.Show(dialog, "En modo piloto no se modifican impresoras del sistema. Instala la versión validada y ejecútala como administrador para esta operación.", "Protección piloto"); return; }
                    // TryRemoveOwnedPrinter returns both success and a message to show the user.
                    // The printer list is reloaded only after a successful removal.
                    string message; bool done = VirtualPrinterManager.TryRemoveOwnedPrinter(sys, watch.FolderPath, out message);
                    MessageBox.Show(dialog, message, done ? "Impresora" : "No se pudo desinstalar", MessageBoxButtons.OK, done ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    if (done) { CargarImpresoras(); dialog.Close(); }
                };
                // The printer is removed first. If that fails, the watch entry is left untouched,
                // so nothing is half-done on that path.
                bothBtn.Click += (o, a) => {
                    if (MessageBox.Show(dialog, "¿Quitar la vigilancia y desinstalar Impresora_" + sys + "?\nNo se borrarán tickets, carpetas ni puertos. Requiere permisos de administrador.", "Confirmación doble", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    if (Program.IsPilot) { MessageBox.Show(dialog, "En modo piloto solo puedes probar la eliminación de la vigilancia. Las impresoras no se desinstalan en pruebas.", "Protección piloto"); return; }
                    string printerMessage; if (!VirtualPrinterManager.TryRemoveOwnedPrinter(sys, watch.FolderPath, out printerMessage)) { MessageBox.Show(dialog, printerMessage, "No se realizó la operación", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // The watch is removed only after the printer is gone. A save failure here
                    // leaves a partial result, which the next message reports.
                    bool watchRemoved = RemoveWatchAndSave(sys);
                    if (!watchRemoved) MessageBox.Show(dialog, "La impresora se desinstaló, pero la vigilancia no se pudo guardar. Revisa permisos de settings.dat.", "Operación parcialmente completada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else MessageBox.Show(dialog, printerMessage + "\nVigilancia desactivada permanentemente.", "Operación completa");
                    // The printer list is reloaded and the dialog closed whether or not the watch
                    // removal was saved.
                    CargarImpresoras(); dialog.Close();
                };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds the full-width buttons of the management dialog at a given y, all with the same
        /// size and font.
        /// </summary>
        private Button CreateManagementButton(string text, int y, Color color) {
            return new Button { Text = text, Location = new Point(20, y), Size = new Size(510, 36), BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Removes every entry with the given name, ignoring case, then saves. If the save fails,
        /// the list is restored and false is returned. On success it reloads the watchers,
        /// refreshes the folder list, confirms to the user and returns true.
        /// </summary>
        private bool RemoveWatchAndSave(string systemName) {
            List<WatchedFolderEntry> list = ConfigManager.Current.WatchedFolders;
            // Copies the references before the removal so that a failed save can put back the same
            // entry objects in their original order.
            List<WatchedFolderEntry> backup = new List<WatchedFolderEntry>(list);
            // RemoveAll drops every match, so duplicate entries with the same name all go at once.
            list.RemoveAll(delegate(WatchedFolderEntry f) { return f != null && string.Equals(f.SystemName, systemName, StringComparison.OrdinalIgnoreCase); });
            string error;
            if (!ConfigManager.TrySave(ConfigManager.Current, out error)) {
                // Restores the list in place. ConfigManager.Current keeps the same list object, so
                // every reader sees the original entries again.
                list.Clear(); list.AddRange(backup);
                MessageBox.Show(this, "No se pudo guardar la eliminación. No se modificó la vigilancia.\n" + error, "Error guardando configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // The watchers are reloaded only after the new list has been saved, so the running
            // watchers always match what is stored.
            FolderWatcherService.ReloadWatchers();
            RefrescarCarpetas();
            // In pilot mode, the message says the change went to separate test settings rather
            // than the production ones.
            MessageBox.Show(this, "Vigilancia desactivada y guardada: " + systemName + ".\n" + (Program.IsPilot ? "Se guardó en ajustes de PRUEBA separados de producción." : "No volverá a agregarse al reiniciar."), "Vigilancia actualizada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Offers to install the built-in set of virtual printers with one click, or a single
        /// printer for a name the user types.
        /// </summary>
        private void OnAutoSetupVirtualPrintersClicked(object sender, EventArgs e)
        {
            using (Form prompt = new Form())
            {
                prompt.Text = "Configurar Impresoras Virtuales en Windows";
                prompt.Size = new Size(460, 290);
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.BackColor = Color.FromArgb(15, 23, 42);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;

                Button btnAllDefaults = new Button
                {
                    Text = "⭐ Instalar Todas (GATO, MATRIX, MAXPLAY, LOTIPOS)",
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    BackColor = Color.FromArgb(16, 185, 129),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(20, 20),
                    Size = new Size(400, 40),
                    Cursor = Cursors.Hand
                };
                btnAllDefaults.FlatAppearance.BorderSize = 0;
                // Installs the default set with the prompt as owner, refreshes both lists, then
                // closes the prompt.
                btnAllDefaults.Click += (b, be) =>
                {
                    this.Cursor = Cursors.WaitCursor;
                    VirtualPrinterManager.InstallAllDefaultPrinters(prompt);
                    this.Cursor = Cursors.Default;
                    RefrescarCarpetas();
                    CargarImpresoras();
                    // Closing the prompt here makes ShowDialog return Cancel, so the single-name
                    // branch below does not also run.
                    prompt.Close();
                };

                Label lblInstruction = new Label
                {
                    Text = "O instalar otro sistema personalizado (Ej: Selva, LotoPlus):",
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Location = new Point(20, 80),
                    AutoSize = true
                };

                TextBox txtSys = new TextBox
                {
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    Location = new Point(20, 105),
                    Size = new Size(400, 26)
                };

                Label lblHint = new Label
                {
                    Text = "Crea la impresora Generic / Text Only y su carpeta de captura.",
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Location = new Point(20, 140),
                    AutoSize = true
                };

                Button btnOk = new Button
                {
                    Text = "Instalar Específica",
                    DialogResult = DialogResult.OK,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    BackColor = Color.FromArgb(14, 165, 233),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(20, 195),
                    Size = new Size(160, 34),
                    Cursor = Cursors.Hand
                };
                btnOk.FlatAppearance.BorderSize = 0;

                Button btnCancel = new Button
                {
                    Text = "Cerrar",
                    DialogResult = DialogResult.Cancel,
                    BackColor = Color.FromArgb(51, 65, 85),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(190, 195),
                    Size = new Size(100, 34),
                    Cursor = Cursors.Hand
                };
                btnCancel.FlatAppearance.BorderSize = 0;

                prompt.Controls.Add(btnAllDefaults);
                prompt.Controls.Add(lblInstruction);
                prompt.Controls.Add(txtSys);
                prompt.Controls.Add(lblHint);
                prompt.Controls.Add(btnOk);
                prompt.Controls.Add(btnCancel);
                prompt.AcceptButton = btnOk;

                // Runs only when "Instalar Específica" or Enter closed the dialog with OK and the
                // name is not blank.
                if (prompt.ShowDialog(this) == DialogResult.OK)
                {
                    // Unlike the add-folder dialog, the name is only trimmed and keeps its case.
                    // The success message upper-cases it.
                    string sName = txtSys.Text.Trim();
                    if (!string.IsNullOrEmpty(sName))
                    {
                        this.Cursor = Cursors.WaitCursor;
                        // A null folder leaves the choice of capture folder to
                        // VirtualPrinterManager.
                        bool ok = VirtualPrinterManager.CreateVirtualPrinter(sName, null, true);
                        this.Cursor = Cursors.Default;

                        // On failure nothing is refreshed and no message is shown here.
                        if (ok)
                        {
                            RefrescarCarpetas();
                            CargarImpresoras();
                            MessageBox.Show(string.Format("¡Impresora virtual 'Impresora_{0}' instalada con éxito en Windows!\n\nAhora ve a tu sistema de apuestas ({0}), entra a su configuración y selecciónala como impresora.", sName.ToUpper()),
                                "Instalación Exitosa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a short text receipt to the configured printer, with the terminal, the printer and
        /// the cut setting, so the user can check the printer and the cut flag.
        /// </summary>
        private void OnTestPrintClicked(object sender, EventArgs e)
        {
            var printer = ConfigManager.Current.PhysicalPrinter;
            // An empty name, which is how the "none" placeholder is stored, stops the test with a
            // warning.
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show("Seleccione una impresora de la lista.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("================================");
            sb.AppendLine("   PRINTBRIDGE ENTERPRISE POS   ");
            sb.AppendLine("    PRUEBA DE IMPRESION OK      ");
            sb.AppendLine("================================");
            sb.AppendLine("Fecha: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Terminal: " + ConfigManager.Current.TerminalName);
            sb.AppendLine("Impresora: " + printer);
            sb.AppendLine("Corte de papel: " + (ConfigManager.Current.CutPaperEnabled ? "SI" : "NO"));
            sb.AppendLine("================================");

            // Sends raw text with the cut flag; "Test Print" is the spooler document name. The
            // bool result picks the success or failure message.
            if (RawPrinterHelper.SendStringToPrinter(printer, sb.ToString(), ConfigManager.Current.CutPaperEnabled, "Test Print"))
                MessageBox.Show("Prueba de impresión enviada a " + printer, "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("Fallo al enviar impresión a " + printer, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Sends the stored text of the selected ticket back to the configured printer. With no
        /// selection it returns silently, unlike void and delete.
        /// </summary>
        private void OnLiveReprint(object sender, EventArgs e)
        {
            if (lvLiveLog.SelectedItems.Count == 0) return;
            TicketInfo t = lvLiveLog.SelectedItems[0].Tag as TicketInfo;
            if (t == null) return;

            var printer = ConfigManager.Current.PhysicalPrinter;
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show("Configure una impresora física primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reprints from TicketInfo.Contenido held in memory, not from the file on disk. The
            // spooler document name includes the serial.
            if (RawPrinterHelper.SendStringToPrinter(printer, t.Contenido, ConfigManager.Current.CutPaperEnabled, "Reimpresion " + t.Serial))
                MessageBox.Show("Ticket enviado a la impresora.", "Reimpresión", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("No se pudo enviar el ticket a la impresora " + printer + ".", "Reimpresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Marks the selected ticket as void. The file is renamed with an .anulado suffix, the
        /// ticket is queued for sync, and the row is recoloured in place.
        /// </summary>
        private void OnLiveVoid(object sender, EventArgs e)
        {
            if (lvLiveLog.SelectedItems.Count == 0)
            {
                MessageBox.Show("Seleccione un ticket de la lista para anular.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ListViewItem item = lvLiveLog.SelectedItems[0];
            TicketInfo t = item.Tag as TicketInfo;
            if (t == null) return;
            // A ticket that is already void is refused, so it is not queued twice.
            if (t.Anulado)
            {
                MessageBox.Show("El ticket ya está anulado.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string cur = t.Moneda == "USD" ? "$" : "Bs";
            // Nothing is changed unless the user answers Yes to a prompt that shows the serial,
            // the system and the formatted amount.
            if (MessageBox.Show(string.Format("¿Desea ANULAR el ticket #{0} de {1} por {2:N2} {3}?\n\nAl anularlo, se descontará automáticamente del Cuadre de Caja y del Servidor Web.",
                t.Serial, t.Sistema, t.MontoTotal, cur), "Confirmar Anulación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // The void is kept on disk by renaming, for example ticket.txt becomes
                    // ticket.txt.anulado. An older file with that name is deleted first, because
                    // File.Move fails when the target exists.
                    if (File.Exists(t.FilePath))
                    {
                        string voidPath = t.FilePath + ".anulado";
                        if (File.Exists(voidPath)) File.Delete(voidPath);
                        File.Move(t.FilePath, voidPath);

                        // The sibling image is the same path with a .jpg extension, for example
                        // ticket.jpg. It moves to ticket.txt.anulado.jpg, and a failed move of the
                        // image does not stop the void.
                        string origImg = Path.ChangeExtension(t.FilePath, ".jpg");
                        if (File.Exists(origImg))
                        {
                            try { File.Move(origImg, voidPath + ".jpg"); } catch { }
                        }
                        // The ticket's path is updated so later actions on this row, such as
                        // delete, find the renamed file.
                        t.FilePath = voidPath;
                    }
                    // The ticket is marked void and queued even when its file was already gone
                    // from disk.
                    t.Anulado = true;
                    CloudSyncService.EnqueueTicket(t);

                    // Only the status cell and colour change; the feed is not reloaded.
                    item.SubItems[4].Text = "❌ ANULADO";
                    item.ForeColor = Color.FromArgb(239, 68, 68);
                    if (widgetForm != null && !widgetForm.IsDisposed)
                        widgetForm.RefreshData();
                    MessageBox.Show("Ticket marcado como ANULADO exitosamente.", "Anulado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // An error while renaming stops the void before the flag is set or anything is
                    // queued, and the error is shown.
                    MessageBox.Show("Error al anular: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Deletes the selected ticket's file and image from disk and removes its row. A ticket not
        /// already void is first marked void and queued, so the removal also reaches sync.
        /// </summary>
        private void OnLiveDelete(object sender, EventArgs e)
        {
            if (lvLiveLog.SelectedItems.Count == 0)
            {
                MessageBox.Show("Seleccione un ticket de la lista para eliminar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            ListViewItem item = lvLiveLog.SelectedItems[0];
            TicketInfo t = item.Tag as TicketInfo;
            // If the row has no TicketInfo, the prompt shows a generic word instead of a serial,
            // and only the row is removed.
            string serial = t != null ? t.Serial : "seleccionado";

            if (MessageBox.Show(string.Format("¿Desea ELIMINAR el ticket #{0} de la pantalla y de la carpeta?\n\n(Se borrará físicamente el archivo del disco y se descontará del servidor).", serial), 
                "Confirmar Eliminación Física", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    if (t != null)
                    {
                        if (File.Exists(t.FilePath))
                        {
                            // The text file is deleted first. The image, at the same path with
                            // .jpg, is removed next, and a failure there is ignored.
                            File.Delete(t.FilePath);
                            string imgPath = Path.ChangeExtension(t.FilePath, ".jpg");
                            if (File.Exists(imgPath))
                            {
                                try { File.Delete(imgPath); } catch { }
                            }
                        }
                        // A ticket already voided was queued when it was voided, so it is not
                        // queued again here.
                        if (!t.Anulado)
                        {
                            t.Anulado = true;
                            CloudSyncService.EnqueueTicket(t);
                        }
                    }
                    // The row is removed even when the file was already gone.
                    lvLiveLog.Items.Remove(item);
                    if (widgetForm != null && !widgetForm.IsDisposed)
                        widgetForm.RefreshData();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al eliminar el archivo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Handles each ticket from the watcher. When called off the UI thread it re-posts itself
        /// through BeginInvoke. It adds the row at the top, trims the feed, refreshes the widget
        /// and may open a prompt window.
        /// </summary>
        private void OnTicketProcessedThreadSafe(TicketInfo ticket)
        {
            // InvokeRequired is reliable here because the constructor forced the handle to be
            // created before subscribing.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<TicketInfo>(OnTicketProcessedThreadSafe), ticket);
                return;
            }

            try
            {
                string cur = ticket.Moneda == "USD" ? "$" : "Bs";
                ListViewItem item = new ListViewItem(ticket.Hora);
                item.SubItems.Add(ticket.Sistema);
                item.SubItems.Add(ticket.Serial);
                item.SubItems.Add(string.Format("{0:N2} {1}", ticket.MontoTotal, cur));
                item.SubItems.Add(ticket.Anulado ? "❌ ANULADO" : "🟢 Sincronizado");
                item.SubItems.Add(Path.GetFileName(ticket.FilePath));
                item.Tag = ticket;
                if (ticket.Anulado) item.ForeColor = Color.FromArgb(239, 68, 68);

                // The newest ticket goes first. When the count passes 100, the last row, which is
                // the oldest, is removed, so a 101st ticket drops the bottom row. Only one row is
                // removed for each insert.
                lvLiveLog.Items.Insert(0, item);
                if (lvLiveLog.Items.Count > 100)
                    lvLiveLog.Items.RemoveAt(lvLiveLog.Items.Count - 1);

                if (widgetForm != null && !widgetForm.IsDisposed)
                    widgetForm.RefreshData();

                // Show floating ticket prompt unless the ticket is voided or auto-print is on
                if (!ticket.Anulado && ConfigManager.Current.PrintMode != "Auto")
                {
                    // The prompt opens for every non-void ticket in any mode other than "Auto", so
                    // both "Ask" and "None" show it. It is modeless and is not disposed here.
                    TicketPromptPopupForm popup = new TicketPromptPopupForm(ticket);
                    popup.Show();
                    popup.BringToFront();
                }

            }
            catch { }
        }

        private void OnLogMessageThreadSafe(string msg)
        {
        }

        /// <summary>
        /// Updates the header badge when sync connectivity changes. It re-posts itself through
        /// BeginInvoke when called off the UI thread.
        /// </summary>
        private void OnOnlineChangedThreadSafe(bool online)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<bool>(OnOnlineChangedThreadSafe), online);
                return;
            }
            // Online shows a green "active" badge; offline shows an amber "saving" badge. The text
            // and both colours change together.
            lblStatusPill.Text = online ? "🟢 EN LÍNEA | ACTIVO" : "🟡 FUERA DE LÍNEA | GUARDANDO";
            lblStatusPill.ForeColor = online ? Color.FromArgb(34, 197, 94) : Color.FromArgb(234, 179, 8);
            lblStatusPill.BackColor = online ? Color.FromArgb(20, 83, 45) : Color.FromArgb(113, 63, 18);
        }

        /// <summary>
        /// Stops the local bridge and the folder watcher, removes the tray icon and disposes the
        /// widget, all before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop services
                HttpBridgeService.Stop();
                FolderWatcherService.Stop();
                if (trayIcon != null)
                {
                    // Hiding the icon before disposing it removes it from the notification area at
                    // once.
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
                // The widget is disposed only if it is still open; a widget the user already
                // closed was disposed then.
                if (widgetForm != null && !widgetForm.IsDisposed)
                    widgetForm.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
