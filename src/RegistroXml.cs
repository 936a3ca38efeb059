/*
 * Reads one saved CFDI XML file into a flat record for the XML manager. Parsear loads the file,
 * finds the Comprobante element by local name and copies header, issuer and receiver attributes.
 * It then totals the document-level taxes by SAT tax code and lists every Concepto. Unreadable
 * files or files without a Comprobante give null. Missing or unparsable attributes give zero for
 * numbers and DateTime.MinValue for the date, so a partial CFDI still yields a record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Un CFDI ya descargado, leído de su archivo para el Administrador de XML.
    /// </summary>
    public class RegistroXml
    {
        public string Direccion { get; set; }
        public string Tipo { get; set; }
        public DateTime Fecha { get; set; }
        public string Serie { get; set; }
        public string Folio { get; set; }
        public string Uuid { get; set; }
        public string RfcEmisor { get; set; }
        public string NombreEmisor { get; set; }
        public string RfcReceptor { get; set; }
        public string NombreReceptor { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Iva { get; set; }
        public decimal Ieps { get; set; }
        public decimal IvaRet { get; set; }
        public decimal IsrRet { get; set; }
        public decimal Total { get; set; }
        public string Moneda { get; set; }
        public string MetodoPago { get; set; }
        public string FormaPago { get; set; }
        public string UsoCfdi { get; set; }
        public string Version { get; set; }
        public string Archivo { get; set; }
        public string Ruta { get; set; }
        /// <summary>
        /// Filled only by Parsear, one entry per Concepto in document order; the list has no
        /// setter, so callers can add to it but not replace it.
        /// </summary>
        public List<ConceptoXml> Conceptos { get; } = new List<ConceptoXml>();

        /// <summary>Devuelve null si el archivo no se puede leer como CFDI.</summary>
        public static RegistroXml Parsear(string ruta, string direccion)
        {
            XmlDocument doc = new XmlDocument();
            // Any failure opening or loading the file, such as a missing file or malformed XML, is
            // swallowed and turned into null.
            try { using (FileStream fs = File.OpenRead(ruta)) doc.Load(fs); }
            catch { return null; }

            // Matching by local-name() ignores namespace prefixes, so the search does not depend
            // on which CFDI namespace the file declares; the first Comprobante in document order
            // is used.
            XmlNode comp = doc.SelectSingleNode("//*[local-name()='Comprobante']");
            if (comp == null) return null;

            XmlNode emisor = comp.SelectSingleNode("*[local-name()='Emisor']");
            XmlNode receptor = comp.SelectSingleNode("*[local-name()='Receptor']");
            DateTime fecha;
            // If the Fecha attribute does not parse, fecha keeps DateTime.MinValue.
            DateTime.TryParse(CfdiInfo.Attr(comp, "Fecha"), CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);

            RegistroXml r = new RegistroXml
            {
                Direccion = direccion,
                Tipo = CfdiInfo.MapTipo(CfdiInfo.Attr(comp, "TipoDeComprobante")),
                Fecha = fecha,
                Serie = CfdiInfo.Attr(comp, "Serie"),
                Folio = CfdiInfo.Attr(comp, "Folio"),
                Uuid = CfdiInfo.Attr(doc.SelectSingleNode("//*[local-name()='TimbreFiscalDigital']"), "UUID"),
                RfcEmisor = CfdiInfo.Attr(emisor, "Rfc"),
                NombreEmisor = CfdiInfo.Attr(emisor, "Nombre"),
                RfcReceptor = CfdiInfo.Attr(receptor, "Rfc"),
                NombreReceptor = CfdiInfo.Attr(receptor, "Nombre"),
                SubTotal = Dec(comp, "SubTotal"),
                Descuento = Dec(comp, "Descuento"),
                Total = Dec(comp, "Total"),
                Moneda = CfdiInfo.Attr(comp, "Moneda"),
                MetodoPago = CfdiInfo.Attr(comp, "MetodoPago"),
                FormaPago = CfdiInfo.Attr(comp, "FormaPago"),
                UsoCfdi = CfdiInfo.Attr(receptor, "UsoCFDI"),
                Version = CfdiInfo.Attr(comp, "Version"),
                Archivo = Path.GetFileName(ruta),
                Ruta = ruta
            };

            // Solo los impuestos del Comprobante (los de cada concepto ya están sumados ahí).
            XmlNode imp = comp.SelectSingleNode("*[local-name()='Impuestos']");
            if (imp != null)
            {
                // Tax codes follow the SAT catalogue: 002 is IVA, 003 IEPS and 001 ISR. Two
                // transferred IVA lines of 16.00 and 8.00 add up to Iva 24.00, and lines with any
                // other code are skipped.
                foreach (XmlNode t in imp.SelectNodes("*[local-name()='Traslados']/*[local-name()='Traslado']"))
                {
                    string clave = CfdiInfo.Attr(t, "Impuesto");
                    if (clave == "002") r.Iva += Dec(t, "Importe");
                    else if (clave == "003") r.Ieps += Dec(t, "Importe");
                }
                foreach (XmlNode t in imp.SelectNodes("*[local-name()='Retenciones']/*[local-name()='Retencion']"))
                {
                    string clave = CfdiInfo.Attr(t, "Impuesto");
                    if (clave == "002") r.IvaRet += Dec(t, "Importe");
                    else if (clave == "001") r.IsrRet += Dec(t, "Importe");
                }
            }

            foreach (XmlNode c in comp.SelectNodes("*[local-name()='Conceptos']/*[local-name()='Concepto']"))
            {
                r.Conceptos.Add(new ConceptoXml
                {
                    Cantidad = Dec(c, "Cantidad"),
                    Unidad = CfdiInfo.Attr(c, "Unidad"),
                    Descripcion = CfdiInfo.Attr(c, "Descripcion"),
                    ValorUnitario = Dec(c, "ValorUnitario"),
                    Importe = Dec(c, "Importe")
                });
            }
            return r;
        }

        private static decimal Dec(XmlNode n, string name)
        {
            decimal v;
            // A missing or unparsable attribute leaves v at 0; NumberStyles.Any with the invariant
            // culture accepts grouping commas, so "1,234.50" gives 1234.50.
            decimal.TryParse(CfdiInfo.Attr(n, name), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
            return v;
        }
    }

    /// <summary>Un concepto (partida) de un CFDI.</summary>
    public class ConceptoXml
    {
        public decimal Cantidad { get; set; }
        public string Unidad { get; set; }
        public string Descripcion { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal Importe { get; set; }
    }
}
