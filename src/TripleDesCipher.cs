/*
 * Encrypts and decrypts strings with Triple DES, turning UTF-8 text into Base64 ciphertext and
 * back. Key and IV are stored through setters, and both must be set before either operation,
 * otherwise it throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;

    internal static void SetKey(byte[] key)
    {
        // The closure captures the array reference, so later changes to the caller's array change
        // the key used.
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_getKey(), _getIv()))
        {
            byte[] input = Encoding.UTF8.GetBytes(text);
            // With the default padding the output is rounded up to whole 8-byte blocks; for
            // example, 5 input bytes give 8.
            byte[] output = encryptor.TransformFinalBlock(input, 0, input.Length);
            return Convert.ToBase64String(output);
        }
    }

    internal static string Decrypt(string encryptedText)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_getKey(), _getIv()))
        {
            byte[] input = Convert.FromBase64String(encryptedText);
            // A key or IV different from the ones used to encrypt usually makes padding removal
            // throw a CryptographicException.
            byte[] output = decryptor.TransformFinalBlock(input, 0, input.Length);
            return Encoding.UTF8.GetString(output);
        }
    }

    private static void EnsureInitialized()
    {
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException(LocalizedStrings.GetString(9295));
        }
    }
}
