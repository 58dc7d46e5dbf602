namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation was refused because its input does not allow it.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
