/*
 * Loads key and IV bytes from localized string resources into both ciphers, which must happen
 * before either cipher is used.
 */
using System;
using System.Linq;

internal static class KeyMaterialLoader
{
    internal static void ApplyTripleDesKey()
    {
        string key = LocalizedStrings.GetString(9318);
        // Casting each char to byte keeps only its low 8 bits.
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlCipher.SetKey(Convert.FromBase64String(LocalizedStrings.GetString(9311)));
    }

    internal static void ApplyTripleDesIv()
    {
        string iv = LocalizedStrings.GetString(9228);
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlCipher.SetIv(Convert.FromBase64String(LocalizedStrings.GetString(9221)));
    }
}
