using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reading and making keys. No key material is loaded from any file, setting or argument and
/// nothing sets the shared key, so no licence key verifies and none can be made.
/// </summary>
internal partial class FileLicenseProvider
{
    /// <summary>
    /// The key text is decrypted with the shared key into its payload; a signed key also needs the
    /// loaded public key data. Neither is ever set here, so every key is refused (null).
    /// </summary>
    internal LicenseRecord? GetLicenseFromKey(string? licenseKey, LicenseUsageMode usageMode, bool requireCorrectSignature, ref string? key)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || (requireCorrectSignature && CurrentLicenseData == null))
            return null;

        try
        {
            var payload = Encoding.UTF8.GetString(DecryptToBytes(licenseKey.Trim(), new CipherOptions()));
            key = payload;
            return new LicenseRecord(licenseKey, 0, payload);
        }
        catch (Exception e) when (e is ArgumentException or FormatException or CryptographicException)
        {
            logger.LogDebug(e, "Licence key refused");
            return null;
        }
    }

    internal LicenseRecord? GetLicenseFromKey(string? licenseKey, LicenseContext context, Type type)
    {
        string? key = null;
        return GetLicenseFromKey(licenseKey, context.UsageMode, requireCorrectSignature: true, ref key);
    }

    static byte[] GetChecksum(byte[] privateKey, int length)
    {
        return SHA256.HashData(privateKey)[..length];
    }

    public virtual string CreateKey(EncryptedSettings provider, byte[] signature, byte[] kid, int days)
    {
        throw new NotSupportedException("This server makes no licence keys.");
    }
}

/// <summary>
/// The key provider. It keeps only the name it is loaded with: Endpoint (the private key) and
/// RsaProvider are never set.
/// </summary>
internal class EncryptedSettings
{
    public byte[]? Endpoint { get; }

    public int Level { get; }

    public RSA? RsaProvider { get; }

    public string? Name { get; private set; }

    public string? EncryptedKey { get; set; }

    public string? EncryptedSecret { get; set; }

    public void LoadFromXml(string xml)
    {
        Name = xml;
    }
}

/// <summary>
/// Options for turning cipher bytes into key text and back.
/// </summary>
internal class CipherOptions
{
}

internal static class LicenseFileHelper
{
    /// <summary>
    /// When false (always here), errors reading or writing a licence file are thrown, not logged.
    /// </summary>
    public static bool UnhandledExceptionInLicenseService { get; }

    /// <summary>
    /// The folder of the type's assembly (as the context's type resolver places it), with a
    /// trailing separator; licence files are named after the type's full name in it.
    /// </summary>
    public static string GetLicenseFileNameViaResolve(LicenseContext context, Type? type)
    {
        var assembly = (type ?? typeof(LicenseFileHelper)).Assembly;
        var resolver = context.GetService(typeof(ITypeResolutionService)) as ITypeResolutionService;
        var path = resolver?.GetPathOfAssembly(assembly.GetName()) ?? assembly.Location;
        return Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
    }

    public static void DeleteFile(string fileName)
    {
        File.Delete(fileName);
    }

    public static string GetSavedLicenseKey(Assembly resourceAssembly, Type type)
    {
        return LicenseManager.CurrentContext.GetSavedLicenseKey(type, resourceAssembly);
    }

    public static string EncryptBinaryToString(byte[] data, CipherOptions options)
    {
        return Convert.ToBase64String(data);
    }

    public static byte[] DecryptStringToBinary(string text, CipherOptions options)
    {
        return Convert.FromBase64String(text);
    }

    public static string EncryptBinaryToString(RSA rsa, byte[] data)
    {
        return Convert.ToBase64String(rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256));
    }

    /// <summary>
    /// Rounded up to whole DES blocks of 8 bytes.
    /// </summary>
    public static int CheckSumLength(int length)
    {
        return (length + 7) / 8 * 8;
    }

    public static string EncodeInstallationId(string installationId)
    {
        return installationId.ToUpperInvariant();
    }

    public static void Log(string title, string message)
    {
        Trace.WriteLine(message, title);
    }
}
