using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace GarsaLor
{
    /// <summary>
    /// Soft-lock licence. A licence is a file in DataFolder issued for one machine id and signed with
    /// the publisher's private key; the add-in holds only the public key, so it can check a licence
    /// but never make one. Without a valid licence the tools refuse to run.
    /// </summary>
    internal static class LicenseManager
    {
        private const string PublicKeyModulus = "vQ9V1ba7c0P1fTn3iYmFOIvArEhWIrI/sUOQPjuvKXGsr6T4RewykpsnFo/uTXcl7anzQumga7MKNh8rtD7Pq7MbFxIs9kPD6oqQYAwozmglHIORp+m6ob9aC6HQ2stEMT+WL4DQ+7byUiw/UNCQBTYex29ovTEXjSmKGRTazUfvKA7NE3H+ni6dTpmLcV40gb8aStJW4ysCDhAtKhaI8yC6rNeaAQ2hGvBZeBxsh64oE6Fj8Mbi1OJavZNPzJmUsJQ9My4a6M5hE8IkoZe9aZXNBjzISpOfMJy2v25pl7iwXTkyTgzv7ocOtqsPTqWREzGKpFP8+8jUkGYpceOCDw==";
        private const string PublicKeyExponent = "AQAB";

        public static bool IsLicensed { get; private set; }
        public static string Status { get; private set; } = "Sin licencia";

        public static string LicenseFilePath => Path.Combine(AlredexSettings.DataFolder, "license.lic");

        /// <summary>Id of this machine, the value a licence is issued for.</summary>
        public static string MachineId
        {
            get
            {
                string seed = Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount;
                using (var sha = SHA256.Create())
                {
                    string hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)).Take(8).Select(b => b.ToString("X2")));
                    return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
                }
            }
        }

        /// <summary>
        /// Reads and checks the stored licence. With interactive set, an unlicensed machine is told
        /// its id so a licence can be requested for it.
        /// </summary>
        public static bool EnsureLicense(SldWorks swApp, bool interactive)
        {
            IsLicensed = false;
            if (!File.Exists(LicenseFilePath))
                Status = "Sin licencia: no hay archivo de licencia.";
            else if (!Verify(File.ReadAllText(LicenseFilePath), out string reason))
                Status = "Licencia no valida: " + reason;
            else
            {
                IsLicensed = true;
                Status = "Licencia activa";
            }

            if (!IsLicensed && interactive)
                MessageBox.Show(Status + Environment.NewLine + "ID de equipo: " + MachineId, "AlredexTools", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return IsLicensed;
        }

        public static void ApplyLicenseToTaskpane(SWTaskpaneHost_AlredexTools host)
        {
            host?.ApplyLicense(IsLicensed, Status, MachineId);
        }

        /// <summary>
        /// A licence is JSON: machineId, licensee and signature, the base64 RSA/SHA-256 signature of
        /// "machineId|licensee".
        /// </summary>
        internal static bool Verify(string licenseText, out string reason)
        {
            try
            {
                JObject license = JObject.Parse(licenseText);
                string machineId = (string)license["machineId"] ?? "";
                string licensee = (string)license["licensee"] ?? "";
                byte[] signature = Convert.FromBase64String((string)license["signature"] ?? "");
                if (!string.Equals(machineId, MachineId, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "emitida para otro equipo.";
                    return false;
                }
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicKeyModulus),
                        Exponent = Convert.FromBase64String(PublicKeyExponent)
                    });
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(machineId + "|" + licensee), CryptoConfig.MapNameToOID("SHA256"), signature))
                    {
                        reason = "firma incorrecta.";
                        return false;
                    }
                }
                reason = "";
                return true;
            }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "License", "Verify");
                reason = "archivo ilegible.";
                return false;
            }
        }
    }
}
