/*
 * Displays one ticket in a resizable dialog. Header labels show the system, serial, date, time and
 * amount, with a red ANULADO mark for voided tickets. The raw content sits in a read-only
 * monospaced text box that grows with the window. The static RenderTicketToImage draws ticket text
 * as black monospaced lines on a white bitmap, and the prompt popup uses it to copy a ticket image
 * to the clipboard.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    public class TicketViewerForm : Form
    {
        public TicketViewerForm(TicketInfo ticket)
        {
            Text = "📄 Ticket #" + ticket.Serial;
            Size = new Size(480, 640);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(15, 23, 42);

            Controls.Add(new Label
            {
                Text = ticket.Sistema + "   #" + ticket.Serial,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(15, 12)
            });
            Controls.Add(new Label
            {
                Text = "Fecha: " + ticket.Fecha + "   Hora: " + ticket.Hora,
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Location = new Point(15, 42)
            });
            Controls.Add(new Label
            {
                Text = string.Format("Monto: {0:N2} {1}", ticket.MontoTotal, ticket.Moneda == "USD" ? "$" : "Bs"),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 197, 94),
                AutoSize = true,
                Location = new Point(15, 66)
            });
            if (ticket.Anulado)
            {
                Controls.Add(new Label
                {
                    Text = "❌ ANULADO",
                    Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(239, 68, 68),
                    AutoSize = true,
                    Location = new Point(300, 60)
                });
            }

            // Line endings are normalized in two steps. CRLF becomes LF first so existing pairs
            // are not doubled, then each LF becomes the platform newline, which the multiline
            // TextBox needs to break lines.
            Controls.Add(new TextBox
            {
                Text = (ticket.Contenido ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Font = new Font("Consolas", 10f),
                BackColor = Color.White,
                ForeColor = Color.Black,
                Location = new Point(15, 100),
                Size = new Size(434, 440),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            });

            Button btnClose = new Button
            {
                Text = "Cerrar",
                DialogResult = DialogResult.Cancel,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(120, 32),
                Location = new Point(329, 552),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnClose.FlatAppearance.BorderSize = 0;
            Controls.Add(btnClose);
            CancelButton = btnClose;
            // Focus starts on Cerrar rather than in the text box, so pressing Enter closes the
            // dialog.
            ActiveControl = btnClose;
        }

        // Imagen del ticket (negro sobre blanco, monoespaciada) para la web/móvil y WhatsApp.
        public static Image RenderTicketToImage(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            // Trailing newlines are trimmed so they add no blank rows, while inner blank lines are
            // kept. Example: "A\r\nBB\n\n" becomes the two lines A and BB.
            string[] lines = content.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            const int margin = 12;
            // GenericTypographic measures without the default format's extra padding, so the
            // measured width fits the text tightly.
            using (StringFormat format = StringFormat.GenericTypographic)
            using (Font font = new Font("Consolas", 11f))
            {
                float width = 0;
                // A 1×1 bitmap supplies a Graphics for measuring before the real size is known.
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(probe))
                {
                    foreach (string line in lines)
                        width = Math.Max(width, g.MeasureString(line, font, PointF.Empty, format).Width);
                }
                // The width is the widest line rounded up plus both margins, and the height is
                // font.Height per line plus margins. For example, 20 lines at a font height of 18
                // would give 20*18+24 = 384 px.
                Bitmap bmp = new Bitmap((int)Math.Ceiling(width) + 2 * margin, lines.Length * font.Height + 2 * margin);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // The canvas is cleared to white first because a new Bitmap starts out
                    // transparent.
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    for (int i = 0; i < lines.Length; i++)
                        g.DrawString(lines[i], font, Brushes.Black, margin, margin + i * font.Height, format);
                }
                // The font and format are disposed here but the bitmap is not, so the caller owns
                // it.
                return bmp;
            }
        }
    }
}
