/*
 * Data holders for a parsed ticket and its plays; a new ticket defaults to an empty, non-report,
 * non-void record stamped with the local date and time.
 */
using System;
using System.Collections.Generic;

namespace PrintBridge.Enterprise {
    public class TicketPlay {
        public string Loteria { get; set; }
        public string Numero { get; set; }
        public double Monto { get; set; }
    }

    public class TicketInfo {
        public string Serial { get; set; }
        public double MontoTotal { get; set; }
        public string Moneda { get; set; }
        public string Fecha { get; set; }
        public string Hora { get; set; }
        public string Sistema { get; set; }
        public string Contenido { get; set; }
        public bool Anulado { get; set; }
        public bool EsReporte { get; set; }
        public string FilePath { get; set; }
        public List<TicketPlay> Jugadas { get; set; }

        /// <summary>
        /// Fecha and Hora are taken from the local clock as text when the object is constructed.
        /// Jugadas starts as an empty list rather than null.
        /// </summary>
        public TicketInfo() {
            Serial = string.Empty; MontoTotal = 0.0; Moneda = "BS";
            Fecha = DateTime.Now.ToString("yyyy-MM-dd"); Hora = DateTime.Now.ToString("HH:mm:ss");
            Sistema = "GENERAL"; Contenido = string.Empty; Anulado = false; EsReporte = false;
            Jugadas = new List<TicketPlay>();
        }
    }
}
