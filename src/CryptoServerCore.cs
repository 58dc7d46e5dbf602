/*
 * Reads, writes, parses and deletes license keys stored as one-line files, and turns them into
 * LicenseRecord objects for the System.ComponentModel licensing pipeline through the GetLicense
 * override. A process-wide EncryptedSettings object is held in a static field and is replaced by
 * PrepareLicenseData or the Activate methods. The static DES key and IV are shared by every
 * instance. Keys are DES-encrypted and then turned into text by LicenseFileHelper, and decryption
 * reverses those two steps. LicenseKeyResolver builds on the provider: it activates a key, splits
 * its payload into an installation code, an expiry date and an optional seat count, and checks
 * them against the server identifier and the configured date.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal partial class FileLicenseProvider : LicenseProvider
{
    private readonly ILogger logger;

    private const string CharSet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// These are static, so one key and IV serve every instance. EncryptBytes, DecryptToBytes and
    /// FillLicenseHashes all read them, and DES needs each of them to be 8 bytes long.
    /// </summary>
    private static byte[] sharedKey;
    private static byte[] sharedInitVector;

    /// <summary>
    /// This holds the process-wide settings behind CurrentLicenseData. ReportLicenseMessage uses
    /// its Name, or a default product name while it is null.
    /// </summary>
    private static EncryptedSettings? gPublicKeyProvider;

    public FileLicenseProvider(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Loads a fresh object from the XML and swaps it in, so every instance sees the new settings
    /// from that point on.
    /// </summary>
    public static void PrepareLicenseData(string xmlPublicKey)
    {
        var provider = new EncryptedSettings();
        provider.LoadFromXml(xmlPublicKey);
        CurrentLicenseData = provider;
    }

    public static EncryptedSettings? CurrentLicenseData
    {
        get
        {
            return gPublicKeyProvider;
        }
        set
        {
            gPublicKeyProvider = value;
        }
    }

    /// <summary>
    /// Refuses to build a key without the settings' Endpoint and treats a null kid as empty. It
    /// passes the checksum of Endpoint and Level, plus the UTF-8 bytes of kid, to the four-argument
    /// overload that produces the key.
    /// </summary>
    public virtual string CreateKey(EncryptedSettings provider, string kid, int days)
    {
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));

        if (provider.Endpoint == null)
            throw new InvalidOperationException("Need private key for creating license!");

        kid ??= "";

        var signature = GetChecksum(provider.Endpoint, provider.Level);
        var kidbytes = Encoding.UTF8.GetBytes(kid);
        return CreateKey(provider, signature, kidbytes, days);
    }

    /// <summary>
    /// Decodes in design-time mode and requires a correct signature. It returns only the key text
    /// written back through the ref argument, not the parsed record.
    /// </summary>
    public virtual string? ReadLicenseKey(string? licenseKey)
    {
        string? key = null;
        GetLicenseFromKey(licenseKey, LicenseUsageMode.Designtime, requireCorrectSignature: true, ref key);
        return key;
    }

    public virtual void SaveLicense(Type type, LicenseRecord newLicense)
    {
        if (newLicense == null)
            throw new ArgumentNullException(nameof(newLicense));

        var usedKey = GetKeyForType(LicenseManager.CurrentContext, type);
        SaveLicenseToFile(usedKey, newLicense.LicenseKey);
    }

    /// <summary>
    /// The key is saved only if it parses. If parsing fails, the method returns null and any
    /// existing file is left as it was.
    /// </summary>
    public virtual LicenseRecord? LoadLicense(Type type, string licenseKey)
    {
        var license = ParseLicense(licenseKey);
        if (license != null)
        {
            SaveLicense(type, license);
        }
        return license;
    }

    public virtual void SaveLicenseToPath(string fileName, LicenseRecord newLicense)
    {
        if (newLicense == null)
            throw new ArgumentNullException(nameof(newLicense));

        // Resolving with a null type gives the base license location, and fileName is joined onto
        // it.
        var licenseFileSuffix = ResolveLicenseFileName(LicenseManager.CurrentContext, null);
        var usedKey = Path.Combine(licenseFileSuffix, fileName);

        SaveLicenseToFile(usedKey, newLicense.LicenseKey);
    }

    public virtual LicenseRecord? LoadLicenseFromPath(string fileName, string licenseKey)
    {
        var license = ParseLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseToPath(fileName, license);
        }
        return license;
    }

    /// <summary>
    /// Removes the same per-type file that SaveLicense writes.
    /// </summary>
    public virtual void DeleteLicense(Type type)
    {
        var usedKey = GetKeyForType(LicenseManager.CurrentContext, type);
        LicenseFileHelper.DeleteFile(usedKey);
    }

    public virtual void DeleteLicenseFile(string fileName)
    {
        var licenseFileSuffix = ResolveLicenseFileName(LicenseManager.CurrentContext, null);
        var usedKey = Path.Combine(licenseFileSuffix, fileName);
        LicenseFileHelper.DeleteFile(usedKey);
    }

    /// <summary>
    /// Uses the usage mode of the current LicenseManager context and, unlike ReadLicenseKey, does
    /// not require a correct signature.
    /// </summary>
    public LicenseRecord? ParseLicense(string? licenseKey)
    {
        string? key = null;
        return GetLicenseFromKey(licenseKey, LicenseManager.CurrentContext.UsageMode, requireCorrectSignature: false, ref key);
    }

    /// <summary>
    /// Replaces the process-wide settings first and only then parses, so the parse runs with the
    /// new settings in place.
    /// </summary>
    public LicenseRecord? ActivateLicense(string xmlPublicKey, string licenseKey)
    {
        PrepareLicenseData(xmlPublicKey);
        return ParseLicense(licenseKey);
    }

    /// <summary>
    /// Reads the first line of the file at the base location joined with licenseFileSuffix. A
    /// missing file gives a null string, which is still handed to ParseLicense.
    /// </summary>
    public virtual LicenseRecord? GetLicense(string licenseFileSuffix)
    {
        var licenseFileName = ResolveLicenseFileName(LicenseManager.CurrentContext, null);
        var usedFileName = Path.Combine(licenseFileName, licenseFileSuffix);

        var licenseFromFileString = ReadLicenseFile(usedFileName);
        return ParseLicense(licenseFromFileString);
    }

    public LicenseRecord? ActivateAndGetLicense(string xmlPublicKey, string licenseFileSuffix)
    {
        PrepareLicenseData(xmlPublicKey);
        return GetLicense(licenseFileSuffix);
    }

    /// <summary>
    /// Outside design time, the key saved in the context is tried first, and any exception from it
    /// is swallowed so the file fallback still runs. If that gives no license, the per-type file is
    /// read. A LicenseException is thrown only when both attempts fail and allowExceptions is true;
    /// otherwise null is returned.
    /// </summary>
    public override License? GetLicense(LicenseContext context, Type type, object? instance, bool allowExceptions)
    {
        LicenseRecord? lic = null;

        if (context.UsageMode != LicenseUsageMode.Designtime)
        {
            try
            {
                var licenseFromFileString = context.GetSavedLicenseKey(type, (Assembly?)null);
                lic = GetLicenseFromKey(licenseFromFileString, context, type);
            }
            catch
            {
            }
        }

        if (lic == null)
        {
            var licenseFromFileString = ReadLicenseFile(GetKeyForType(context, type));

            lic = GetLicenseFromKey(licenseFromFileString, context, type);
        }

        if (lic == null && allowExceptions)
            throw new LicenseException(type, instance, "Must have a valid license");

        return lic;
    }

    /// <summary>
    /// Returns null at once for a null assembly. Otherwise it reads the key saved in that assembly
    /// for the type and decodes it.
    /// </summary>
    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseRecord? GetLicense(LicenseContext context, Assembly? resourceAssembly, Type type)
    {
        if (resourceAssembly == null)
            return null;

        var savedLicenseKey = LicenseFileHelper.GetSavedLicenseKey(resourceAssembly, type);
        return GetLicenseFromKey(savedLicenseKey, context, type);
    }

    /// <summary>
    /// DES-encrypts with the shared key and IV, then converts the cipher bytes to text with the
    /// given options. The default padding is PKCS7, so 7 input bytes become one 8-byte block.
    /// </summary>
    protected internal virtual string EncryptBytes(byte[] signature, CipherOptions encryptionKey)
    {
        using var des = DES.Create();
        des.Key = sharedKey;
        des.IV = sharedInitVector;
        var cipherBytes = des.CreateEncryptor().TransformFinalBlock(signature, 0, signature.Length);
        var licenseKey = LicenseFileHelper.EncryptBinaryToString(cipherBytes, encryptionKey);
        return licenseKey;
    }

    /// <summary>
    /// Works as the inverse of EncryptBytes: the text becomes cipher bytes first, then DES decrypts
    /// them. TransformFinalBlock checks the padding and throws a CryptographicException when the
    /// key or the text does not match.
    /// </summary>
    protected internal virtual byte[] DecryptToBytes(string encryptedText, CipherOptions encryptionKey)
    {
        var cipherBytes = LicenseFileHelper.DecryptStringToBinary(encryptedText, encryptionKey);
        using var des = DES.Create();
        des.Key = sharedKey;
        des.IV = sharedInitVector;
        var plainBytes = des.CreateDecryptor().TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

        return plainBytes;
    }

    /// <summary>
    /// Only a 7-byte array is widened. It is copied into a zero-filled array whose length comes
    /// from LicenseFileHelper.CheckSumLength, so the trailing bytes are zero. An array of any other
    /// length is returned unchanged.
    /// </summary>
    static byte[] EnsureBytesLength(byte[] data)
    {
        if (data.Length == 7)
        {
            var newData = new byte[LicenseFileHelper.CheckSumLength(ResourceData.GetInt(16))];
            Array.Copy(data, 0, newData, 0, data.Length);
            return newData;
        }
        return data;
    }

    /// <summary>
    /// Computes the checksum of Endpoint and Level and encrypts it under the shared key, using an
    /// IV built from its first 7 bytes. It keeps the first Level bytes of that cipher. Both the
    /// checksum and the truncated cipher are then stored as text through the settings' RsaProvider,
    /// in EncryptedKey and EncryptedSecret.
    /// </summary>
    internal static void FillLicenseHashes(EncryptedSettings publicKeyProvider)
    {
        var checksum = EnsureBytesLength(GetChecksum(publicKeyProvider.Endpoint, publicKeyProvider.Level));
        var rc2 = DES.Create();
        rc2.Key = sharedKey;

        byte[] msgAppendBytesRc2 = new byte[LicenseFileHelper.CheckSumLength(ResourceData.GetInt(16))];
        // Exactly 7 bytes are copied, so the checksum must be at least 7 bytes long. The remaining
        // IV bytes stay zero.
        Array.Copy(checksum, 0, msgAppendBytesRc2, 0, 7);
        rc2.IV = msgAppendBytesRc2;
        var cipherAppended = rc2.CreateEncryptor().TransformFinalBlock(checksum, 0, checksum.Length);

        byte[] encryptedAppended = new byte[LicenseFileHelper.CheckSumLength(publicKeyProvider.Level)];
        // Array.Copy throws if Level is larger than the cipher or than the array built from
        // CheckSumLength(Level).
        Array.Copy(cipherAppended, 0, encryptedAppended, 0, publicKeyProvider.Level);
        encryptedAppended = EnsureBytesLength(encryptedAppended);

        publicKeyProvider.EncryptedKey = LicenseFileHelper.EncryptBinaryToString(publicKeyProvider.RsaProvider, checksum);
        publicKeyProvider.EncryptedSecret = LicenseFileHelper.EncryptBinaryToString(publicKeyProvider.RsaProvider, encryptedAppended);
    }

    /// <summary>
    /// Returns only the first line. A missing file or a null name gives null, because File.Exists
    /// returns false for null. Errors are rethrown unless
    /// LicenseFileHelper.UnhandledExceptionInLicenseService is set; in that case they are reported
    /// and null is returned.
    /// </summary>
    protected virtual string? ReadLicenseFile(string? licenceFileName)
    {
        string? licenseFromFileString = null;
        try
        {
            if (File.Exists(licenceFileName))
            {
                using var is2 = new FileStream(licenceFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                var sr = new StreamReader(is2);
                licenseFromFileString = sr.ReadLine();
                sr.Close();
            }
        }
        catch (Exception e)
        {
            if (!LicenseFileHelper.UnhandledExceptionInLicenseService)
                throw;

            var errMsg = string.Format(LicenseMessages.ReadErrorFormat, e.Message, licenceFileName);
            ReportLicenseMessage(LicenseMessages.ReadErrorTemplate, errMsg);
        }

        return licenseFromFileString;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any existing file with the key and a line break.
    /// A null key writes an empty line. Errors follow the same rethrow-or-report rule as
    /// ReadLicenseFile.
    /// </summary>
    protected virtual void SaveLicenseToFile(string licenceFileName, string? key)
    {
        try
        {
            var dir = Path.GetDirectoryName(licenceFileName);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir!);
            }

            using var is2 = new FileStream(licenceFileName, FileMode.Create, FileAccess.Write, FileShare.None);
            using var sw = new StreamWriter(is2);
            sw.WriteLine(key);
            sw.Close();
        }
        catch (Exception e)
        {
            if (!LicenseFileHelper.UnhandledExceptionInLicenseService)
                throw;

            var errMsg = string.Format(LicenseMessages.WriteErrorFormat, e.Message, licenceFileName);
            ReportLicenseMessage(LicenseMessages.WriteErrorTemplate, errMsg);
        }
    }

    protected virtual string ResolveLicenseFileName(LicenseContext context, Type? type)
    {
        return LicenseFileHelper.GetLicenseFileNameViaResolve(context, type);
    }

    /// <summary>
    /// No separator is inserted. For example, C:\Lic\ and My.App.Widget give C:\Lic\My.App.Widget,
    /// so the resolved name must end in a separator or work as a prefix.
    /// </summary>
    protected virtual string GetKeyForType(LicenseContext context, Type type)
    {
        var file = ResolveLicenseFileName(context, type);
        return string.Format("{0}{1}", file, type.FullName);
    }

    /// <summary>
    /// action is a format string whose {0} receives the current settings' Name, or the default
    /// product name when no settings are set.
    /// </summary>
    protected virtual void ReportLicenseMessage(string action, string message)
    {
        var licenseService = gPublicKeyProvider == null ? LicenseMessages.DefaultProductName : gPublicKeyProvider.Name;
        LicenseFileHelper.Log(string.Format(action, licenseService), message);
    }
}

/// <summary>
/// Returns null when the key does not parse or belongs to another installation. Otherwise it
/// returns the expiry flag, the expiry date, the seat count and a hash tag of the key.
/// </summary>
internal class LicenseKeyResolver : ILicenseDetailsFactory
{
    private readonly FileLicenseProvider licensingService;
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings;

    private readonly string licenseName = "MTSELF";

    public LicenseKeyResolver(FileLicenseProvider licensingService, Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
    {
        this.licensingService = licensingService;
        this.globalAppSettings = globalAppSettings;
    }

    public LicenseDetails? GetLicenseStatus(string currentServerLicenseIdentifier, string licenseKey)
    {
        // The date comes from the settings snapshot under CurrentDateUtc, not from the system
        // clock.
        var today = globalAppSettings.GetSnapshot().Get<DateOnly>("CurrentDateUtc");
        var license = licensingService.ActivateLicense(licenseName, licenseKey);
        if (license == null)
        {
            return null;
        }

        var validationInformation = new LicenseKeyParts(license.Payload);
        // The first three payload characters must equal the encoded identifier, left-padded to
        // three characters with a pad character taken from ResourceData.
        var validInstallationId = validationInformation.LicenseKey == LicenseFileHelper.EncodeInstallationId(currentServerLicenseIdentifier).PadLeft(3, (char)ResourceData.GetInt(21));
        if (!validInstallationId)
        {
            return null;
        }

        // A license that ends today is still valid; only a date strictly before today counts as
        // expired.
        var isExpired = validationInformation.ExpiryDate < today;
        var tag = Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey);
        return new LicenseDetails(isExpired, validationInformation.ExpiryDate, validationInformation.SeatCount, tag);
    }

    /// <summary>
    /// Characters 0–2 of the payload are the installation code, and characters 3–5 give the expiry
    /// as a day offset from 1 January 2018. A 4-character seat count follows only at one payload
    /// length.
    /// </summary>
    private class LicenseKeyParts
    {
        readonly string id;
        readonly DateOnly expiration;
        readonly int? flags;

        public string LicenseKey => id;
        public DateOnly ExpiryDate => expiration;
        public int? SeatCount => flags;

        public LicenseKeyParts(string licenseData)
        {
            id = licenseData.Substring(0, 3);
            expiration = new DateOnly(2018, 1, 1).AddDays(DateCodeToDays(licenseData.Substring(3, 3)));
            // The seat count is null for any other length. At that length, its 4 characters are
            // read from an offset supplied by ResourceData.
            flags = licenseData.Length != ResourceData.GetInt(23) ? null : ToInt(licenseData.Substring(ResourceData.GetInt(24), 4));
        }

        /// <summary>
        /// Reads three base-27 digits, most significant first. For example, 0, 1 and 2 give 0*729 +
        /// 1*27 + 2 = 29 days, which is 30 January 2018.
        /// </summary>
        static int DateCodeToDays(string s)
        {
            var b = AlphabetDecoder.Decode(s);
            return (b[0] * 27 * 27) + (b[1] * 27) + b[2];
        }

        /// <summary>
        /// Reads four base-27 digits in the same way. For example, 0, 0, 1 and 5 give 27 + 5 = 32.
        /// </summary>
        static int ToInt(string s)
        {
            var b = AlphabetDecoder.Decode(s);
            return (b[0] * 27 * 27 * 27) + (b[1] * 27 * 27) + (b[2] * 27) + b[3];
        }
    }
}

/// <summary>
/// These are public, mutable strings, all empty after the static constructor. The two Format
/// strings take the exception message and the file name, and the two Template strings take the
/// product name.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadErrorFormat;
    public static string ReadErrorTemplate;
    public static string FallbackMessage;
    public static string StatusMessage;
    public static string DefaultProductName;
    public static string WriteErrorFormat;
    public static string WriteErrorTemplate;

    static LicenseMessages()
    {
        ReadErrorFormat = string.Empty;
        ReadErrorTemplate = string.Empty;
        FallbackMessage = string.Empty;
        StatusMessage = string.Empty;
        DefaultProductName = string.Empty;
        WriteErrorFormat = string.Empty;
        WriteErrorTemplate = string.Empty;
    }
}
