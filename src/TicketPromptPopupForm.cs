/*
 * Shows a small borderless, always-on-top notice for one ticket in the bottom-right corner of the
 * primary screen, with its system, serial and amount. A print button appears only when the print
 * mode is "Ask" and the program is not in pilot mode. Copying the rendered ticket image to the
 * clipboard is always offered. Print sends the ticket text through RawPrinterHelper to the
 * configured physical printer, and CopyImage uses TicketViewerForm.RenderTicketToImage. Either
 * action closes the popup on success and leaves it open after showing an error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    // Aviso flotante por cada ticket nuevo: imprimir en la tikera o copiar la imagen para WhatsApp.
    public class TicketPromptPopupForm : Form
    {
        private readonly TicketInfo ticket;

        public TicketPromptPopupForm(TicketInfo ticket)
        {
            this.ticket = ticket;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(30, 41, 59);
            Size = new Size(300, 120);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The popup sits 10 px inside the bottom-right of the working area, above the taskbar.
            // For example, an area of 1920×1040 gives the location (1610, 910).
            Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);

            Controls.Add(new Label
            {
                Text = "🧾 " + ticket.Sistema + "  #" + ticket.Serial,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(10, 10)
            });
            // Any currency other than exactly "USD" is shown as Bs.
            Controls.Add(new Label
            {
                Text = string.Format("{0:N2} {1}", ticket.MontoTotal, ticket.Moneda == "USD" ? "$" : "Bs"),
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 197, 94),
                AutoSize = true,
                Location = new Point(10, 34)
            });

            Button btnClose = AddButton("✖", Color.FromArgb(30, 41, 59), new Rectangle(270, 4, 26, 26));
            btnClose.ForeColor = Color.FromArgb(239, 68, 68);
            btnClose.Click += (s, e) => Close();

            // In pilot mode the print button is never created, so Print cannot be reached from
            // this popup.
            if (ConfigManager.Current.PrintMode == "Ask" && !Program.IsPilot)
                AddButton("🖨️ Imprimir", Color.FromArgb(14, 165, 233), new Rectangle(10, 78, 135, 32)).Click += (s, e) => Print();
            AddButton("📱 WhatsApp", Color.FromArgb(16, 185, 129), new Rectangle(155, 78, 135, 32)).Click += (s, e) => CopyImage();
        }

        /// <summary>
        /// Returning true lets the popup appear without taking focus from the window the user is
        /// working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private Button AddButton(string text, Color back, Rectangle bounds)
        {
            Button b = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Bounds = bounds,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            Controls.Add(b);
            return b;
        }

        private void Print()
        {
            string printer = ConfigManager.Current.PhysicalPrinter;
            if (string.IsNullOrEmpty(printer))
            {
                MessageBox.Show("No hay impresora física configurada en el panel principal.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The cut setting is read at click time, and the spooler document name carries the
            // serial.
            if (!RawPrinterHelper.SendStringToPrinter(printer, ticket.Contenido, ConfigManager.Current.CutPaperEnabled, "Ticket " + ticket.Serial))
            {
                MessageBox.Show("No se pudo enviar el ticket a la impresora seleccionada.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The popup closes only after a successful send, so the user can retry after an error.
            Close();
        }

        private void CopyImage()
        {
            try
            {
                // El portapapeles conserva la imagen: no se libera aquí.
                Image img = TicketViewerForm.RenderTicketToImage(ticket.Contenido);
                // RenderTicketToImage returns null for empty or blank content. In that case
                // nothing is copied, but the popup still closes.
                if (img != null) Clipboard.SetImage(img);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo copiar la imagen del ticket: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Close();
        }
    }
}
