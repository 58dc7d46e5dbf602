/*
 * Wraps a key, seat count and user name given at construction as a License, with the key exposed
 * through the overridden LicenseKey.
 */
using System.ComponentModel;

internal class LicenseRecord : License
{
	private string _key;
	private int _seats;
	private string _userName;

	public LicenseRecord(string key, int seats, string userName)
	{
		_key = key;
		_seats = seats;
		_userName = userName;
	}

	public override string LicenseKey => _key;

	public int Seats => _seats;

	public string UserName => _userName;

	public override void Dispose()
	{
		// do nothing
	}
}
