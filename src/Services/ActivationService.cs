using System;
using System.Security.Cryptography;
using System.Text;

namespace SelreNex.Services
{
    /// <summary>
    /// The trial limits and the licence check. A code is the licence site's ECDSA P-256 signature
    /// of this machine's ID, as Base64. Only the public key is held here.
    /// </summary>
    public static class ActivationService
    {
        private const int MaxSavedSealsInTrial = 3;
        private const int MaxStampedFilesInTrial = 100;

        private const string LicensePublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiYybAv4BDIBAPc7XiVkKKCMX+yNaOQD4c6cklZ2yTQ28i2D69zcbJOEJcIXw5hIfSnpaTyLDj/Dkr5oajW5nbA==";

        public static bool CanSaveSeal(int savedCount)
        {
            return savedCount < MaxSavedSealsInTrial || IsActivated();
        }

        public static bool CanStampFiles(int stampedCount, int adding)
        {
            return stampedCount + adding <= MaxStampedFilesInTrial || IsActivated();
        }

        /// <summary>
        /// A stable ID for this machine, in four groups of four hex digits, taken from a hash of the
        /// machine name.
        /// </summary>
        public static string GetMachineId()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
            var hex = Convert.ToHexString(hash, 0, 8);
            return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
        }

        /// <summary>
        /// Stores the code only when it is valid for this machine.
        /// </summary>
        public static bool Activate(string code)
        {
            if (!IsValid(code))
            {
                return false;
            }

            var settings = AppSettingsService.Load();
            settings.ActivationCode = code;
            AppSettingsService.Save(settings);
            return true;
        }

        /// <summary>
        /// Verifies the stored code again on every call.
        /// </summary>
        public static bool IsActivated()
        {
            return IsValid(AppSettingsService.Load().ActivationCode);
        }

        private static bool IsValid(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            var signature = new byte[64];
            if (!Convert.TryFromBase64String(code.Trim(), signature, out var length) || length != signature.Length)
            {
                return false;
            }

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicensePublicKey), out _);
            return key.VerifyData(Encoding.UTF8.GetBytes(GetMachineId()), signature, HashAlgorithmName.SHA256);
        }
    }
}
