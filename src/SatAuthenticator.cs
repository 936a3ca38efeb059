/*
 * Obtains a SAT authentication token. It reads the certificate, decrypts the private key with
 * BouncyCastle, and builds a SOAP envelope whose WS-Security header carries a five-minute
 * timestamp, the certificate as a BinarySecurityToken, and an XML signature over that timestamp.
 * It then POSTs the envelope and reads AutenticaResult from the reply. The signature is computed
 * only after the timestamp and token are already in the document, and is then appended to the
 * Security element. The nested SignedXmlConWsu lets the signer find the timestamp by its
 * namespaced u:Id. Every failure surfaces as an exception.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Net.Http;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography.Xml;

namespace DescargaMasivaCFDI
{
    public class SatAuthenticator
    {
        /// <summary>
        /// Read once, when the type initializes. The AppSettings value overrides the default
        /// endpoint.
        /// </summary>
        private static readonly string UrlAutenticacion = ConfigurationManager.AppSettings["UrlAutenticacion"] ??
            "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";

        private const string SoapAction =
            "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica";

        private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string NsSat = "http://DescargaMasivaTerceros.gob.mx";

        private const string ValueTypeX509 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        private const string EncodingBase64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        /// <summary>
        /// A single client shared by every instance, so connections are reused across calls.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// Devuelve el token de autenticación SAT (válido 5 min).
        /// </summary>
        public async Task<string> ObtenerTokenAsync(string rutaCer, string rutaKey, string password)
        {
            // Sets the protocol for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The certificate and the key are both disposed once the token has been extracted.
            // File-read and decryption errors propagate to the caller.
            using (X509Certificate2 certificado = new X509Certificate2(File.ReadAllBytes(rutaCer)))
            using (RSACryptoServiceProvider rsa = LeerLlavePrivada(rutaKey, password))
            {
                string soapFirmado = ConstruirEnvelopeFirmado(certificado, rsa);
                string respuestaXml = await EnviarAsync(soapFirmado).ConfigureAwait(false);
                return ExtraerToken(respuestaXml);
            }
        }

        /// <summary>
        /// Desencripta la llave .key (PKCS#8 cifrado del SAT) y la convierte
        /// a RSA .NET.
        /// </summary>
        private RSACryptoServiceProvider LeerLlavePrivada(string rutaKey, string password)
        {
            byte[] llaveEncriptada = File.ReadAllBytes(rutaKey);

            AsymmetricKeyParameter claveAsim;
            try
            {
                // Decrypts the password-protected PKCS#8 key. A wrong password or the wrong file
                // is rethrown below as InvalidOperationException, with the original exception kept
                // as the inner one.
                claveAsim = PrivateKeyFactory.DecryptKey(password.ToCharArray(), llaveEncriptada);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "No fue posible desencriptar la llave .KEY. Verifique que la contraseña sea correcta " +
                    "y que el archivo corresponda a su e.firma.", ex);
            }

            // Only RSA keys in CRT form are accepted; any other key type is rejected.
            RsaPrivateCrtKeyParameters claveRsa = claveAsim as RsaPrivateCrtKeyParameters;
            if (claveRsa == null)
            {
                throw new InvalidOperationException("La llave privada no es de tipo RSA.");
            }

            // Converts the BouncyCastle parameters, including the CRT values, into a CSP key. The
            // caller owns the returned object and must dispose it.
            RSAParameters parametros = DotNetUtilities.ToRSAParameters(claveRsa);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parametros);
            return rsa;
        }

        /// <summary>
        /// Arma el envelope SOAP de autenticación con seguridad WS-Security
        /// y lo firma (RSA-SHA1 sobre XML canonicalizado exc-c14n).
        /// </summary>
        private string ConstruirEnvelopeFirmado(X509Certificate2 certificado, RSA rsa)
        {
            // Created and Expires come from two separate UtcNow reads, in ISO format with
            // milliseconds and a Z suffix. Expires is therefore five minutes after Created, give
            // or take the moment between the two reads.
            string created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            string expires = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // This fixed id is what the signature Reference "#_0" points to.
            string idTimestamp = "_0";
            // A fresh id on every call: "X509-" followed by 32 hex digits. The KeyInfo reference
            // uses it to point at the token.
            string idBst = "X509-" + Guid.NewGuid().ToString("N");

            string certBase64 = Convert.ToBase64String(certificado.RawData);

            // Keeps the document exactly as it is built, so the serialized OuterXml matches the
            // content that was canonicalized and digested.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };

            XmlElement envelope = doc.CreateElement("s", "Envelope", NsSoap);
            // Declares the u prefix once on the root, so the Timestamp and Id attributes below
            // share that declaration.
            envelope.SetAttribute("xmlns:u", NsWsu);
            doc.AppendChild(envelope);

            XmlElement header = doc.CreateElement("s", "Header", NsSoap);
            envelope.AppendChild(header);

            XmlElement security = doc.CreateElement("o", "Security", NsWsse);
            // mustUnderstand is qualified with the SOAP envelope namespace, as that header
            // attribute requires.
            XmlAttribute mustUnderstand = doc.CreateAttribute("s", "mustUnderstand", NsSoap);
            mustUnderstand.Value = "1";
            security.Attributes.Append(mustUnderstand);
            header.AppendChild(security);

            XmlElement timestamp = doc.CreateElement("u", "Timestamp", NsWsu);
            XmlAttribute tsId = doc.CreateAttribute("u", "Id", NsWsu);
            tsId.Value = idTimestamp;
            timestamp.Attributes.Append(tsId);
            XmlElement createdEl = doc.CreateElement("u", "Created", NsWsu);
            createdEl.InnerText = created;
            XmlElement expiresEl = doc.CreateElement("u", "Expires", NsWsu);
            expiresEl.InnerText = expires;
            timestamp.AppendChild(createdEl);
            timestamp.AppendChild(expiresEl);
            security.AppendChild(timestamp);

            XmlElement bst = doc.CreateElement("o", "BinarySecurityToken", NsWsse);
            bst.SetAttribute("ValueType", ValueTypeX509);
            bst.SetAttribute("EncodingType", EncodingBase64);
            XmlAttribute bstId = doc.CreateAttribute("u", "Id", NsWsu);
            bstId.Value = idBst;
            bst.Attributes.Append(bstId);
            bst.InnerText = certBase64;
            security.AppendChild(bst);

            XmlElement body = doc.CreateElement("s", "Body", NsSoap);
            envelope.AppendChild(body);
            // The operation element is empty and unprefixed, in the SAT namespace. It is not
            // covered by the signature.
            XmlElement autentica = doc.CreateElement("Autentica", NsSat);
            body.AppendChild(autentica);

            // The subclass is needed because the base SignedXml id lookup does not match the
            // namespaced u:Id attribute on the Timestamp.
            SignedXmlConWsu signedXml = new SignedXmlConWsu(doc);
            signedXml.SigningKey = rsa;
            // SignedInfo is canonicalized with exclusive C14N and signed with RSA-SHA1.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // Only the Timestamp is referenced and digested, using SHA-1 after an exclusive C14N
            // transform.
            Reference reference = new Reference("#" + idTimestamp);
            reference.AddTransform(new XmlDsigExcC14NTransform());
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
            signedXml.AddReference(reference);

            // KeyInfo points at the BinarySecurityToken by URI rather than embedding the
            // certificate again.
            KeyInfo keyInfo = new KeyInfo();
            XmlElement secTokenRef = doc.CreateElement("o", "SecurityTokenReference", NsWsse);
            XmlElement bstReference = doc.CreateElement("o", "Reference", NsWsse);
            bstReference.SetAttribute("ValueType", ValueTypeX509);
            bstReference.SetAttribute("URI", "#" + idBst);
            secTokenRef.AppendChild(bstReference);
            keyInfo.AddClause(new KeyInfoNode(secTokenRef));
            signedXml.KeyInfo = keyInfo;

            // Resolves "#_0" through GetIdElement, so the Timestamp must already be attached to
            // the document at this point.
            signedXml.ComputeSignature();

            XmlElement sigElement = signedXml.GetXml();
            // GetXml returns an element that is not part of doc, so it is imported before being
            // appended after the token inside Security.
            security.AppendChild(doc.ImportNode(sigElement, true));

            return doc.OuterXml;
        }

        /// <summary>
        /// The body is read before the status check, so a non-success reply throws an
        /// HttpRequestException carrying the status code, the reason phrase and the full response
        /// text.
        /// </summary>
        private async Task<string> EnviarAsync(string soapXml)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, UrlAutenticacion))
            {
                request.Content = new StringContent(soapXml, System.Text.Encoding.UTF8, "text/xml");
                request.Headers.Add("SOAPAction", SoapAction);

                using (HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false))
                {
                    string cuerpo = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            string.Format("El SAT respondió {0} ({1}).{2}{3}",
                                (int)response.StatusCode, response.ReasonPhrase, Environment.NewLine, cuerpo));
                    }
                    return cuerpo;
                }
            }
        }

        /// <summary>
        /// LoadXml throws on malformed XML. The // search finds AutenticaResult at any depth, but
        /// only in the SAT namespace. A missing or blank result is turned into an exception, and a
        /// found token is returned trimmed.
        /// </summary>
        private string ExtraerToken(string respuestaXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respuestaXml);

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("sat", NsSat);

            XmlNode node = doc.SelectSingleNode("//sat:AutenticaResult", ns);
            if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
            {
                throw new InvalidOperationException(
                    "No se encontró el token (AutenticaResult) en la respuesta del SAT. " +
                    "Revise el XML devuelto para ver el detalle del rechazo.");
            }

            return node.InnerText.Trim();
        }

        /// <summary>
        /// Tries the base lookup first. If that finds nothing, it falls back to an XPath search for
        /// any element whose u:Id equals the requested id.
        /// </summary>
        private sealed class SignedXmlConWsu : SignedXml
        {
            public SignedXmlConWsu(XmlDocument doc) : base(doc) { }

            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                XmlElement el = base.GetIdElement(doc, id);
                if (el != null) return el;

                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("u", NsWsu);
                return doc.SelectSingleNode("//*[@u:Id='" + id + "']", ns) as XmlElement;
            }
        }
    }
}
