/*
 * Returns the value, or throws ArgumentNullException with the message if it is null.
 */
namespace Oblatix.ManicTime.Server.ExtensionMethods;

public static class ObjectExtensions
{
	public static T ThrowIfNull<T>(this T value, string message = null) =>
		value ?? throw new ArgumentNullException(nameof(value), message);
}
