/*
 * Talks to the license server. Each public operation builds a form-field dictionary with an action
 * name, the app token, the trimmed license key and a hashed machine id, then hands it to
 * EnviarAsync. EnviarAsync URL-encodes the fields, POSTs them and turns the reply into a
 * LicenciaRespuesta by looking up single keys with regular expressions instead of a full JSON
 * parse. Failures inside the request come back as a response with Ok false and code SIN_CONEXION
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Filled only by Parsear or by the connection-error branch. A key missing from the reply
    /// leaves its string field empty and its int field at 0, and Ok stays false.
    /// </summary>
    public class LicenciaRespuesta
    {
        public bool Ok;
        public string Codigo = "";
        public string Mensaje = "";
        public int MaxEquipos;
        public int EquiposUsados;
        public int EquiposLibres;
        public string Expira = "";
    }

    /// <summary>
    /// Cliente del servidor de licencias: activa, valida y revoca la
    /// licencia de este equipo (identificado por un machine_id derivado
    /// del MachineGuid de Windows).
    /// </summary>
    public class LicenciaCliente
    {
        /// <summary>
        /// Read once, when the type initializes. The built-in default applies only when the ApiUrl
        /// setting is absent.
        /// </summary>
        private static readonly string ApiUrl = ConfigurationManager.AppSettings["ApiUrl"] ?? "https://activation.example/api.php";
        private const string AppToken = "YOUR_APP_TOKEN";
        private const string Producto = "DescargaMasivaCFDI";

        /// <summary>
        /// Hashes the machine GUID joined to the product name with SHA-256 and writes the 32 bytes
        /// as 64 lowercase hex characters. It keeps only the first 32 characters and uppercases
        /// them, so hash bytes 0x0a 0xf3 at the start give "0AF3". Mixing in the product name gives
        /// a different id for another product on the same machine.
        /// </summary>
        public static string ObtenerMachineId()
        {
            // MachineGuid vive en SOFTWARE\Microsoft\Cryptography.
            string huella = LeerMachineGuid() + "|" + Producto;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(huella));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString().Substring(0, 32).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
        /// MachineGuid as a 64-bit one. Any exception or missing value falls through to the
        /// name-based fallback.
        /// </summary>
        private static string LeerMachineGuid()
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object v = key?.GetValue("MachineGuid");
                    if (v != null) return v.ToString();
                }
            }
            catch { }
            // This fallback includes the user name, so on such a machine each Windows user gets a
            // different machine id.
            return Environment.MachineName + "-" + Environment.UserName;
        }

        /// <summary>
        /// Trim is called on every argument, so a null argument throws here before any request is
        /// attempted.
        /// </summary>
        public Task<LicenciaRespuesta> ActivarAsync(string licencia, string nombre, string correo, string telefono)
        {
            var datos = new Dictionary<string, string>
            {
                { "accion", "activar" },
                { "app_token", AppToken },
                { "licencia", licencia.Trim() },
                { "machine_id", ObtenerMachineId() },
                { "nombre", nombre.Trim() },
                { "correo", correo.Trim() },
                { "telefono", telefono.Trim() },
                { "equipo_nombre", Environment.MachineName }
            };
            return EnviarAsync(datos);
        }

        /// <summary>
        /// Validar and Revocar send the same four fields and differ only in the accion value.
        /// </summary>
        public Task<LicenciaRespuesta> ValidarAsync(string licencia)
        {
            var datos = new Dictionary<string, string>
            {
                { "accion", "validar" },
                { "app_token", AppToken },
                { "licencia", licencia.Trim() },
                { "machine_id", ObtenerMachineId() }
            };
            return EnviarAsync(datos);
        }

        public Task<LicenciaRespuesta> RevocarAsync(string licencia)
        {
            var datos = new Dictionary<string, string>
            {
                { "accion", "revocar" },
                { "app_token", AppToken },
                { "licencia", licencia.Trim() },
                { "machine_id", ObtenerMachineId() }
            };
            return EnviarAsync(datos);
        }

        /// <summary>
        /// Everything from TLS setup to parsing sits inside one try, so any failure there becomes a
        /// SIN_CONEXION response.
        /// </summary>
        private async Task<LicenciaRespuesta> EnviarAsync(Dictionary<string, string> datos)
        {
            try
            {
                // Sets the protocol for the whole process, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Builds an application/x-www-form-urlencoded body. A null value is sent as an
                // empty field, not omitted.
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in datos)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Uri.EscapeDataString(kv.Key)).Append('=')
                      .Append(Uri.EscapeDataString(kv.Value ?? ""));
                }

                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    string respuesta = await wc.UploadStringTaskAsync(ApiUrl, "POST", sb.ToString());
                    return Parsear(respuesta);
                }
            }
            catch (Exception ex)
            {
                // A reply with an integer too large for int also lands here, because int.Parse in
                // ExtraerInt throws inside the try.
                return new LicenciaRespuesta
                {
                    Ok = false,
                    Codigo = "SIN_CONEXION",
                    Mensaje = "No se pudo contactar el servidor de licencias: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Each key is searched independently anywhere in the text, and the first occurrence of
        /// each wins.
        /// </summary>
        private LicenciaRespuesta Parsear(string json)
        {
            return new LicenciaRespuesta {
                Ok = ExtraerBool(json, "ok"),
                Codigo = ExtraerStr(json, "codigo"),
                Mensaje = ExtraerStr(json, "mensaje"),
                MaxEquipos = ExtraerInt(json, "max_equipos"),
                EquiposUsados = ExtraerInt(json, "equipos_usados"),
                EquiposLibres = ExtraerInt(json, "equipos_libres"),
                Expira = ExtraerStr(json, "expira")
            };
        }

        private static string ExtraerStr(string json, string clave)
        {
            // Matches only quoted values. For example, "codigo": "OK" yields OK, while a null or
            // numeric value yields an empty string.
            var m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        private static bool ExtraerBool(string json, string clave)
        {
            var m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*(true|false)");
            // Only the literal true counts. "ok": 1 or "ok": "true" both give false.
            return m.Success && m.Groups[1].Value == "true";
        }

        private static int ExtraerInt(string json, string clave)
        {
            var m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*(-?\\d+)");
            // Requires a bare, optionally negative integer. For example, "max_equipos": 3 gives 3,
            // while a quoted "3" gives 0.
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
    }
}
