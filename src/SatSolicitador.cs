/*
 * Holds the results of the SAT request and verification calls. Acceptance and the request-state
 * text are derived from the stored codes, and package ids accumulate in a list.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Collections.Generic;

namespace DescargaMasivaCFDI
{
    public class SolicitudResult
    {
        public string CodEstatus { get; set; }
        public string Mensaje { get; set; }
        public string IdSolicitud { get; set; }
        /// <summary>
        /// True only for the exact string "5000". A null or any other code counts as not accepted.
        /// </summary>
        public bool Aceptada { get { return CodEstatus == "5000"; } }
    }

    public class VerificacionResult
    {
        public string CodEstatus { get; set; }
        public string Mensaje { get; set; }
        public int EstadoSolicitud { get; set; }
        public string CodigoEstadoSolicitud { get; set; }
        public int NumeroCFDIs { get; set; }
        /// <summary>
        /// Get-only, so callers add package ids to this list instead of replacing it.
        /// </summary>
        public List<string> IdsPaquetes { get; } = new List<string>();

        /// <summary>
        /// Maps state numbers 1 to 6 to their text. Any other value, for example 0, gives
        /// "Desconocido (0)".
        /// </summary>
        public string EstadoTexto
        {
            get
            {
                switch (EstadoSolicitud)
                {
                    case 1: return "Aceptada";
                    case 2: return "En proceso";
                    case 3: return "Terminada";
                    case 4: return "Error";
                    case 5: return "Rechazada";
                    case 6: return "Vencida";
                    default: return "Desconocido (" + EstadoSolicitud + ")";
                }
            }
        }
    }
}
