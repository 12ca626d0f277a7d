/*
 * Builds a fixed-size modal summary of today's tickets. It asks DailyStatsHelper for the day's
 * summary, groups the tickets by system into ListView rows, then appends a bold TOTAL row. Each
 * system row sums non-voided tickets split by currency and counts voided ones apart. The TOTAL row
 * takes its amounts from the summary's own totals instead of re-summing the rows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    // Cuadre de caja del día: tickets y montos por sistema (los anulados solo se cuentan aparte).
    public class DailyReportForm : Form
    {
        public DailyReportForm()
        {
            string title = "Cuadre de Caja — " + DateTime.Now.ToString("yyyy-MM-dd");
            Text = "📊 " + title;
            Size = new Size(600, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(15, 23, 42);

            Controls.Add(new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(15, 12)
            });

            ListView lv = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f),
                BorderStyle = BorderStyle.None,
                Location = new Point(15, 50),
                Size = new Size(554, 290)
            };
            lv.Columns.Add("Sistema", 130);
            lv.Columns.Add("Tickets", 80, HorizontalAlignment.Right);
            lv.Columns.Add("Total Bs", 130, HorizontalAlignment.Right);
            lv.Columns.Add("Total $", 110, HorizontalAlignment.Right);
            lv.Columns.Add("Anulados", 80, HorizontalAlignment.Right);

            // LastTickets already excludes reports, flagged captures and originals replaced by a
            // voided copy, so the per-system counts match what the summary totals were built from.
            DailySummary summary = DailyStatsHelper.GetTodaySummary();
            // Systems are listed in key order. Any currency other than exactly "USD" is summed as
            // Bs, the same rule GetTodaySummary uses, so the columns agree with the TOTAL row.
            foreach (var group in summary.LastTickets.GroupBy(t => t.Sistema).OrderBy(g => g.Key))
            {
                var valid = group.Where(t => !t.Anulado).ToList();
                AddRow(lv, group.Key, valid.Count,
                    valid.Where(t => t.Moneda != "USD").Sum(t => t.MontoTotal),
                    valid.Where(t => t.Moneda == "USD").Sum(t => t.MontoTotal),
                    group.Count() - valid.Count);
            }
            // Example: 10 tickets with 2 voided give TOTAL Tickets 8 and Anulados 2.
            int voided = summary.LastTickets.Count(t => t.Anulado);
            ListViewItem total = AddRow(lv, "TOTAL", summary.LastTickets.Count - voided, summary.TotalBs, summary.TotalUsd, voided);
            total.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            total.BackColor = Color.FromArgb(51, 65, 85);
            Controls.Add(lv);

            Button btnClose = new Button
            {
                Text = "Cerrar",
                DialogResult = DialogResult.Cancel,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(130, 32),
                Location = new Point(439, 355)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            Controls.Add(btnClose);
            // Esc and the Cerrar button both close the dialog with Cancel.
            CancelButton = btnClose;
        }

        /// <summary>
        /// Amounts are formatted N2 in the current culture. The added item is returned so the
        /// caller can style the total row.
        /// </summary>
        private static ListViewItem AddRow(ListView lv, string system, int count, double bs, double usd, int voided)
        {
            ListViewItem item = new ListViewItem(new[] { system, count.ToString(), bs.ToString("N2"), usd.ToString("N2"), voided.ToString() });
            return lv.Items.Add(item);
        }
    }
}
