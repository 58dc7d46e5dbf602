using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.CodeGenerators;

public class TokenGenerator
{
	/// <summary>A random token: 32 random bytes as hex.</summary>
	public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
