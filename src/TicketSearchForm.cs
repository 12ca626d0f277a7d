using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// Lists tickets found in the dated history folders and lets the user view, reprint or void the
    /// selected one.
    /// </summary>
    public class TicketSearchForm : Form
    {
        private TextBox txtQuery;
        private DateTimePicker dtpDate;
        private CheckBox chkAllDates;
        private ListView lvResults;
        private Label lblStatus;

        public TicketSearchForm()
        {
            Text = "🔍 Buscar Ticket";
            Size = new Size(780, 520);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(15, 23, 42);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            MinimizeBox = false;

            // Added before the two panels: docking lays out the last-added control first, so the
            // Fill list only gets the space the panels leave. Added after them, rows would sit
            // under the panels.
            lvResults = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            lvResults.Columns.Add("Fecha", 95);
            lvResults.Columns.Add("Hora", 75);
            lvResults.Columns.Add("Sistema", 110);
            lvResults.Columns.Add("Serial", 170);
            lvResults.Columns.Add("Monto", 120, HorizontalAlignment.Right);
            lvResults.Columns.Add("Estado", 90);
            lvResults.DoubleClick += (s, e) => ViewSelected();
            Controls.Add(lvResults);

            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(15, 23, 42) };
            txtQuery = new TextBox { Location = new Point(10, 13), Size = new Size(240, 26), Font = new Font("Segoe UI", 11f) };
            // SuppressKeyPress keeps Enter from reaching the single-line box, which would
            // otherwise beep.
            txtQuery.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoSearch(); } };
            // Starts disabled because chkAllDates starts checked. The handler below keeps the two
            // in step.
            dtpDate = new DateTimePicker { Location = new Point(262, 14), Size = new Size(130, 26), Format = DateTimePickerFormat.Short, Enabled = false };
            chkAllDates = new CheckBox { Text = "Todas las fechas", Checked = true, Location = new Point(402, 15), AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184) };
            chkAllDates.CheckedChanged += (s, e) => dtpDate.Enabled = !chkAllDates.Checked;
            Button btnSearch = MakeButton("🔍 Buscar", Color.FromArgb(14, 165, 233), 560, 110);
            btnSearch.Top = 10;
            btnSearch.Click += (s, e) => DoSearch();
            pnlTop.Controls.AddRange(new Control[] { txtQuery, dtpDate, chkAllDates, btnSearch });
            Controls.Add(pnlTop);

            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.FromArgb(15, 23, 42) };
            Button btnView = MakeButton("📄 Ver", Color.FromArgb(71, 85, 105), 10, 90);
            btnView.Click += (s, e) => ViewSelected();
            Button btnReprint = MakeButton("🖨️ Reimprimir", Color.FromArgb(14, 165, 233), 108, 120);
            btnReprint.Click += OnReprintClicked;
            Button btnVoid = MakeButton("❌ Anular", Color.FromArgb(220, 38, 38), 236, 100);
            btnVoid.Click += OnVoidClicked;
            lblStatus = new Label { Location = new Point(350, 14), AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184) };
            Button btnClose = MakeButton("Cerrar", Color.FromArgb(51, 65, 85), 655, 100);
            // The Cancel result plus CancelButton let Esc close the dialog the same way the button
            // does.
            btnClose.DialogResult = DialogResult.Cancel;
            CancelButton = btnClose;
            pnlBottom.Controls.AddRange(new Control[] { btnView, btnReprint, btnVoid, lblStatus, btnClose });
            Controls.Add(pnlBottom);
        }

        private static Button MakeButton(string text, Color color, int x, int width)
        {
            Button b = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(width, 30),
                Location = new Point(x, 8),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        // Fecha de la carpeta del histórico: HistoryRoot\yyyy-MM-dd\SISTEMA\archivo
        private static string FolderDate(TicketInfo t)
        {
            // Calling GetDirectoryName twice climbs from the file to its day folder. For example,
            // ...\Historial\<day>\GATO\10-00-00_500200.txt yields <day>. The file must sit exactly
            // two levels below the day folder.
            return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(t.FilePath)));
        }

        // Busca en el histórico (date null = todas las fechas) por serial o texto del ticket; null si la consulta está vacía.
        public static List<TicketInfo> Search(string query, DateTime? date)
        {
            // Null, not an empty list, lets the caller tell "nothing typed" apart from "no
            // matches".
            if (string.IsNullOrWhiteSpace(query)) return null;
            query = query.Trim();
            List<TicketInfo> found = new List<TicketInfo>();
            string root = ConfigManager.Current.HistoryRootPath;
            // With a date, only that day's path is built and its existence is not checked here.
            // Without one, every subfolder of root is scanned, and a missing root gives no days.
            string[] days = date.HasValue ? new[] { Path.Combine(root, date.Value.ToString("yyyy-MM-dd")) }
                : Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            foreach (string day in days)
            {
                foreach (TicketInfo t in DailyStatsHelper.ReadHistoryDay(day))
                {
                    // Case-insensitive substring match, so part of a serial or any text printed on
                    // the ticket finds it.
                    if (t.Serial.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        t.Contenido.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        found.Add(t);
                }
            }
            // Arguments are swapped (b before a), so the order is newest first. Ordinal order only
            // follows time because the folder name is yyyy-MM-dd and Hora is compared as text.
            found.Sort((a, b) => string.CompareOrdinal(FolderDate(b) + " " + b.Hora, FolderDate(a) + " " + a.Hora));
            return found;
        }

        private void DoSearch()
        {
            // .Date drops the picker's time part, so only the day selects the folder.
            List<TicketInfo> found = Search(txtQuery.Text, chkAllDates.Checked ? (DateTime?)null : dtpDate.Value.Date);
            if (found == null)
            {
                MessageBox.Show(this, "Ingrese un serial o número para buscar.", "Buscar Ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Suspends repainting while the rows are replaced, instead of redrawing for each
            // ticket.
            lvResults.BeginUpdate();
            lvResults.Items.Clear();
            foreach (TicketInfo t in found)
            {
                ListViewItem li = new ListViewItem(FolderDate(t));
                li.SubItems.Add(t.Hora);
                li.SubItems.Add(t.Sistema);
                li.SubItems.Add(t.Serial);
                // Only "USD" gets the $ suffix; any other currency is shown as Bs.
                li.SubItems.Add(t.MontoTotal.ToString("N2") + (t.Moneda == "USD" ? " $" : " Bs"));
                // Placeholder so that SubItems[5] exists before ShowState writes the state into
                // it.
                li.SubItems.Add(string.Empty);
                // Selected and the void handler read the ticket back from Tag.
                li.Tag = t;
                ShowState(li, t);
                lvResults.Items.Add(li);
            }
            lvResults.EndUpdate();
            lblStatus.Text = found.Count == 0 ? "No se encontraron tickets." : found.Count + " ticket(s) encontrado(s).";
        }

        private static void ShowState(ListViewItem li, TicketInfo t)
        {
            // Assumes the row already has six subitems, as DoSearch builds it.
            li.SubItems[5].Text = t.Anulado ? "ANULADO" : "Válido";
            li.ForeColor = t.Anulado ? Color.FromArgb(239, 68, 68) : Color.White;
        }

        private TicketInfo Selected(string action)
        {
            // MultiSelect is off, so at most one row is selected.
            if (lvResults.SelectedItems.Count > 0) return lvResults.SelectedItems[0].Tag as TicketInfo;
            MessageBox.Show(this, "Seleccione un ticket de la lista para " + action + ".", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        private void ViewSelected()
        {
            TicketInfo t = Selected("ver");
            if (t != null)
                using (TicketViewerForm viewer = new TicketViewerForm(t))
                    viewer.ShowDialog(this);
        }

        private void OnReprintClicked(object sender, EventArgs e)
        {
            TicketInfo t = Selected("reimprimir");
            if (t == null) return;
            string printer = ConfigManager.Current.PhysicalPrinter;
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show(this, "No hay impresora física configurada en el panel principal.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // A false return and an exception are both reported to the user, with different
                // messages.
                if (RawPrinterHelper.SendStringToPrinter(printer, t.Contenido, ConfigManager.Current.CutPaperEnabled, "Reimpresion " + t.Serial))
                    MessageBox.Show(this, "Ticket enviado a la impresora.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, "No se pudo enviar el ticket a la impresora seleccionada.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error al reimprimir: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnVoidClicked(object sender, EventArgs e)
        {
            TicketInfo t = Selected("anular");
            if (t == null) return;
            if (t.Anulado)
            {
                MessageBox.Show(this, "El ticket ya está anulado.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "¿Está seguro de ANULAR el ticket #" + t.Serial + " de " + t.Sistema + "?", "Confirmar Anulación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The file may have been moved or voided since the search ran.
                if (!File.Exists(t.FilePath))
                {
                    MessageBox.Show(this, "No se encontró el archivo del ticket en el historial; no se anuló.", "Anulación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Voiding is a rename in place. The file stays in its day and system folder, so
                // FolderDate still works on the new path.
                string voidedPath = t.FilePath + ".anulado";
                File.Move(t.FilePath, voidedPath);
                string imgPath = Path.ChangeExtension(t.FilePath, ".jpg");
                if (File.Exists(imgPath))
                {
                    // Renaming the image is best effort. If it fails, the ticket stays voided.
                    try { File.Move(imgPath, imgPath + ".anulado"); } catch { }
                }
                // The in-memory ticket is only updated after the move succeeded, so the sync queue
                // gets the new path and state.
                t.Anulado = true;
                t.FilePath = voidedPath;
                CloudSyncService.EnqueueTicket(t);
                // The confirmation box was modal, so the selected row is still the one whose Tag
                // is t.
                ShowState(lvResults.SelectedItems[0], t);
                MessageBox.Show(this, "Ticket marcado como ANULADO en el sistema y en la nube.", "Anulado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error al anular archivo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
