// Sustituto (stand-in) del servicio web de Descarga Masiva de CFDI del SAT (Autenticación,
// Solicitud, Verificación y Descarga), que no se puede alcanzar desde aquí, y del servidor de
// licencias, que aquí siempre rechaza. Hace el trabajo real con los CFDI de una carpeta: verifica
// las firmas de la e.firma, filtra por RFC, fechas y estado, y arma los paquetes ZIP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ServidorSat
{
    public class Servidor : IDisposable
    {
        private const string NsAutentica = "http://DescargaMasivaTerceros.gob.mx";
        private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace NsSat = "http://DescargaMasivaTerceros.sat.gob.mx";

        private static readonly Dictionary<string, string> Mensajes = new Dictionary<string, string>
        {
            { "5000", "Solicitud Aceptada" },
            { "302", "Sello mal formado o inválido" },
            { "303", "Sello no corresponde con RfcSolicitante" },
            { "5004", "No se encontró la solicitud" },
            { "5007", "No existe el paquete solicitado" }
        };

        private class Solicitud
        {
            public string Rfc, Tipo, Estado;
            public bool Emitidos;
            public DateTime Inicial, Final;
            public int NumeroCfdis;
            public List<string> Paquetes;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _carpeta;
        private readonly int _maxPorPaquete;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly ConcurrentDictionary<string, Solicitud> _solicitudes = new ConcurrentDictionary<string, Solicitud>();
        private readonly ConcurrentDictionary<string, Tuple<string, byte[]>> _paquetes = new ConcurrentDictionary<string, Tuple<string, byte[]>>();

        /// <param name="prefijo">p. ej. http://127.0.0.1:18765/</param>
        /// <param name="carpetaCfdi">CFDI que el servidor entrega; los de una subcarpeta "cancelados" están cancelados.</param>
        /// <param name="maxPorPaquete">CFDI por paquete ZIP como máximo.</param>
        public Servidor(string prefijo, string carpetaCfdi, int maxPorPaquete)
        {
            _listener.Prefixes.Add(prefijo);
            _carpeta = carpetaCfdi;
            _maxPorPaquete = maxPorPaquete;
        }

        public static void Main(string[] args)
        {
            // Without a third argument each ZIP holds at most 2 CFDI, far fewer than the real
            // service packs into one package, so several packages appear even with a small folder.
            using (Servidor s = new Servidor(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 2))
            {
                s.Iniciar();
                Console.WriteLine("Sustituto del SAT escuchando en " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Iniciar()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    Task t = Task.Run(() => Atender(ctx));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Atender(HttpListenerContext ctx)
        {
            int codigo = 200;
            string tipo = "text/xml; charset=utf-8", respuesta;
            try
            {
                string cuerpo;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) cuerpo = r.ReadToEnd();
                string ruta = ctx.Request.Url.AbsolutePath;
                if (ruta.StartsWith("/licencias"))
                {
                    // El servidor de licencias de prueba nunca concede una licencia.
                    tipo = "application/json; charset=utf-8";
                    respuesta = "{\"ok\":false,\"codigo\":\"LICENCIA_RECHAZADA\"," +
                                "\"mensaje\":\"Servidor de licencias de prueba: no concede licencias.\"}";
                }
                else if (ruta.EndsWith("/Autenticacion.svc"))
                    respuesta = Autenticar(Cargar(cuerpo));
                else if (!TokenValido(ctx.Request.Headers["Authorization"]))
                {
                    codigo = 401;
                    respuesta = Falla("Token inválido o vencido.");
                }
                else if (ruta.EndsWith("/SolicitaDescargaService.svc"))
                    respuesta = Solicitar(Cargar(cuerpo));
                else if (ruta.EndsWith("/VerificaSolicitudDescargaService.svc"))
                    respuesta = Verificar(Cargar(cuerpo));
                else if (ruta.EndsWith("/DescargaMasivaService.svc"))
                    respuesta = Descargar(Cargar(cuerpo));
                else
                {
                    codigo = 404;
                    respuesta = Falla("No existe " + ruta);
                }
            }
            catch (Exception ex)
            {
                codigo = 500;
                respuesta = Falla(ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(respuesta);
            ctx.Response.StatusCode = codigo;
            ctx.Response.ContentType = tipo;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // ============================================================
        // Autenticación: firma WS-Security del Timestamp
        // ============================================================
        private string Autenticar(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("o", NsWsse);
            ns.AddNamespace("u", NsWsu);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            XmlElement bst = doc.SelectSingleNode("//o:Security/o:BinarySecurityToken", ns) as XmlElement;
            XmlElement ts = doc.SelectSingleNode("//o:Security/u:Timestamp", ns) as XmlElement;
            XmlElement firma = doc.SelectSingleNode("//o:Security/ds:Signature", ns) as XmlElement;
            if (bst == null || ts == null || firma == null)
                throw new InvalidOperationException("Faltan elementos de WS-Security.");

            // Only the signature over the Timestamp is checked here; the certificate's validity
            // dates, issuer and revocation are not, whereas the real service accepts only a
            // current e.firma.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(bst.InnerText));
            SignedXmlConWsu sx = new SignedXmlConWsu(doc);
            sx.LoadXml(firma);
            // La firma debe cubrir el Timestamp, y solo a él.
            if (sx.SignedInfo.References.Count != 1 ||
                ((Reference)sx.SignedInfo.References[0]).Uri != "#" + ts.GetAttribute("Id", NsWsu) ||
                !sx.CheckSignature(cert.PublicKey.Key))
                throw new InvalidOperationException("La firma del mensaje no es válida.");

            DateTime expira = DateTime.Parse(ts["Expires", NsWsu].InnerText, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal);
            if (expira < DateTime.UtcNow)
                throw new InvalidOperationException("El mensaje ya expiró.");

            byte[] azar = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(azar);
            string token = Convert.ToBase64String(azar);
            _tokens[token] = DateTime.UtcNow.AddMinutes(5);

            XNamespace a = NsAutentica;
            return Sobre(null, new XElement(a + "AutenticaResponse", new XElement(a + "AutenticaResult", token)));
        }

        private bool TokenValido(string autorizacion)
        {
            Match m = Regex.Match(autorizacion ?? "", "^WRAP access_token=\"([^\"]+)\"$");
            DateTime vence;
            return m.Success && _tokens.TryGetValue(m.Groups[1].Value, out vence) && vence > DateTime.UtcNow;
        }

        /// <summary>Null si la firma enveloped del nodo es válida y es del RfcSolicitante; si no, el código de rechazo.</summary>
        private static string Rechazo(XmlDocument doc, XmlElement nodo)
        {
            XmlElement firma = nodo["Signature", SignedXml.XmlDsigNamespaceUrl];
            XmlNode certB64 = firma?.SelectSingleNode(".//*[local-name()='X509Certificate']");
            if (certB64 == null) return "302";
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certB64.InnerText));
            SignedXml sx = new SignedXml(doc);
            sx.LoadXml(firma);
            if (!sx.CheckSignature(cert, true)) return "302";
            // El RFC va en el x500UniqueIdentifier (2.5.4.45) del sujeto: "RFC / RFC del representante".
            Match m = Regex.Match(cert.Subject, @"2\.5\.4\.45=""?([^,/""]+)");
            return m.Success && m.Groups[1].Value.Trim() == nodo.GetAttribute("RfcSolicitante") ? null : "303";
        }

        // ============================================================
        // Solicitud
        // ============================================================
        private string Solicitar(XmlDocument doc)
        {
            XmlElement nodo = PorNombre(doc, "solicitud");
            bool emitidos = nodo.ParentNode.LocalName == "SolicitaDescargaEmitidos";
            string op = emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
            string cod = Rechazo(doc, nodo);
            XElement res = new XElement(NsSat + (op + "Result"));
            if (cod == null)
            {
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                _solicitudes[id] = new Solicitud
                {
                    Rfc = nodo.GetAttribute("RfcSolicitante"),
                    Emitidos = emitidos,
                    Inicial = Fecha(nodo.GetAttribute("FechaInicial")),
                    Final = Fecha(nodo.GetAttribute("FechaFinal")),
                    Tipo = nodo.GetAttribute("TipoSolicitud"),
                    Estado = nodo.GetAttribute("EstadoComprobante")
                };
                res.Add(new XAttribute("IdSolicitud", id), new XAttribute("RfcSolicitante", nodo.GetAttribute("RfcSolicitante")));
                cod = "5000";
            }
            res.Add(new XAttribute("CodEstatus", cod), new XAttribute("Mensaje", Mensajes[cod]));
            return Sobre(null, new XElement(NsSat + (op + "Response"), res));
        }

        // ============================================================
        // Verificación: arma los paquetes la primera vez
        // ============================================================
        private string Verificar(XmlDocument doc)
        {
            XmlElement nodo = PorNombre(doc, "solicitud");
            Solicitud sol = null;
            string cod = Rechazo(doc, nodo);
            if (cod == null && (!_solicitudes.TryGetValue(nodo.GetAttribute("IdSolicitud"), out sol) ||
                                sol.Rfc != nodo.GetAttribute("RfcSolicitante")))
                cod = "5004";
            XElement res = new XElement(NsSat + "VerificaSolicitudDescargaResult");
            if (cod == null)
            {
                // Packages are built synchronously on the first verification, so the answer is at
                // once finished (3) or rejected (5). The real service processes requests in the
                // background and can report them as accepted (1) or in progress (2) across several
                // verifications.
                lock (sol) if (sol.Paquetes == null) Empaquetar(sol, nodo.GetAttribute("IdSolicitud"));
                bool hay = sol.Paquetes.Count > 0;
                res.Add(new XAttribute("EstadoSolicitud", hay ? "3" : "5"),
                        new XAttribute("CodigoEstadoSolicitud", hay ? "5000" : "5004"),
                        new XAttribute("NumeroCFDIs", sol.NumeroCfdis),
                        sol.Paquetes.Select(p => new XElement(NsSat + "IdsPaquetes", p)));
                cod = "5000";
            }
            res.Add(new XAttribute("CodEstatus", cod), new XAttribute("Mensaje", Mensajes[cod]));
            return Sobre(null, new XElement(NsSat + "VerificaSolicitudDescargaResponse", res));
        }

        private void Empaquetar(Solicitud sol, string id)
        {
            List<string> archivos = new List<string>();
            List<string> metadata = new List<string> { "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~FechaEmision~Monto~EfectoComprobante~Estatus" };
            foreach (string f in Directory.GetFiles(_carpeta, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                XmlDocument x = new XmlDocument();
                try { x.Load(f); }
                catch { continue; }
                XmlElement comp = x.DocumentElement;
                XmlElement emisor = PorNombre(x, "Emisor"), receptor = PorNombre(x, "Receptor");
                if (comp.LocalName != "Comprobante" || emisor == null || receptor == null) continue;
                // Cancellation status here comes only from the file lying in a folder named
                // cancelados, not from any record kept by the service.
                bool cancelado = string.Equals(Path.GetFileName(Path.GetDirectoryName(f)), "cancelados", StringComparison.OrdinalIgnoreCase);
                DateTime fecha = Fecha(comp.GetAttribute("Fecha"));
                if ((sol.Emitidos ? emisor : receptor).GetAttribute("Rfc") != sol.Rfc ||
                    fecha < sol.Inicial || fecha > sol.Final ||
                    (sol.Estado == "Vigente" && cancelado) || (sol.Estado == "Cancelado" && !cancelado))
                    continue;
                archivos.Add(f);
                metadata.Add(string.Join("~", PorNombre(x, "TimbreFiscalDigital")?.GetAttribute("UUID"),
                    emisor.GetAttribute("Rfc"), emisor.GetAttribute("Nombre"),
                    receptor.GetAttribute("Rfc"), receptor.GetAttribute("Nombre"),
                    comp.GetAttribute("Fecha"), comp.GetAttribute("Total"),
                    comp.GetAttribute("TipoDeComprobante"), cancelado ? "0" : "1"));
            }

            sol.NumeroCfdis = archivos.Count;
            sol.Paquetes = new List<string>();
            if (archivos.Count == 0) return;
            if (sol.Tipo == "Metadata")
            {
                GuardarPaquete(sol, id, new[] { Tuple.Create(id + "_01.txt", Encoding.UTF8.GetBytes(string.Join("\r\n", metadata))) });
                return;
            }
            for (int i = 0; i < archivos.Count; i += _maxPorPaquete)
            {
                GuardarPaquete(sol, id, archivos.Skip(i).Take(_maxPorPaquete)
                    .Select(f => Tuple.Create(Path.GetFileName(f), File.ReadAllBytes(f))));
            }
        }

        private void GuardarPaquete(Solicitud sol, string id, IEnumerable<Tuple<string, byte[]>> entradas)
        {
            string idPaquete = id + "_" + (sol.Paquetes.Count + 1).ToString("D2");
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (Tuple<string, byte[]> e in entradas)
                        using (Stream s = zip.CreateEntry(e.Item1).Open()) s.Write(e.Item2, 0, e.Item2.Length);
                }
                _paquetes[idPaquete] = Tuple.Create(sol.Rfc, ms.ToArray());
            }
            sol.Paquetes.Add(idPaquete);
        }

        // ============================================================
        // Descarga
        // ============================================================
        private string Descargar(XmlDocument doc)
        {
            XmlElement nodo = PorNombre(doc, "peticionDescarga");
            Tuple<string, byte[]> paquete = null;
            string cod = Rechazo(doc, nodo);
            if (cod == null && (!_paquetes.TryGetValue(nodo.GetAttribute("IdPaquete"), out paquete) ||
                                paquete.Item1 != nodo.GetAttribute("RfcSolicitante")))
                cod = "5007";
            cod = cod ?? "5000";
            XElement respuesta = new XElement(NsSat + "respuesta",
                new XAttribute("CodEstatus", cod), new XAttribute("Mensaje", Mensajes[cod]));
            return Sobre(respuesta, new XElement(NsSat + "RespuestaDescargaMasivaTercerosSalida",
                new XElement(NsSat + "Paquete", cod == "5000" ? Convert.ToBase64String(paquete.Item2) : "")));
        }

        // ============================================================
        // Utilidades
        // ============================================================
        private static XmlDocument Cargar(string xml)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        private static XmlElement PorNombre(XmlDocument doc, string local)
        {
            return doc.SelectSingleNode("//*[local-name()='" + local + "']") as XmlElement;
        }

        private static DateTime Fecha(string texto)
        {
            return DateTime.Parse(texto, CultureInfo.InvariantCulture);
        }

        private static string Sobre(XElement header, XElement body)
        {
            XNamespace s = NsSoap;
            return new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", NsSoap),
                new XElement(s + "Header", header), new XElement(s + "Body", body)).ToString(SaveOptions.DisableFormatting);
        }

        private static string Falla(string mensaje)
        {
            XNamespace s = NsSoap;
            return Sobre(null, new XElement(s + "Fault",
                new XElement("faultcode", "s:Client"), new XElement("faultstring", mensaje)));
        }

        private sealed class SignedXmlConWsu : SignedXml
        {
            public SignedXmlConWsu(XmlDocument doc) : base(doc) { }

            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("u", NsWsu);
                return doc.SelectSingleNode("//*[@u:Id='" + id + "']", ns) as XmlElement;
            }
        }
    }
}
