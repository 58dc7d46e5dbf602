/*
 * Encrypts and decrypts data protection key XML with AES, using a key and IV that must be set
 * through SetKey and SetIv before either method runs. Otherwise both methods throw
 * InvalidOperationException. FileXmlRepository encrypts elements when it writes key files and
 * decrypts them when it loads those files. A file that fails to load is deleted there.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

// For key encryption at rest
// Note that this implements a very simplistic method and is not very secure. Proper key management should be used instead.
// Values can be generated using PowerShell with:
//      [Convert]::ToBase64String([System.Security.Cryptography.AesManaged]::Create().Key)
internal static class XmlCipher
{
    /// <summary>
    /// These are static and shared by the whole process, and the last SetKey or SetIv call wins.
    /// The lambdas capture the caller's arrays, not copies.
    /// </summary>
    private static Func<byte[]>? _getKey;
    private static Func<byte[]>? _getIv;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    public static byte[] EncryptXml(XElement xml)
    {
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException(
                "You need to initialize encrypt/decrypt key and initialization vectors");
        }

        using var aes = Aes.Create();
        // The key must be 16, 24 or 32 bytes and the IV 16 bytes, or this call throws.
        using var encryptor = aes.CreateEncryptor(_getKey(), _getIv());
        using var stream = new MemoryStream();
        using var crypto = new CryptoStream(stream, encryptor, CryptoStreamMode.Write);

        xml.Save(crypto);
        // FlushFinalBlock writes the padded last block, so 40 bytes of XML become 48 bytes of
        // ciphertext.
        crypto.FlushFinalBlock();
        stream.Position = 0;

        return stream.ToArray();
    }

    public static XElement DecryptXml(byte[] encryptedValue)
    {
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException(
                "You need to initialize encrypt/decrypt key and initialization vectors");
        }

        using Aes aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_getKey(), _getIv());
        using var stream = new MemoryStream();
        // In write mode, ciphertext goes in and plaintext collects in the memory stream.
        using var crypto = new CryptoStream(stream, decryptor, CryptoStreamMode.Write);

        crypto.Write(encryptedValue);
        // A wrong key or damaged file may throw here or in XElement.Load, and LoadElementFromFile
        // catches both.
        crypto.FlushFinalBlock();
        // The stream is rewound so XElement.Load reads the plaintext from its start.
        stream.Position = 0;

        return XElement.Load(stream);
    }
}
