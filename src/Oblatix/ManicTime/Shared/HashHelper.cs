using System.Security.Cryptography;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
    /// <summary>
    /// Hex SHA-256 of the icon's bytes: the same icon always gives the same hash.
    /// </summary>
    public static string GetIconHash(byte[] icon) => Convert.ToHexStringLower(SHA256.HashData(icon));
}
