/*
 * Hashes a licence key's UTF-8 bytes with MD5 and returns the 16-byte digest as a 24-character
 * Base64 string.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        /// <summary>
        /// A single MD5 instance is shared by every call to GenerateHash.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
        
        public static string GenerateHash(string licenseKey)
        {
            var protectedBytes = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));

            return Convert.ToBase64String(protectedBytes);
        }
    }
}
