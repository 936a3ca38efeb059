/*
 * Stores the license key encrypted with DPAPI for the current Windows user, as base64 text, in two
 * places: a value under HKEY_CURRENT_USER and a hidden file under local application data. Cargar
 * prefers the registry copy and reads the file only when the registry gives nothing. It returns
 * null when neither copy exists or decryption fails. Borrar removes both copies. Registry and file
 * errors are swallowed, so Guardar can finish without having stored anything.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DescargaMasivaCFDI
{
    /// <summary>
    /// Guarda/lee la clave de licencia en el Registro de Windows cifrada
    /// con DPAPI (mismo usuario), con respaldo en un archivo oculto en
    /// %LOCALAPPDATA% por si el registro se limpia o no hay permisos de
    /// escritura.
    /// </summary>
    public static class LicenciaStorage
    {
        private const string RegPath = @"Software\SysaLor\DescargaMasivaCFDI";
        private const string RegValor = "Lic";

        /// <summary>
        /// Recomputed on every access from the current user's local application data folder.
        /// </summary>
        private static string ArchivoLic
        {
            get
            {
                string carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SysaLor");
                return Path.Combine(carpeta, "dmcfdi.lic");
            }
        }

        public static void Guardar(string licencia)
        {
            // Encryption runs outside the try blocks, so a failure in Proteger propagates to the
            // caller while storage failures do not.
            string protegido = Proteger(licencia);

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                    key?.SetValue(RegValor, protegido);
            }
            catch { }

            try
            {
                // The hidden flag is cleared before rewriting, because File.WriteAllText throws on
                // an existing hidden file, and set again afterwards.
                Directory.CreateDirectory(Path.GetDirectoryName(ArchivoLic));
                if (File.Exists(ArchivoLic))
                    File.SetAttributes(ArchivoLic, FileAttributes.Normal);
                File.WriteAllText(ArchivoLic, protegido);
                File.SetAttributes(ArchivoLic, FileAttributes.Hidden);
            }
            catch { }
        }

        public static string Cargar()
        {
            string hex = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
                    hex = key?.GetValue(RegValor) as string;
            }
            catch { }

            // The file is consulted only when the registry value is missing, empty, not a string,
            // or unreadable.
            if (string.IsNullOrEmpty(hex))
            {
                try
                {
                    if (File.Exists(ArchivoLic))
                        hex = File.ReadAllText(ArchivoLic);
                }
                catch { }
            }

            if (string.IsNullOrEmpty(hex)) return null;

            try
            {
                // Bad base64, or data protected under another Windows user, throws here and turns
                // into null.
                return Desproteger(hex);
            }
            catch
            {
                return null;
            }
        }

        public static void Borrar()
        {
            // Passing false means a missing key is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(RegPath, false); } catch { }
            try
            {
                if (File.Exists(ArchivoLic))
                {
                    // Attributes are reset first so that a read-only flag cannot block
                    // File.Delete.
                    File.SetAttributes(ArchivoLic, FileAttributes.Normal);
                    File.Delete(ArchivoLic);
                }
            }
            catch { }
        }

        private static string Proteger(string texto)
        {
            // Uses no extra entropy with CurrentUser scope, so only the same Windows user profile
            // can decrypt the stored value.
            byte[] datos = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(texto), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(datos);
        }

        private static string Desproteger(string base64)
        {
            byte[] datos = ProtectedData.Unprotect(
                Convert.FromBase64String(base64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(datos);
        }
    }
}
