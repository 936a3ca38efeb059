/*
 * Wraps the three SOAP operations of a bulk CFDI download web service: submitting a download
 * request, polling its status, and fetching each resulting package as ZIP bytes. Each operation
 * builds a fresh envelope with NuevoSobre and adds its request element. It signs that element with
 * FirmarEnvelopedEn, using the certificate and RSA key loaded once in the constructor, and sends
 * it through PostAsync with a WRAP token header. Responses are read with XPath helpers that match
 * on attributes or local names, so namespace prefixes in the reply do not matter. The IdSolicitud
 * returned by the request step feeds verification, and the package ids from verification feed the
 * download step.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Cliente C# nativo (.NET Framework / WinForms) para el Web Service de
    /// Descarga Masiva de CFDI (SAT):
    ///   1) Solicitud      (SolicitarDescargaAsync)
    ///   2) Verificación   (VerificarAsync)
    ///   3) Descarga       (DescargarPaqueteAsync)
    /// Cada petición se firma con la e.firma (certificado .CER y llave .KEY).
    /// </summary>
    public class SatDescargaService : IDisposable
    {
        // Namespace del servicio
        private const string NsSat = "http://DescargaMasivaTerceros.sat.gob.mx";

        // URLs del servicio
        private static readonly string UrlSolicita = ConfigurationManager.AppSettings["UrlSolicita"] ?? "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
        /// <summary>
        /// Each endpoint comes from appSettings when its key exists and otherwise falls back to the
        /// built-in default; being static readonly, all three are read once per app domain, so
        /// config changes need a restart.
        /// </summary>
        private static readonly string UrlVerifica = ConfigurationManager.AppSettings["UrlVerifica"] ?? "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
        private static readonly string UrlDescarga = ConfigurationManager.AppSettings["UrlDescarga"] ?? "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";

        // SOAP Action
        private const string ActionSolicitaEmitidos = NsSat + "/ISolicitaDescargaService/SolicitaDescargaEmitidos";
        /// <summary>
        /// Every SOAPAction is the service namespace plus interface plus operation; the
        /// emitted/received pair is picked by the emitidos flag in SolicitarDescargaAsync.
        /// </summary>
        private const string ActionSolicitaRecibidos = NsSat + "/ISolicitaDescargaService/SolicitaDescargaRecibidos";
        private const string ActionVerifica = NsSat + "/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga";
        private const string ActionDescarga = NsSat + "/IDescargaMasivaTercerosService/Descargar";

        // SOAP envelope namespace
        private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// One HttpClient is shared by every instance and every call; Dispose does not touch it.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        private readonly X509Certificate2 _cert;
        private readonly RSACryptoServiceProvider _rsa;

        /// <summary>
        /// Loads the certificate from the .CER bytes and decrypts the .KEY before any call can
        /// sign. Setting ServicePointManager.SecurityProtocol changes the protocol for the whole
        /// process, not just this instance.
        /// </summary>
        public SatDescargaService(string rutaCer, string rutaKey, string password)
        {
            // Forzar TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            _cert = new X509Certificate2(File.ReadAllBytes(rutaCer));
            _rsa = LeerLlavePrivada(rutaKey, password);
        }

        // ==============================================================
        // 1) SOLICITUD
        // ==============================================================

        public async Task<SolicitudResult> SolicitarDescargaAsync(
            string token, string rfcSolicitante,
            DateTime fechaIni, DateTime fechaFin,
            string tipoSolicitud, bool emitidos,
            string estadoComprobante = "0")
        {
            // La fecha final se envía a las 23:59 con segundos aleatorios entre 10 y 57.
            string fi = fechaIni.ToString("yyyy-MM-ddT00:00:00");
            // Random.Next has an exclusive upper bound, so s ranges 10..57; with s = 42 the final
            // timestamp ends in 23:59:42. The time parts of fechaIni and fechaFin are ignored,
            // since the format string supplies fixed time text.
            int s = new Random().Next(10, 58);
            string ff = fechaFin.ToString("yyyy-MM-ddT23:59:" + s.ToString("D2"));

            string localName = emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
            string action = emitidos ? ActionSolicitaEmitidos : ActionSolicitaRecibidos;

            XmlDocument doc = NuevoSobre(out XmlElement body);
            XmlElement sol = doc.CreateElement("des", localName, NsSat);
            body.AppendChild(sol);

            XmlElement solicitud = doc.CreateElement("des", "solicitud", NsSat);
            solicitud.SetAttribute("RfcSolicitante", rfcSolicitante);
            solicitud.SetAttribute("FechaInicial", fi);
            solicitud.SetAttribute("FechaFinal", ff);
            solicitud.SetAttribute("TipoSolicitud", tipoSolicitud);
            // EstadoComprobante is omitted when null, empty or "0", so the default argument sends
            // no filter at all.
            if (!string.IsNullOrEmpty(estadoComprobante) && estadoComprobante != "0")
                solicitud.SetAttribute("EstadoComprobante", estadoComprobante);
            // The requester's RFC doubles as issuer for emitted documents or receiver for received
            // ones.
            if (emitidos)
                solicitud.SetAttribute("RfcEmisor", rfcSolicitante);
            else
                solicitud.SetAttribute("RfcReceptor", rfcSolicitante);

            sol.AppendChild(solicitud);

            // Signing must come after every attribute is set, because the reference digests the
            // whole document; any later edit would break the signature.
            FirmarEnvelopedEn(doc, solicitud);

            string resp = await PostAsync(UrlSolicita, action, token, doc.OuterXml).ConfigureAwait(false);

            var x = new XmlDocument();
            x.LoadXml(resp);
            // Prefers the element carrying IdSolicitud; error replies without an id still expose
            // CodEstatus, so the fallback keeps status and message.
            XmlElement nodo = PorAtributo(x, "IdSolicitud") ?? PorAtributo(x, "CodEstatus");

            var r = new SolicitudResult();
            if (nodo != null)
            {
                r.CodEstatus = Attr(nodo, "CodEstatus");
                r.Mensaje = Attr(nodo, "Mensaje");
                r.IdSolicitud = Attr(nodo, "IdSolicitud");
            }
            else
            {
                // Nothing recognisable came back, so the raw reply, cut to 800 characters, goes
                // into Mensaje and the other fields stay unset.
                r.Mensaje = "Respuesta inesperada del SAT: " + Resumen(resp);
            }
            return r;
        }

        // ==============================================================
        // 2) VERIFICACIÓN
        // ==============================================================

        public async Task<VerificacionResult> VerificarAsync(string token, string idSolicitud, string rfcSolicitante)
        {
            XmlDocument doc = NuevoSobre(out XmlElement body);
            XmlElement ver = doc.CreateElement("des", "VerificaSolicitudDescarga", NsSat);
            body.AppendChild(ver);

            XmlElement sol = doc.CreateElement("des", "solicitud", NsSat);
            sol.SetAttribute("IdSolicitud", idSolicitud);
            sol.SetAttribute("RfcSolicitante", rfcSolicitante);
            ver.AppendChild(sol);

            FirmarEnvelopedEn(doc, sol);

            string resp = await PostAsync(UrlVerifica, ActionVerifica, token, doc.OuterXml).ConfigureAwait(false);

            var x = new XmlDocument();
            x.LoadXml(resp);
            // Same fallback pattern: the status element is found by EstadoSolicitud, otherwise by
            // CodEstatus alone.
            XmlElement nodo = PorAtributo(x, "EstadoSolicitud") ?? PorAtributo(x, "CodEstatus");

            var r = new VerificacionResult();
            if (nodo != null)
            {
                r.CodEstatus = Attr(nodo, "CodEstatus");
                r.Mensaje = Attr(nodo, "Mensaje");
                r.CodigoEstadoSolicitud = Attr(nodo, "CodigoEstadoSolicitud");
                // A missing or non-numeric attribute gives 0, because Attr returns an empty string
                // and TryParse leaves its output at 0.
                int.TryParse(Attr(nodo, "EstadoSolicitud"), out int est);
                r.EstadoSolicitud = est;
                int.TryParse(Attr(nodo, "NumeroCFDIs"), out int ncfdi);
                r.NumeroCFDIs = ncfdi;

                // Only direct children named IdsPaquetes count; blank ones are skipped and the
                // rest are trimmed before being added.
                foreach (XmlNode child in nodo.ChildNodes)
                {
                    if (child.LocalName == "IdsPaquetes" && !string.IsNullOrWhiteSpace(child.InnerText))
                        r.IdsPaquetes.Add(child.InnerText.Trim());
                }
            }
            else
            {
                r.Mensaje = "Respuesta inesperada del SAT: " + Resumen(resp);
            }
            return r;
        }

        // ==============================================================
        // 3) DESCARGA — devuelve el ZIP en bytes
        // ==============================================================

        public async Task<byte[]> DescargarPaqueteAsync(string token, string idPaquete, string rfcSolicitante)
        {
            XmlDocument doc = NuevoSobre(out XmlElement body);
            XmlElement des = doc.CreateElement("des", "PeticionDescargaMasivaTercerosEntrada", NsSat);
            body.AppendChild(des);

            XmlElement pet = doc.CreateElement("des", "peticionDescarga", NsSat);
            pet.SetAttribute("IdPaquete", idPaquete);
            pet.SetAttribute("RfcSolicitante", rfcSolicitante);
            des.AppendChild(pet);

            FirmarEnvelopedEn(doc, pet);

            string resp = await PostAsync(UrlDescarga, ActionDescarga, token, doc.OuterXml).ConfigureAwait(false);

            var x = new XmlDocument();
            x.LoadXml(resp);
            // Takes the first element named Paquete anywhere in the reply. If it is absent or
            // blank, the Mensaje of a respuesta element explains why; otherwise a fixed text is
            // used. Either way the call throws instead of returning empty bytes.
            XmlElement paquete = PorLocalName(x, "Paquete");
            if (paquete == null || string.IsNullOrWhiteSpace(paquete.InnerText))
            {
                XmlElement r = PorLocalName(x, "respuesta");
                string msg = r != null ? Attr(r, "Mensaje") : "Sin paquete en la respuesta.";
                throw new InvalidOperationException("El SAT no devolvió el paquete. " + msg);
            }
            // The package travels as base64 text; invalid content makes Convert.FromBase64String
            // throw FormatException.
            return Convert.FromBase64String(paquete.InnerText.Trim());
        }

        // ==============================================================
        // Sobre SOAP + firma XML
        // ==============================================================

        private XmlDocument NuevoSobre(out XmlElement body)
        {
            // Builds Envelope with an empty Header and a Body, and hands the Body back through the
            // out parameter for the caller to fill.
            var doc = new XmlDocument { PreserveWhitespace = true };
            XmlElement env = doc.CreateElement("s", "Envelope", NsSoap);
            doc.AppendChild(env);
            env.AppendChild(doc.CreateElement("s", "Header", NsSoap));
            body = doc.CreateElement("s", "Body", NsSoap);
            env.AppendChild(body);
            return doc;
        }

        /// <summary>
        /// The empty Reference URI covers the whole document, and the enveloped-signature transform
        /// excludes the Signature element itself from the digest. This is what lets the signature
        /// live inside the signed request element. It uses a SHA-1 digest, an RSA-SHA1 signature
        /// and inclusive canonicalization without comments.
        /// </summary>
        private void FirmarEnvelopedEn(XmlDocument doc, XmlElement nodo)
        {
            var signed = new SignedXml(doc) { SigningKey = _rsa };

            var reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
            signed.AddReference(reference);

            signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            // Inclusive C14N without comments.
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

            var keyInfo = new KeyInfo();
            var x509Data = new KeyInfoX509Data();
            // KeyInfo carries both the issuer name with the decimal serial and the full
            // certificate.
            x509Data.AddIssuerSerial(_cert.IssuerName.Name, SerialDecimal(_cert));
            x509Data.AddCertificate(_cert);
            keyInfo.AddClause(x509Data);
            signed.KeyInfo = keyInfo;

            signed.ComputeSignature();
            // GetXml returns an element owned by another document, so it must be imported before
            // it can be appended to nodo.
            nodo.AppendChild(doc.ImportNode(signed.GetXml(), true));
        }

        private async Task<string> PostAsync(string url, string action, string token, string soap)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // StringContent with UTF-8 and text/xml yields the header "text/xml;
                // charset=utf-8".
                req.Content = new StringContent(soap, Encoding.UTF8, "text/xml");
                req.Headers.Add("SOAPAction", action);
                // El token se envía con el esquema WRAP.
                req.Headers.TryAddWithoutValidation(
                    "Authorization", "WRAP access_token=\"" + token + "\"");

                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    // The body is read before checking the status, so a failure message can
                    // include the server's reply, truncated by Resumen.
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            $"El SAT respondió {(int)resp.StatusCode} ({resp.ReasonPhrase}).{Environment.NewLine}{Resumen(body)}");
                    }
                    return body;
                }
            }
        }

        /// <summary>
        /// Expects an encrypted PKCS#8 key. Any decryption failure, including a null password, a
        /// wrong password or a bad file, is rethrown with a password hint. Only RSA CRT keys are
        /// accepted, and they are converted into an RSACryptoServiceProvider that this instance
        /// owns and disposes.
        /// </summary>
        private RSACryptoServiceProvider LeerLlavePrivada(string rutaKey, string password)
        {
            byte[] bytes = File.ReadAllBytes(rutaKey);
            AsymmetricKeyParameter key;
            try
            {
                key = PrivateKeyFactory.DecryptKey(password.ToCharArray(), bytes);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("No fue posible desencriptar la llave .KEY. Verifique la contraseña.", ex);
            }

            if (!(key is RsaPrivateCrtKeyParameters rsaKey))
                throw new InvalidOperationException("La llave privada no es de tipo RSA.");

            RSAParameters p = DotNetUtilities.ToRSAParameters(rsaKey);
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(p);
            return rsa;
        }

        /// <summary>
        /// Serie del certificado convertida a decimal para X509IssuerSerial.
        /// </summary>
        private static string SerialDecimal(X509Certificate2 cert)
        {
            try
            {
                // The leading "0" keeps the value positive, because BigInteger reads a hex string
                // whose first digit is 8 or higher as negative. "8A" would parse to -118, while
                // "08A" gives 138. If parsing fails, the hex serial is returned unchanged.
                var v = System.Numerics.BigInteger.Parse(
                    "0" + cert.SerialNumber, NumberStyles.HexNumber);
                return v.ToString();
            }
            catch
            {
                return cert.SerialNumber;
            }
        }

        // --- utilidades de parsing ---

        private static XmlElement PorLocalName(XmlDocument doc, string local)
        {
            // local-name() ignores namespaces, and the first match in document order wins. The
            // name is pasted into the query verbatim, so it must be a plain element name.
            return doc.SelectSingleNode("//*[local-name()='" + local + "']") as XmlElement;
        }

        /// <summary>Primer elemento que exponga el atributo indicado.</summary>
        private static XmlElement PorAtributo(XmlDocument doc, string attr)
        {
            // Returns the first element in document order that has the attribute, whatever its
            // name; attr must be an unprefixed name.
            return doc.SelectSingleNode("//*[@" + attr + "]") as XmlElement;
        }

        private static string Attr(XmlNode node, string name)
        {
            // Yields an empty string, never null, when the node, its attribute collection or the
            // attribute is missing.
            return node?.Attributes?[name]?.Value ?? string.Empty;
        }

        private static string Resumen(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return "(vacío)";
            // Caps text at 800 characters: a 1000-character reply becomes its first 800 characters
            // plus "...".
            return texto.Length <= 800 ? texto : texto.Substring(0, 800) + "...";
        }

        /// <summary>
        /// Releases the RSA key and the certificate; the shared static HttpClient stays alive for
        /// other instances.
        /// </summary>
        public void Dispose()
        {
            _rsa?.Dispose();
            _cert?.Dispose();
        }
    }
}
