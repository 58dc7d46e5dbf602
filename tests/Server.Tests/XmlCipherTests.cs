/*
 * Checks that XmlCipher restores an element it encrypted, fails after the key changes, and throws
 * when no key is set.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace Server.Tests;

/// <summary>
/// XmlCipher keeps its key in static state, so this collection keeps these tests from running in
/// parallel with each other.
/// </summary>
[Collection("Ciphers")]
public class XmlCipherTests
{
    [Fact]
    public void Round_trip_restores_the_element_and_a_wrong_key_fails()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(16);
        XmlCipher.SetKey(key);
        XmlCipher.SetIv(iv);
        var element = new XElement("key", new XAttribute("id", "1"), "secret");

        var encrypted = XmlCipher.EncryptXml(element);
        Assert.DoesNotContain("secret", System.Text.Encoding.UTF8.GetString(encrypted));
        Assert.Equal(element.ToString(), XmlCipher.DecryptXml(encrypted).ToString());

        XmlCipher.SetKey(RandomNumberGenerator.GetBytes(32));
        // The second key is left in place. Only some exception is required, not a specific type.
        Assert.ThrowsAny<Exception>(() => XmlCipher.DecryptXml(encrypted));
    }

    [Fact]
    public void Uninitialised_key_throws()
    {
        // Clearing the private static field simulates a key that was never set.
        var field = typeof(XmlCipher).GetField("_getKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var saved = field.GetValue(null);
        field.SetValue(null, null);
        try
        {
            Assert.Throws<InvalidOperationException>(() => XmlCipher.EncryptXml(new XElement("a")));
        }
        finally
        {
            // Restored in finally so later tests keep the previous key even if the assertion
            // fails.
            field.SetValue(null, saved);
        }
    }
}
