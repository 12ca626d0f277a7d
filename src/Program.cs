using System;
using System.Windows.Forms;

namespace PrintBridge.Enterprise
{
    public static class Program
    {
        // Modo PILOTO: no instala, no imprime, no archiva, no sincroniza ni actualiza; ajustes propios.
        public static bool IsPilot { get; private set; }

        [STAThread]
        static void Main(string[] args)
        {
            IsPilot = Array.Exists(args, a => string.Equals(a, "--piloto", StringComparison.OrdinalIgnoreCase));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainDashboardForm());
        }
    }
}
