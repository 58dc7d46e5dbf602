using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>The Active Directory access; only Windows hosts have it (see RegisterActiveDirectory).</summary>
public interface IActiveDirectoryApi;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi;
