/*
 * Response for Get: trial sets only LicenseType and Quantity, while license also sets name, key,
 * expiry and hash.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicenseViewModel
	{
		public string? LicenseType { get; set; }
		public string? LicenseName { get; set; }
		public string? LicenseKey { get; set; }
		public DateTime? FreeUpgradeExpirationDate { get; set; }
		public int? Quantity { get; set; }
		public string? LicenseKeyHash { get; set; }
	}
}
