/*
 * Shows a small borderless, always-on-top window with today's totals in Bs and USD in a draggable
 * header. It can expand to list recent tickets with buttons to search, view, reprint or void them.
 * A 2-second timer drives RefreshData, which reads a DailySummary, rewrites and re-lays out the
 * header labels, and in expanded mode rebuilds the list while keeping the selected ticket by file
 * path. Mini/expanded mode and the window position are stored in ConfigManager.Current and saved
 * on every change. InitializeUI must create every control before it calls SetMiniMode and
 * PositionWidgetSafely, because both read control and window sizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// The form has no border, so the header panel and its labels are the only way to move it; the
    /// buttons and list never start a drag.
    /// </summary>
    public class FloatingWidgetForm : Form
    {
        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblTotalBs;
        private Label lblSep; // Separador vertical
        private Label lblTotalUsd;
        private Button btnSearchHeader;
        private Button btnToggle;
        private Button btnClose;

        /// <summary>
        /// Each row's Tag holds its TicketInfo, and the view, reprint and void actions read the
        /// ticket from the first selected row's Tag.
        /// </summary>
        private ListView lvTickets;
        private Panel pnlBottom;
        private Button btnView;
        private Button btnReprint;
        private Button btnVoid;
        private Button btnSearchBottom;

        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem mnuMini;
        private ToolStripMenuItem mnuExpanded;

        /// <summary>
        /// A WinForms Timer, so Tick runs on the UI thread; Dispose stops and disposes it.
        /// </summary>
        private Timer refreshTimer;
        /// <summary>
        /// Mirrors the persisted WidgetMiniMode; RefreshData rebuilds the list only when this is
        /// false.
        /// </summary>
        private bool isMiniMode = false;

        // Variables para arrastrar la ventana (Drag & Drop)
        private bool isDragging = false;
        /// <summary>
        /// Screen cursor position and form location captured at mouse-down; each move adds the
        /// cursor's offset from dragCursorPoint to dragFormPoint.
        /// </summary>
        private Point dragCursorPoint;
        private Point dragFormPoint;

        public FloatingWidgetForm()
        {
            // Everything, including the first data load and the timer start, happens here, so the
            // widget shows totals as soon as it is constructed.
            InitializeUI();
        }

        private void InitializeUI()
        {
            // With no border the window has no title bar, and ClientSize equals Size, which the
            // list width in SetMiniMode relies on.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(15, 23, 42);
            DoubleBuffered = true;

            // Menú Contextual
            contextMenu = new ContextMenuStrip();
            // SetMiniMode sets the Checked state of these two items, so exactly one of them is
            // ticked after each mode change.
            mnuMini = new ToolStripMenuItem("📌 Modo Mini (Solo Totales)", null, (s, e) => SetMiniMode(true));
            mnuExpanded = new ToolStripMenuItem("📋 Modo Completo (Ver Lista)", null, (s, e) => SetMiniMode(false));
            contextMenu.Items.Add(mnuMini);
            contextMenu.Items.Add(mnuExpanded);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("🔍 Buscar Ticket... (F3)", null, (s, e) => OpenSearch());
            contextMenu.Items.Add("📊 Abrir Panel de Control", null, (s, e) => {
                // Restores the first open MainDashboardForm it finds; if none is open, the item
                // does nothing.
                foreach (Form f in Application.OpenForms)
                {
                    if (f is MainDashboardForm)
                    {
                        f.Show();
                        f.WindowState = FormWindowState.Normal;
                        f.BringToFront();
                        break;
                    }
                }
            });
            contextMenu.Items.Add(new ToolStripSeparator());
            // Hiding keeps the form and its running timer alive; only Dispose stops the timer.
            contextMenu.Items.Add("❌ Ocultar Widget", null, (s, e) => Hide());

            // Cabecera (Header)
            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.FromArgb(30, 41, 59),
                ContextMenuStrip = contextMenu,
                Cursor = Cursors.SizeAll
            };
            // The header's three drag handlers are shared with the labels through WireDragEvents,
            // so a press on any of them moves the whole window.
            pnlHeader.MouseDown += OnHeaderMouseDown;
            pnlHeader.MouseMove += OnHeaderMouseMove;
            pnlHeader.MouseUp += OnHeaderMouseUp;
            // Double-clicking the header flips between mini and expanded mode, the same as the
            // toggle button.
            pnlHeader.DoubleClick += (s, e) => SetMiniMode(!isMiniMode);

            lblTitle = new Label
            {
                Text = "💰",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(8, 9),
                ContextMenuStrip = contextMenu,
                Cursor = Cursors.SizeAll
            };
            // The labels sit on top of the header panel, so without forwarding, presses on them
            // would not reach the panel's drag handlers.
            WireDragEvents(lblTitle);

            // The starting Location is overwritten by RefreshData, which chains the labels by
            // their measured widths.
            lblTotalBs = new Label
            {
                Text = "0,00 Bs",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 197, 94),
                AutoSize = true,
                Location = new Point(32, 8),
                ContextMenuStrip = contextMenu,
                Cursor = Cursors.SizeAll
            };
            WireDragEvents(lblTotalBs);

            lblSep = new Label // Separador vertical
            {
                Text = "|",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                AutoSize = true,
                Location = new Point(140, 8),
                ContextMenuStrip = contextMenu,
                Cursor = Cursors.SizeAll
            };
            WireDragEvents(lblSep);

            lblTotalUsd = new Label
            {
                Text = "0,00 $",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                AutoSize = true,
                Location = new Point(155, 8),
                ContextMenuStrip = contextMenu,
                Cursor = Cursors.SizeAll
            };
            WireDragEvents(lblTotalUsd);

            // One ToolTip instance serves all three header buttons.
            ToolTip headerTooltip = new ToolTip();
            
            // These Locations only hold until RelayoutHeaderButtons anchors the three buttons to
            // the header's right edge.
            btnSearchHeader = new Button
            {
                Text = "🔍",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(217, 119, 6),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(28, 26),
                Location = new Point(245, 6),
                Cursor = Cursors.Hand
            };
            btnSearchHeader.FlatAppearance.BorderSize = 0;
            btnSearchHeader.Click += (s, e) => OpenSearch();
            headerTooltip.SetToolTip(btnSearchHeader, "Buscar Ticket por Serial o Número (F3)");
            
            btnToggle = new Button
            {
                Text = "▼",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(51, 65, 85),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(26, 26),
                Location = new Point(277, 6),
                Cursor = Cursors.Hand
            };
            btnToggle.FlatAppearance.BorderSize = 0;
            btnToggle.Click += (s, e) => SetMiniMode(!isMiniMode);
            headerTooltip.SetToolTip(btnToggle, "Alternar entre Modo Mini y Lista Completa");

            btnClose = new Button
            {
                Text = "✖",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(239, 68, 68),
                BackColor = Color.FromArgb(30, 41, 59),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(24, 26),
                Location = new Point(307, 6),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Hide();
            headerTooltip.SetToolTip(btnClose, "Ocultar Widget");

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblTotalBs);
            pnlHeader.Controls.Add(lblSep);
            pnlHeader.Controls.Add(lblTotalUsd);
            pnlHeader.Controls.Add(btnSearchHeader);
            pnlHeader.Controls.Add(btnToggle);
            pnlHeader.Controls.Add(btnClose);
            Controls.Add(pnlHeader);

            // Cuerpo central (Lista de tickets)
            lvTickets = new ListView
            {
                Location = new Point(6, 44),
                Size = new Size(368, 136),
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                BorderStyle = BorderStyle.None,
                ContextMenuStrip = contextMenu
            };
            // Column widths add up to 350 px, inside the 368 px list width, which leaves room for
            // a vertical scrollbar.
            lvTickets.Columns.Add("Hora", 55);
            lvTickets.Columns.Add("Sistema", 75);
            lvTickets.Columns.Add("Monto", 95, HorizontalAlignment.Right);
            lvTickets.Columns.Add("Serial / ID", 125);
            // Opens the viewer modally for the selected ticket; the using block disposes it once
            // the dialog closes.
            lvTickets.DoubleClick += (s, e) => {
                if (lvTickets.SelectedItems.Count > 0 && lvTickets.SelectedItems[0].Tag is TicketInfo t)
                {
                    using (TicketViewerForm viewer = new TicketViewerForm(t))
                        viewer.ShowDialog(this);
                }
            };
            Controls.Add(lvTickets);

            // Cuerpo inferior (Botones de Acción)
            pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 38,
                BackColor = Color.FromArgb(15, 23, 42),
                Padding = new Padding(6, 4, 6, 4)
            };

            btnSearchBottom = new Button
            {
                Text = "🔍 Buscar",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(217, 119, 6),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(80, 28),
                Location = new Point(6, 5),
                Cursor = Cursors.Hand
            };
            btnSearchBottom.FlatAppearance.BorderSize = 0;
            btnSearchBottom.Click += (s, e) => OpenSearch();

            btnView = new Button
            {
                Text = "📄 Ver",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(71, 85, 105),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(65, 28),
                Location = new Point(92, 5),
                Cursor = Cursors.Hand
            };
            btnView.FlatAppearance.BorderSize = 0;
            // Same viewer path as the list double-click, but it tells the user when nothing is
            // selected.
            btnView.Click += (s, e) => {
                if (lvTickets.SelectedItems.Count == 0) { MessageBox.Show("Seleccione un ticket para ver sus detalles.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (lvTickets.SelectedItems[0].Tag is TicketInfo t)
                {
                    using (TicketViewerForm viewer = new TicketViewerForm(t))
                        viewer.ShowDialog(this);
                }
            };

            btnReprint = new Button
            {
                Text = "🖨️ Reimpr.",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(2, 132, 199),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(95, 28),
                Location = new Point(162, 5),
                Cursor = Cursors.Hand
            };
            btnReprint.FlatAppearance.BorderSize = 0;
            btnReprint.Click += OnReprintClicked;

            btnVoid = new Button
            {
                Text = "❌ Anular",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(80, 28),
                Location = new Point(262, 5),
                Cursor = Cursors.Hand
            };
            btnVoid.FlatAppearance.BorderSize = 0;
            btnVoid.Click += OnVoidClicked;

            pnlBottom.Controls.Add(btnSearchBottom);
            pnlBottom.Controls.Add(btnView);
            pnlBottom.Controls.Add(btnReprint);
            pnlBottom.Controls.Add(btnVoid);
            Controls.Add(pnlBottom);

            // Cargar estado y posición guardados
            SetMiniMode(ConfigManager.Current.WidgetMiniMode);

            // Posición guardada o, por defecto, esquina inferior derecha
            PositionWidgetSafely();

            // Timer de actualización
            refreshTimer = new Timer { Interval = 2000 };
            // The tick calls RefreshData directly; it is already on the UI thread, so no
            // marshalling happens.
            refreshTimer.Tick += (s, e) => RefreshData();
            refreshTimer.Start();

            // The first load runs immediately so the totals don't wait 2 s for the first tick.
            RefreshData();
        }

        /// <summary>
        /// Gives a child control the same drag and double-click toggle behaviour as the header
        /// panel.
        /// </summary>
        private void WireDragEvents(Control c)
        {
            c.MouseDown += OnHeaderMouseDown;
            c.MouseMove += OnHeaderMouseMove;
            c.MouseUp += OnHeaderMouseUp;
            // Each wired control gets its own lambda; all of them read the current isMiniMode
            // field when fired.
            c.DoubleClick += (s, e) => SetMiniMode(!isMiniMode);
        }

        /// <summary>
        /// Stores and saves the mode on every call, including the startup call that passes back the
        /// value it just read from the configuration.
        /// </summary>
        public void SetMiniMode(bool mini)
        {
            isMiniMode = mini;
            ConfigManager.Current.WidgetMiniMode = mini;
            ConfigManager.Save();

            mnuMini.Checked = mini;
            mnuExpanded.Checked = !mini;

            if (mini)
            {
                // 38 px is the header panel's height, so mini mode shows only the header; the list
                // and bottom panel are hidden, not removed.
                Size = new Size(345, 38);
                lvTickets.Visible = false;
                pnlBottom.Visible = false;
                btnToggle.Text = "▼";
            }
            else
            {
                // Expanded: client width 380 gives a list 368 px wide from x=6, and 138 px tall
                // from y=44, ending at 182, above the 38 px bottom panel that starts at 187.
                Size = new Size(380, 225);
                lvTickets.Location = new Point(6, 44);
                lvTickets.Size = new Size(ClientSize.Width - 12, 138);

                lvTickets.Visible = true;
                pnlBottom.Visible = true;
                btnToggle.Text = "▲";
            }
            // The docked header follows the form's width, so the right-anchored buttons must be
            // placed again after every resize.
            RelayoutHeaderButtons();
            // Growing from 38 to 225 px tall can push the window past the bottom of the screen;
            // this pulls it back in.
            EnsureInScreenBounds();
        }

        /// <summary>
        /// Places the buttons right to left from the header width: at 380 px, close sits at 352,
        /// toggle at 323 and search at 292, leaving 3 px gaps and a 4 px right margin; at 345 px
        /// they move to 317, 288 and 257.
        /// </summary>
        private void RelayoutHeaderButtons()
        {
            int totalW = pnlHeader.ClientSize.Width;
            btnClose.Location = new Point(totalW - 28, 6);
            btnToggle.Location = new Point(btnClose.Left - 29, 6);
            btnSearchHeader.Location = new Point(btnToggle.Left - 31, 6);
        }

        private void PositionWidgetSafely()
        {
            // Only the primary screen's working area is considered.
            Rectangle working = Screen.PrimaryScreen.WorkingArea;
            int savedX = ConfigManager.Current.WidgetX;
            int savedY = ConfigManager.Current.WidgetY;

            // Verificar que la posición guardada sea visible en la resolución actual
            if (savedX >= 0 && savedY >= 0 && savedX < working.Right - 50 && savedY < working.Bottom - 30)
            {
                // Accepted positions are still clamped so the whole window fits: with a 1920-wide
                // area and width 380, a saved x of 1800 passes the check and becomes 1540.
                int safeX = Math.Max(working.Left, Math.Min(savedX, working.Right - Width));
                int safeY = Math.Max(working.Top, Math.Min(savedY, working.Bottom - Height));
                Location = new Point(safeX, safeY);
            }
            else
            {
                // Default: esquina inferior derecha con margen
                Location = new Point(working.Right - Width - 20, working.Bottom - Height - 30);
            }
        }

        /// <summary>
        /// Clamps the current position into the primary working area; Math.Max is applied last, so
        /// a window larger than the area keeps its left and top edges visible.
        /// </summary>
        private void EnsureInScreenBounds()
        {
            Rectangle working = Screen.PrimaryScreen.WorkingArea;
            int x = Math.Max(working.Left, Math.Min(Left, working.Right - Width));
            int y = Math.Max(working.Top, Math.Min(Top, working.Bottom - Height));
            Location = new Point(x, y);
        }

        /// <summary>
        /// The search dialog is modal, and the widget refreshes as soon as it closes instead of
        /// waiting for the next tick.
        /// </summary>
        private void OpenSearch()
        {
            using (TicketSearchForm searchForm = new TicketSearchForm())
                searchForm.ShowDialog(this);
            RefreshData();
        }

        /// <summary>
        /// Public and callable from any thread: off the UI thread it re-posts itself with
        /// BeginInvoke and returns. The empty catch drops the call if posting fails, for example
        /// before the window handle exists.
        /// </summary>
        public void RefreshData()
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(RefreshData)); } catch { }
                return;
            }

            // Any exception while reading the summary or updating controls is swallowed, so the
            // widget keeps showing the previous values until a later tick succeeds.
            try
            {
                DailySummary summary = DailyStatsHelper.GetTodaySummary();

                // Actualizar labels
                lblTotalBs.Text = $"{summary.TotalBs:N2} Bs";
                lblTotalUsd.Text = $"{summary.TotalUsd:N2} $";

                // Reposicionar labels dinámicamente según su ancho
                int rightBoundary = lblTitle.Right + 4;
                lblTotalBs.Location = new Point(rightBoundary, 8);

                lblSep.Location = new Point(lblTotalBs.Right + 4, 8);
                lblTotalUsd.Location = new Point(lblSep.Right + 4, 8);

                // Repeated here because longer totals do not change the header width, but this
                // keeps the buttons anchored after every refresh.
                RelayoutHeaderButtons();

                // Actualizar lista solo en modo expandido
                if (!isMiniMode)
                {
                    // The list is cleared and rebuilt on every tick, so the selection is
                    // remembered by the ticket's file path rather than by item or object.
                    string selectedPath = lvTickets.SelectedItems.Count > 0 ? (lvTickets.SelectedItems[0].Tag as TicketInfo)?.FilePath : null;
                    lvTickets.BeginUpdate();
                    lvTickets.Items.Clear();

                    foreach (var t in summary.LastTickets)
                    {
                        // Any currency other than exactly "USD" is shown with the Bs suffix.
                        string icon = t.Moneda == "USD" ? "$" : "Bs";
                        ListViewItem li = new ListViewItem(t.Hora);
                        li.SubItems.Add(t.Sistema);
                        li.SubItems.Add($"{t.MontoTotal:N2} {icon}");
                        li.SubItems.Add(t.Serial);
                        li.Tag = t;

                        // Voided tickets stay in the list but are drawn in red.
                        if (t.Anulado)
                            li.ForeColor = Color.FromArgb(239, 68, 68);

                        lvTickets.Items.Add(li);
                        // Reapplies the remembered selection; the row is added first so that
                        // setting Selected applies to an item inside the list.
                        li.Selected = t.FilePath == selectedPath;
                    }
                    // BeginUpdate and EndUpdate bracket the rebuild, so the list is repainted once
                    // rather than once for each added row.
                    lvTickets.EndUpdate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends the ticket's stored Contenido as a raw print job to the configured physical
        /// printer, using the saved paper-cut setting and a job name built from the serial.
        /// </summary>
        private void OnReprintClicked(object sender, EventArgs e)
        {
            if (lvTickets.SelectedItems.Count == 0)
            {
                MessageBox.Show("Seleccione un ticket de la lista para reimprimir.", "Reimpresión", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A selected row without a TicketInfo tag is ignored with no message.
            if (!(lvTickets.SelectedItems[0].Tag is TicketInfo ticket)) return;

            string printer = ConfigManager.Current.PhysicalPrinter;
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show("No hay impresora física configurada en el panel principal.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Both a false return and a thrown exception are reported to the user, through
                // different messages.
                bool success = RawPrinterHelper.SendStringToPrinter(printer, ticket.Contenido, ConfigManager.Current.CutPaperEnabled, "Reimpresion " + ticket.Serial);
                if (success)
                {
                    MessageBox.Show("Ticket enviado a la impresora.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("No se pudo enviar el ticket a la impresora seleccionada.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al reimprimir: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Voiding means renaming the ticket file by appending ".anulado", renaming a matching .jpg
        /// the same way, updating the TicketInfo in place and queueing it for cloud sync.
        /// </summary>
        private void OnVoidClicked(object sender, EventArgs e)
        {
            if (lvTickets.SelectedItems.Count == 0)
            {
                MessageBox.Show("Seleccione un ticket de la lista para anular.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!(lvTickets.SelectedItems[0].Tag is TicketInfo t)) return;
            // An already voided ticket is rejected before the confirmation prompt.
            if (t.Anulado)
            {
                MessageBox.Show("El ticket ya está anulado.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show($"¿Está seguro de ANULAR el ticket #{t.Serial} de {t.Sistema}?", "Confirmar Anulación", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                try
                {
                    // If the file is gone, nothing is renamed and the ticket stays as it was.
                    if (File.Exists(t.FilePath))
                    {
                        string voidedPath = t.FilePath + ".anulado";
                        // File.Move throws if the destination already exists; the outer catch then
                        // reports the error and leaves the ticket unchanged.
                        File.Move(t.FilePath, voidedPath);

                        // Renombrar miniatura asociada si existe
                        string imgPath = Path.ChangeExtension(t.FilePath, ".jpg");
                        if (File.Exists(imgPath))
                        {
                            // A failed image rename is ignored so the ticket is still voided.
                            try { File.Move(imgPath, imgPath + ".anulado"); } catch { }
                        }

                        // Actualizar info local y re-encolar para sincronización en la nube
                        t.Anulado = true;
                        // Set after the move so FilePath names the renamed file; this is the same
                        // object held in the row's Tag.
                        t.FilePath = voidedPath;
                        CloudSyncService.EnqueueTicket(t);

                        MessageBox.Show("Ticket marcado como ANULADO en el sistema y en la nube.", "Anulado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Rebuilds the list so the row turns red; the selection is kept, since
                        // RefreshData matches it against the updated FilePath.
                        RefreshData();
                    }
                    else
                    {
                        MessageBox.Show("No se encontró el archivo del ticket en el historial; no se anuló.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al anular archivo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // Manejadores del arrastre de ventana
        private void OnHeaderMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag; a right-click opens the context menu instead.
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                // Screen coordinates are used, so the offset is the same whichever child control
                // raised the event.
                dragCursorPoint = Cursor.Position;
                dragFormPoint = Location;
            }
        }

        private void OnHeaderMouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                // With the press at cursor (500,300) and the form at (1400,700), a cursor at
                // (520,290) gives a diff of (20,-10) and moves the form to (1420,690).
                Point diff = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                Location = Point.Add(dragFormPoint, new Size(diff));
            }
        }

        private void OnHeaderMouseUp(object sender, MouseEventArgs e)
        {
            // A plain click also passes through here, so it clamps and saves the position even
            // when the window did not move.
            if (isDragging)
            {
                isDragging = false;
                // Al soltar, asegurar que la ventana esté 100% dentro de la pantalla y guardar la posición
                EnsureInScreenBounds();
                // The position is saved only after clamping, so the stored values always describe
                // a location inside the primary working area.
                ConfigManager.Current.WidgetX = Left;
                ConfigManager.Current.WidgetY = Top;
                ConfigManager.Save();
            }
        }

        /// <summary>
        /// Stops and disposes the timer before the form's own disposal, so no more ticks call
        /// RefreshData on a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer?.Stop();
                refreshTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
