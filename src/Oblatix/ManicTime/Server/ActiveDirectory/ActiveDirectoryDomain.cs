/*
 * Wraps one Active Directory domain name in a record with value equality.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
