/*
 * Reads a CFDI XML byte array into a flat record of summary fields, filling in whatever it finds.
 * Parsear loads the document and finds the Comprobante, Emisor, Receptor and TimbreFiscalDigital
 * elements by local name, so any namespace prefix matches, then copies their attributes through
 * Attr and MapTipo. Any load or lookup failure is swallowed, so the caller still gets an object
 * with Direccion and Archivo set, while the other fields stay at their defaults. AnioMes later
 * derives a year-month key from Fecha.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace DescargaMasivaCFDI
{
    // Descripción básica de un CFDI leída de su XML.
    public class CfdiInfo
    {
        public string Direccion { get; set; }
        public string Fecha { get; set; }
        public string Tipo { get; set; }        // Ingreso, Egreso, Pago...
        public string Uuid { get; set; }
        public string RfcEmisor { get; set; }
        public string NombreEmisor { get; set; }
        public string RfcReceptor { get; set; }
        public string NombreReceptor { get; set; }
        public decimal Total { get; set; }
        public string Moneda { get; set; }
        public string Archivo { get; set; }

        public static CfdiInfo Parsear(byte[] xml, string direccion, string archivo)
        {
            CfdiInfo info = new CfdiInfo { Direccion = direccion, Archivo = archivo };
            try
            {
                XmlDocument doc = new XmlDocument();
                using (MemoryStream ms = new MemoryStream(xml))
                {
                    doc.Load(ms);
                }

                // The first match in document order is used, and a missing element leaves its
                // fields null.
                XmlNode comp = doc.SelectSingleNode("//*[local-name()='Comprobante']");
                if (comp != null)
                {
                    info.Fecha = Attr(comp, "Fecha");
                    info.Tipo = MapTipo(Attr(comp, "TipoDeComprobante"));
                    info.Moneda = Attr(comp, "Moneda");
                    decimal total;
                    // With the invariant culture, "1234.50" parses as 1234.50. An absent or
                    // malformed Total leaves the value at 0.
                    if (decimal.TryParse(Attr(comp, "Total"), NumberStyles.Any, CultureInfo.InvariantCulture, out total))
                        info.Total = total;
                }

                XmlNode emisor = doc.SelectSingleNode("//*[local-name()='Emisor']");
                if (emisor != null)
                {
                    info.RfcEmisor = Attr(emisor, "Rfc");
                    info.NombreEmisor = Attr(emisor, "Nombre");
                }

                XmlNode receptor = doc.SelectSingleNode("//*[local-name()='Receptor']");
                if (receptor != null)
                {
                    info.RfcReceptor = Attr(receptor, "Rfc");
                    info.NombreReceptor = Attr(receptor, "Nombre");
                }

                XmlNode tfd = doc.SelectSingleNode("//*[local-name()='TimbreFiscalDigital']");
                if (tfd != null)
                {
                    info.Uuid = Attr(tfd, "UUID");
                }
            }
            catch
            {
                // Si un XML no se puede parsear, se deja info parcial.
            }
            return info;
        }

        public string AnioMes()
        {
            // For an ISO-style Fecha, the first seven characters are the year and month. Empty or
            // shorter values fall into the fixed "sin-fecha" bucket.
            if (string.IsNullOrEmpty(Fecha) || Fecha.Length < 7) return "sin-fecha";
            return Fecha.Substring(0, 7);
        }

        internal static string Attr(XmlNode n, string name)
        {
            // Returns an empty string rather than null when the node, its attribute collection or
            // the named attribute is absent.
            return n?.Attributes?[name]?.Value ?? string.Empty;
        }

        internal static string MapTipo(string t)
        {
            // Codes match case-insensitively, so "i" becomes Ingreso. Unknown codes come back
            // unchanged, and null becomes an empty string.
            switch ((t ?? string.Empty).ToUpperInvariant())
            {
                case "I": return "Ingreso";
                case "E": return "Egreso";
                case "T": return "Traslado";
                case "N": return "Nómina";
                case "P": return "Pago";
                default: return t ?? string.Empty;
            }
        }
    }
}
