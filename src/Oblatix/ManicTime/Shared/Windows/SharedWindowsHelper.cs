using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
	private const int NetSetupDomainName = 3;

	/// <summary>
	/// The NetBIOS name of the domain this computer has joined; the computer's own name when it is
	/// in none, as its local accounts are then "COMPUTER\name".
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static string GetMachineNetBiosDomain()
	{
		if (NetGetJoinInformation(null, out var name, out var status) != 0)
			return Environment.MachineName;
		try
		{
			return status == NetSetupDomainName ? Marshal.PtrToStringUni(name) : Environment.MachineName;
		}
		finally
		{
			NetApiBufferFree(name);
		}
	}

	[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
	private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);

	[DllImport("netapi32.dll")]
	private static extern int NetApiBufferFree(IntPtr buffer);
}
