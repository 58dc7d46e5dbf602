/*
 * Carries the outcome of a license check: an error text, or, on success, a free-upgrade expiry
 * date and seat quantity. Each static instance is a shared result with only its error text set,
 * and Null leaves every field null.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicenseCheckResult
	{
		/// <summary>
		/// The controller returns this when the caller lacks the settings right, so nothing about
		/// the license is reported.
		/// </summary>
		public static LicenseCheckResult Null = new LicenseCheckResult(errorMessage: null, null, null);

		public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult(errorMessage: "Invalid", null, null);

		public static LicenseCheckResult Expired = new LicenseCheckResult(errorMessage: "Expired", null, null);

		public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult(errorMessage: "SHA1NotSupported", null, null);

		public string? ErrorMessage { get; }

		public DateTime? FreeUpgradeExpirationDate { get; }

		public int? Quantity { get; }

		/// <summary>
		/// A success result has a null errorMessage; the controller fills the date and quantity
		/// from the checked license.
		/// </summary>
		public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
		{
			ErrorMessage = errorMessage;
			FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
			Quantity = quantity;
		}
	}
}
