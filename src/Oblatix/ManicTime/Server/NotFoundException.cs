/*
 * An exception that carries only a message.
 */
namespace Oblatix.ManicTime.Server;

public class NotFoundException(string message) : Exception(message);
