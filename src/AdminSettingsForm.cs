/*
 * Provides the administrator PIN prompt and the terminal settings dialog, both in Windows Forms.
 * RequestPinAuth is static and independent of the form: it shows a modal prompt and checks the
 * typed PIN against ConfigManager.Current.EncryptedPin through CryptoHelper.VerifyMasterPin. The
 * form fills its inputs from the shared ConfigManager.Current when it is built. On save, it writes
 * the edited values back into that same instance and persists them with ConfigManager.Save. The
 * form itself never asks for the PIN, so any gating must come from a RequestPinAuth call made
 * before it is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// Edits the shared ConfigManager.Current in place; the fields below are the inputs that
    /// OnSaveClicked reads back.
    /// </summary>
    public class AdminSettingsForm : Form
    {
        private TextBox txtTerminal;
        private TextBox txtHistoryPath;
        private CheckBox chkStartup;
        private TextBox txtNewPin;
        private Button btnSave;

        /// <summary>
        /// The constructor reads ConfigManager.Current, so the first access may load settings from
        /// disk, and the form shows the values current when it was opened.
        /// </summary>
        public AdminSettingsForm()
        {
            InitializeUI();
        }

        /// <summary>
        /// Returns true only when the dialog ends with OK and the PIN verifies. Cancel or closing
        /// the window returns false with no message, and a wrong PIN shows an error and then
        /// returns false.
        /// </summary>
        public static bool RequestPinAuth(IWin32Window owner)
        {
            // The using block disposes the prompt and its controls only after verification, so
            // txtPin.Text is still readable below.
            using (Form authForm = new Form())
            {
                authForm.Text = "🔐 Acceso de Administrador";
                authForm.Size = new Size(340, 190);
                authForm.StartPosition = FormStartPosition.CenterParent;
                authForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                authForm.MaximizeBox = false;
                authForm.MinimizeBox = false;
                authForm.BackColor = Color.FromArgb(15, 23, 42); // Dark slate

                Label lbl = new Label()
                {
                    Text = "Ingrese el PIN de Seguridad:",
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    ForeColor = Color.White,
                    Location = new Point(20, 20),
                    AutoSize = true
                };
                authForm.Controls.Add(lbl);

                TextBox txtPin = new TextBox()
                {
                    Font = new Font("Segoe UI", 13, FontStyle.Bold),
                    PasswordChar = '●',
                    Size = new Size(280, 30),
                    Location = new Point(20, 50),
                    TextAlign = HorizontalAlignment.Center
                };
                authForm.Controls.Add(txtPin);

                // Setting DialogResult on the button closes the modal dialog with OK without any
                // click handler.
                Button btnOk = new Button()
                {
                    Text = "Acceder",
                    DialogResult = DialogResult.OK,
                    BackColor = Color.FromArgb(14, 165, 233), // Electric blue
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(130, 32),
                    Location = new Point(20, 95)
                };
                btnOk.FlatAppearance.BorderSize = 0;
                authForm.Controls.Add(btnOk);

                Button btnCancel = new Button()
                {
                    Text = "Cancelar",
                    DialogResult = DialogResult.Cancel,
                    BackColor = Color.FromArgb(51, 65, 85),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(130, 32),
                    Location = new Point(170, 95)
                };
                btnCancel.FlatAppearance.BorderSize = 0;
                authForm.Controls.Add(btnCancel);

                // AcceptButton lets Enter in the PIN box submit the dialog the same way as
                // clicking OK.
                authForm.AcceptButton = btnOk;

                // ShowDialog blocks until a button with a DialogResult is pressed or the window is
                // closed; closing it returns Cancel.
                DialogResult res = authForm.ShowDialog(owner);
                if (res == DialogResult.OK)
                {
                    if (CryptoHelper.VerifyMasterPin(txtPin.Text, ConfigManager.Current.EncryptedPin))
                    {
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("PIN Incorrecto. Acceso Denegado.", "Seguridad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                // Reached for any result other than OK.
                return false;
            }
        }

        /// <summary>
        /// Lays out every control at fixed pixel positions inside a fixed-size, non-resizable
        /// window, so moving one control means adjusting the coordinates of the ones below it.
        /// </summary>
        private void InitializeUI()
        {
            this.Text = "⚙️ Ajustes de Terminal - PrintBridge Enterprise";
            this.Size = new Size(460, 370);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(15, 23, 42); // Dark slate

            Label lblTitle = new Label()
            {
                Text = "Configuración del Terminal POS",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 20),
                AutoSize = true
            };
            this.Controls.Add(lblTitle);

            Label lblTerm = new Label()
            {
                Text = "Nombre o Identificador del Terminal:",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184), // Slate-400
                Location = new Point(20, 55),
                AutoSize = true
            };
            this.Controls.Add(lblTerm);

            // Prefilled from the current settings; OnSaveClicked trims the text and rejects it
            // only when it is empty.
            txtTerminal = new TextBox()
            {
                Font = new Font("Segoe UI", 10),
                Size = new Size(400, 26),
                Location = new Point(20, 78),
                Text = ConfigManager.Current.TerminalName
            };
            this.Controls.Add(txtTerminal);

            Label lblPath = new Label()
            {
                Text = "Directorio de Almacenamiento Local (Historial):",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(20, 115),
                AutoSize = true
            };
            this.Controls.Add(lblPath);

            // Saved as trimmed text with no other check, so an empty path is accepted and stored.
            txtHistoryPath = new TextBox()
            {
                Font = new Font("Segoe UI", 10),
                Size = new Size(400, 26),
                Location = new Point(20, 138),
                Text = ConfigManager.Current.HistoryRootPath
            };
            this.Controls.Add(txtHistoryPath);

            chkStartup = new CheckBox()
            {
                Text = "Iniciar automáticamente con Windows en segundo plano",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.White,
                Location = new Point(20, 175),
                AutoSize = true,
                Checked = ConfigManager.Current.LaunchWithWindows
            };
            this.Controls.Add(chkStartup);

            Label lblPin = new Label()
            {
                Text = "Cambiar PIN Maestro de Administrador (Opcional):",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(20, 210),
                AutoSize = true
            };
            this.Controls.Add(lblPin);

            // Starts empty on purpose: leaving it empty, or only spaces, keeps the stored PIN
            // unchanged.
            txtNewPin = new TextBox()
            {
                Font = new Font("Segoe UI", 10),
                Size = new Size(180, 26),
                Location = new Point(20, 233),
                PasswordChar = '●'
            };
            this.Controls.Add(txtNewPin);

            btnSave = new Button()
            {
                Text = "Guardar Cambios",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(14, 165, 233),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(150, 36),
                Location = new Point(20, 280),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += OnSaveClicked;
            this.Controls.Add(btnSave);

            Button btnCancel = new Button()
            {
                Text = "Cancelar",
                Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(110, 36),
                Location = new Point(185, 280),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            // Closes without writing anything, and nothing reaches ConfigManager.Current until
            // Save runs, so all edits are discarded.
            btnCancel.Click += delegate { this.Close(); };
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Validates the terminal name first, then copies every input into ConfigManager.Current,
        /// replaces the PIN only if a new one was typed, persists the settings, and closes the
        /// form.
        /// </summary>
        private void OnSaveClicked(object sender, EventArgs e)
        {
            // For example, "  Caja 1 " becomes "Caja 1", while an input of only spaces becomes
            // empty and stops the save before anything is written.
            string term = txtTerminal.Text.Trim();
            if (string.IsNullOrEmpty(term))
            {
                MessageBox.Show("El nombre del terminal no puede estar vacío.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Other code sees these values immediately because this is the shared instance;
            // CloudSyncService, for example, reads TerminalName as the agency for each upload.
            ConfigManager.Current.TerminalName = term;
            ConfigManager.Current.HistoryRootPath = txtHistoryPath.Text.Trim();
            ConfigManager.Current.LaunchWithWindows = chkStartup.Checked;

            if (!string.IsNullOrEmpty(txtNewPin.Text.Trim()))
            {
                // The trimmed PIN is encrypted before it is stored, in the same field that
                // RequestPinAuth verifies against.
                ConfigManager.Current.EncryptedPin = CryptoHelper.Encrypt(txtNewPin.Text.Trim());
            }

            // ConfigManager.Save also updates the Windows startup entry to match LaunchWithWindows
            // when not in pilot mode.
            ConfigManager.Save();

            MessageBox.Show("Configuración guardada exitosamente.", "Ajustes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }
    }
}
