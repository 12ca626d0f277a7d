/*
 * Installs and removes local Windows printers that use the "Generic / Text Only" driver and whose
 * port is a ticket.txt file inside a folder for each sales system, then registers that folder with
 * FolderWatcherService. Creation takes one of two paths: an elevated process runs cmd commands
 * directly, while a non-elevated one writes a temporary batch file and launches it with the runas
 * verb so there is a single UAC prompt. After either path, the folder is added to
 * ConfigManager.Current.WatchedFolders and the watchers are reloaded. Removal finds the printer
 * through WMI and deletes it only after its name, port path, driver and the admin check all pass.
 * Pilot mode stops both creation entry points before they touch the disk.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Management;

namespace PrintBridge.Enterprise
{
    /// <summary>
    /// Stateless helper; every method works on the machine's printers, the registry Ports key and
    /// the shared ConfigManager.Current, so concurrent calls can interleave spooler restarts and
    /// configuration edits.
    /// </summary>
    public static class VirtualPrinterManager
    {
        /// <summary>
        /// The result decides between the direct and the elevated install path, and it gates
        /// printer deletion. Any exception while reading the token is reported as not being an
        /// administrator.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                        return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        // Removes only the PrintBridge "Generic / Text Only" printer when its
        // trusted port matches the selected watcher folder. It never deletes
        // files, watched-folder history or unrelated Windows printers.
        public static bool TryRemoveOwnedPrinter(string systemName, string folderPath, out string result)
        {
            result = "";
            // Null becomes empty, which then fails the regex because at least one character is
            // required. For example, " gato " becomes "GATO" and the printer name becomes
            // "Impresora_GATO".
            string system = (systemName ?? "").Trim().ToUpperInvariant();
            // Only letters, digits, '_' and '-' pass, so printerName can never contain a quote
            // that would break the literal in the WMI WHERE clause below.
            if (!Regex.IsMatch(system, "^[A-Z0-9_-]{1,32}$"))
            {
                result = "Nombre de sistema no permitido.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                result = "La carpeta de la impresora no es válida.";
                return false;
            }

            string printerName = "Impresora_" + system;
            string expectedPortPath;
            // The expected port is built the same way the installers build it, as folder plus
            // "ticket.txt", and normalized to a full path. For example, "C:\TicketsVirtuales\GATO"
            // gives "C:\TicketsVirtuales\GATO\ticket.txt". Illegal path characters throw and are
            // reported as an invalid port.
            try { expectedPortPath = Path.GetFullPath(Path.Combine(folderPath, "ticket.txt")); }
            catch { result = "Ruta de puerto inválida."; return false; }

            try
            {
                string wmiQuery = "SELECT Name, PortName, DriverName FROM Win32_Printer WHERE Name='" + printerName + "'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQuery))
                using (ManagementObjectCollection printers = searcher.Get())
                {
                    ManagementObject printer = null;
                    // Only the first match is used, and the loop stops there.
                    foreach (ManagementObject candidate in printers) { printer = candidate; break; }
                    // A printer that is already gone counts as success because the requested end
                    // state already holds.
                    if (printer == null)
                    {
                        result = "La impresora " + printerName + " ya no existe. No se modificaron puertos ni carpetas.";
                        return true;
                    }

                    using (printer)
                    {
                        string currentName = Convert.ToString(printer["Name"] ?? "");
                        string currentPort = Convert.ToString(printer["PortName"] ?? "");
                        string driver = Convert.ToString(printer["DriverName"] ?? "");
                        // The name is checked again even though the query filtered on it. The port
                        // comparison trims whitespace and ignores case, so only a port pointing at
                        // exactly this folder's ticket.txt passes.
                        if (!string.Equals(currentName, printerName, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(currentPort.Trim(), expectedPortPath, StringComparison.OrdinalIgnoreCase))
                        {
                            result = "Protección: el nombre o puerto de la impresora no coincide con la vigilancia. No se desinstaló nada. Impresora: " + currentName + "; puerto: " + currentPort;
                            return false;
                        }
                        // Lower-casing and then matching on substrings accepts the English driver
                        // name and the Spanish one, with or without accents, whatever prefix or
                        // suffix surrounds it.
                        string driverLower = driver.ToLowerInvariant();
                        if (driverLower.IndexOf("generic / text only", StringComparison.Ordinal) < 0 &&
                            driverLower.IndexOf("genérico / sólo texto", StringComparison.Ordinal) < 0 &&
                            driverLower.IndexOf("generico / solo texto", StringComparison.Ordinal) < 0)
                        {
                            result = "Protección: el controlador no es Generic / Text Only (" + driver + "). Puede quitar solo la vigilancia sin desinstalar esta impresora.";
                            return false;
                        }
                        // The admin check runs after every protection check, so a non-elevated
                        // user still sees a name, port or driver mismatch before being asked to
                        // elevate.
                        if (!IsAdministrator())
                        {
                            result = "Windows requiere abrir PrintBridge como administrador para desinstalar " + printerName + ".";
                            return false;
                        }
                        // Only the printer object is deleted; the folder, ticket.txt and the
                        // registry port value stay in place.
                        printer.Delete();
                        result = printerName + " desinstalada. Se conservaron archivos, historial y puerto.";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the query, the property reads or Delete all end here as false with
                // the exception message.
                result = "Windows no permitió desinstalar la impresora: " + ex.Message;
                return false;
            }
        }

        // Creates a single printer individually
        public static bool CreateVirtualPrinter(string systemName, string customFolderPath = null, bool showSuccessMessage = true)
        {
            // Returns false before any folder, file or registry change. The notice is shown only
            // when the caller allows messages.
            if (Program.IsPilot)
            {
                if (showSuccessMessage) MessageBox.Show("El modo piloto no instala impresoras ni modifica el sistema. Para instalar, use la versión validada.", "Protección piloto");
                return false;
            }
            if (string.IsNullOrEmpty(systemName)) return false;

            // Spaces become underscores before validation, so "parley pro" becomes "PARLEY_PRO"
            // and passes, while a name with a quote or '^' fails and returns false.
            string cleanName = systemName.Trim().Replace(" ", "_").ToUpperInvariant();
            // The name is embedded in cmd/registry operations. Restrict
            // it to the exact POS identifiers so quotes, spaces and ^
            // cannot alter the batch or command semantics.
            if (!Regex.IsMatch(cleanName, "^[A-Z0-9_-]{1,32}$")) return false;
            // The custom folder is later placed inside double-quoted batch and cmd lines.
            // Characters that cmd treats specially, and CR or LF, which would start a new batch
            // line, reject the path.
            if (!string.IsNullOrEmpty(customFolderPath) && customFolderPath.IndexOfAny(new char[] {'"', '&', '|', '<', '>', '%', '!', '^', '\r', '\n'}) >= 0) return false;
            // With no custom folder the default is C:\TicketsVirtuales\<NAME>, the same default
            // that RunElevatedInstaller and InstallAllDefaultPrinters use.
            string ticketsFolder = string.IsNullOrEmpty(customFolderPath)
                ? Path.Combine("C:\\TicketsVirtuales", cleanName)
                : customFolderPath;

            string ticketFile = Path.Combine(ticketsFolder, "ticket.txt");
            string friendlyName = "Impresora_" + cleanName;

            try
            {
                // The folder and an empty ticket.txt are created in this process before elevation.
                // The batch repeats both steps with "if not exist", so running them twice does no
                // harm.
                if (!Directory.Exists(ticketsFolder)) Directory.CreateDirectory(ticketsFolder);
                if (!File.Exists(ticketFile)) File.WriteAllText(ticketFile, "");

                // A UAC refusal is rethrown by RunElevatedInstaller and lands in the catch below,
                // which skips registration and the success message. Other launch failures are
                // swallowed there, so registration still happens.
                if (!IsAdministrator())
                {
                    RunElevatedInstaller(new string[] { cleanName }, customFolderPath);
                }
                else
                {
                    InstallPrinterDirect(cleanName, ticketFile, friendlyName);
                }

                // Register the ticket folder into PrintBridge so it starts watching immediately.
                if (!ConfigManager.Current.WatchedFolders.Exists(x => x.SystemName.Equals(cleanName, StringComparison.OrdinalIgnoreCase)))
                {
                    ConfigManager.Current.WatchedFolders.Add(new WatchedFolderEntry(cleanName, ticketsFolder));
                    ConfigManager.Save(null);
                }
                // The watchers are reloaded whether or not an entry was added.
                FolderWatcherService.ReloadWatchers();

                if (showSuccessMessage)
                {
                    MessageBox.Show(
                        string.Format("¡Impresora virtual '{0}' registrada con éxito!\n\n" +
                                      "• Puerto: {1}\n" +
                                      "• Driver: Generic / Text Only\n\n" +
                                      "Ya puedes seleccionarla en el sistema de ventas ({2}).", 
                                      friendlyName, ticketFile, cleanName),
                        "Impresora Virtual Lista",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                // True means the folder is registered for watching. The outcome of the printui and
                // registry commands is not checked.
                return true;
            }
            catch (Exception ex)
            {
                if (showSuccessMessage) MessageBox.Show("Error creando impresora virtual: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // Installs all default virtual printers in one UAC elevation
        public static void InstallAllDefaultPrinters(IWin32Window owner = null)
        {
            // Pilot mode shows its notice even when owner is null, unlike the success and error
            // messages below.
            if (Program.IsPilot)
            {
                MessageBox.Show(owner, "El modo piloto no instala impresoras ni crea carpetas. Cierre la prueba y use la versión validada.", "Protección piloto");
                return;
            }
            // All six names satisfy the regex that CreateVirtualPrinter enforces, and each becomes
            // both a folder name and a "Impresora_" suffix.
            string[] systems = new string[] { "GATO", "MAXPLAY", "LOTIPOS", "MATRIX", "PARLEY", "PARLEY-PRO" };

            try
            {
                if (!IsAdministrator())
                {
                    // All six systems go into one batch, so the user sees one UAC prompt. No
                    // custom folder is passed, so each system gets its default folder.
                    RunElevatedInstaller(systems);
                }
                else
                {
                    // The elevated path calls InstallPrinterDirect once per system, and each call
                    // restarts the spooler, so there are six restarts in a row.
                    foreach (var sys in systems)
                    {
                        string folder = Path.Combine("C:\\TicketsVirtuales", sys);
                        string ticketFile = Path.Combine(folder, "ticket.txt");
                        string printerName = "Impresora_" + sys;

                        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                        if (!File.Exists(ticketFile)) File.WriteAllText(ticketFile, "");

                        InstallPrinterDirect(sys, ticketFile, printerName);
                    }
                }

                // Register all 6 folders so watchers start immediately without restart
                foreach (var sys in systems)
                {
                    // The folder is rebuilt with the same default path used for installation, so
                    // the registered folder matches the port.
                    string folder = Path.Combine("C:\\TicketsVirtuales", sys);
                    if (!ConfigManager.Current.WatchedFolders.Exists(x => x.SystemName.Equals(sys, StringComparison.OrdinalIgnoreCase)))
                        ConfigManager.Current.WatchedFolders.Add(new WatchedFolderEntry(sys, folder));
                }
                // Save and ReloadWatchers run once after the loop, even when every system was
                // already registered.
                ConfigManager.Save(null);
                FolderWatcherService.ReloadWatchers();

                // A null owner keeps the method silent on success and on error.
                if (owner != null)
                {
                    MessageBox.Show(owner,
                        "¡Todas las impresoras virtuales han sido registradas y configuradas con éxito!\n\n" +
                        "• Impresora_GATO       (C:\\TicketsVirtuales\\GATO)\n" +
                        "• Impresora_MAXPLAY    (C:\\TicketsVirtuales\\MAXPLAY)\n" +
                        "• Impresora_LOTIPOS    (C:\\TicketsVirtuales\\LOTIPOS)\n" +
                        "• Impresora_MATRIX     (C:\\TicketsVirtuales\\MATRIX)\n" +
                        "• Impresora_PARLEY     (C:\\TicketsVirtuales\\PARLEY)\n" +
                        "• Impresora_PARLEY-PRO (C:\\TicketsVirtuales\\PARLEY-PRO)\n\n" +
                        "Ya puedes seleccionarlas en tus programas de venta.",
                        "Impresoras Virtuales Listas",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
            }
            catch (Exception ex)
            {
                // A refused UAC prompt ends up here, so none of the six folders are registered.
                if (owner != null) MessageBox.Show(owner, "Error configurando impresoras: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Direct installation when run as administrator
        private static void InstallPrinterDirect(string sysName, string portFilePath, string printerName)
        {
            // RunCmd catches its own errors and waits at most ten seconds per command, so the
            // steps always run in order: write the port value, restart the spooler, then try the
            // English and then the Spanish driver name. On a given system only the matching name
            // installs; the other fails without effect.
            try
            {
                // 1. Register port in Registry
                RunCmd(string.Format("reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Ports\" /v \"{0}\" /t REG_SZ /d \"\" /f", portFilePath));

                // 2. Reset Windows Print Spooler service
                RunCmd("net stop spooler /y && net start spooler");

                // 3. Install printer via printui library
                RunCmd(string.Format("rundll32 printui.dll,PrintUIEntry /q /if /b \"{0}\" /f \"%windir%\\inf\\ntprint.inf\" /r \"{1}\" /m \"Generic / Text Only\"", printerName, portFilePath));
                // Also try Spanish name (Windows 10 Spanish: "Genérico / Sólo texto", no space before punctuation)
                RunCmd(string.Format("rundll32 printui.dll,PrintUIEntry /q /if /b \"{0}\" /f \"%windir%\\inf\\ntprint.inf\" /r \"{1}\" /m \"Genérico / Sólo texto\"", printerName, portFilePath));
            }
            catch
            {
            }
        }

        // UAC elevated script that runs all printer installations in a single prompt
        private static void RunElevatedInstaller(string[] systems, string customFolderPath = null)
        {
            // Write a .bat to temp — avoids PowerShell security prompts and quoting hell
            string batPath = Path.Combine(Path.GetTempPath(), "pb_setup_" + Guid.NewGuid().ToString("N") + ".bat");

            // The batch mirrors InstallPrinterDirect but writes every port value first, restarts
            // the spooler once, and only then adds all printers. The GUID in the file name keeps
            // parallel runs from sharing a file.
            var bat = new StringBuilder();
            bat.AppendLine("@echo off");

            // Create folders and ticket.txt for each printer
            foreach (var sys in systems)
            {
                // The custom folder applies only when exactly one system is installed; with
                // several, each uses its default. The second loop must compute the same folder so
                // that the printer port matches the registry value written here.
                string folder = (!string.IsNullOrEmpty(customFolderPath) && systems.Length == 1) ? customFolderPath : Path.Combine("C:\\TicketsVirtuales", sys);
                string ticketFile = Path.Combine(folder, "ticket.txt");
                bat.AppendLine(string.Format("if not exist \"{0}\" mkdir \"{0}\"", folder));
                // "type nul >" creates an empty ticket.txt, matching File.WriteAllText(ticketFile,
                // "") on the direct path.
                bat.AppendLine(string.Format("if not exist \"{0}\" type nul > \"{0}\"", ticketFile));
                // The value name is the file path itself, which is how the port file is
                // registered. Output goes to nul so the hidden window never waits on anything.
                bat.AppendLine(string.Format("reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Ports\" /v \"{0}\" /t REG_SZ /d \"\" /f >nul 2>&1", ticketFile));
            }

            // Reset Windows Print Spooler service to break lock
            bat.AppendLine("net stop spooler /y >nul 2>&1");
            // The spooler restart comes after every port value is written and before any printer
            // is added on those ports.
            bat.AppendLine("net start spooler >nul 2>&1");

            // Install printers via printui library
            foreach (var sys in systems)
            {
                string folder = (!string.IsNullOrEmpty(customFolderPath) && systems.Length == 1) ? customFolderPath : Path.Combine("C:\\TicketsVirtuales", sys);
                string ticketFile = Path.Combine(folder, "ticket.txt");
                string printerName = "Impresora_" + sys;
                // Both driver names are tried for each printer, as in InstallPrinterDirect. The
                // one the system does not know fails quietly because its output is discarded.
                bat.AppendLine(string.Format("rundll32 printui.dll,PrintUIEntry /q /if /b \"{0}\" /f \"%windir%\\inf\\ntprint.inf\" /r \"{1}\" /m \"Generic / Text Only\" >nul 2>&1", printerName, ticketFile));
                bat.AppendLine(string.Format("rundll32 printui.dll,PrintUIEntry /q /if /b \"{0}\" /f \"%windir%\\inf\\ntprint.inf\" /r \"{1}\" /m \"Genérico / Sólo texto\" >nul 2>&1", printerName, ticketFile));
            }

            // CreateNew makes the write fail instead of overwriting if a file with that name
            // already exists.
            using (FileStream fs = new FileStream(batPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // cmd.exe lee el .bat en la página de códigos OEM (no ANSI): así llegan bien los acentos.
                byte[] content = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetBytes(bat.ToString());
                fs.Write(content, 0, content.Length);
            }

            // UseShellExecute must be true for the runas verb to trigger the elevation prompt.
            var startInfo = new ProcessStartInfo
            {
                FileName = batPath,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // The flag starts as true so the batch is still deleted when Process.Start throws
            // before anything runs.
            bool finished = true;
            try
            {
                // The wait stops after 15 seconds; if the batch is still running, finished is
                // false and the file is left for cmd to keep reading.
                using (Process p = Process.Start(startInfo)) { finished = p.WaitForExit(15000); }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                throw; // UAC rechazado: no se instaló nada y el llamador no debe registrar ni anunciar la impresora
            }
            catch
            {
                // Otros fallos al lanzar el instalador
            }
            finally
            {
                // Un lote que sigue ejecutándose no se borra: cmd.exe lo lee línea a línea.
                if (finished) try { File.Delete(batPath); } catch { }
            }
        }

        /// <summary>
        /// The command runs through "cmd /c", so "&amp;&amp;" and %windir% are expanded by cmd.
        /// Exit codes, timeouts after ten seconds and launch exceptions are all ignored.
        /// </summary>
        private static void RunCmd(string command)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + command,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // A timed-out process is left running; the method just returns after ten seconds.
                using (Process p = Process.Start(psi)) { p.WaitForExit(10000); }
            }
            catch { }
        }
    }
}
