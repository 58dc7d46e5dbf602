/*
 * Serves the admin license settings API under ui-api/license: reading the stored license status,
 * checking a candidate name and key, and saving a license or trial choice. Reading goes through
 * LicenseStatusProvider, checking through ILicenseDetailsFactory and saving through LicenseWriter.
 * Every action needs the EditSettings right: Get and Check answer with null or
 * LicenseCheckResult.Null when it is missing, while Post asserts it.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	[Route("ui-api/license")]
	public class LicenseController : Controller
	{
		private readonly ILicenseDetailsFactory _licenseDataProvider;
		private readonly LicenseStatusProvider _licenseReader;
		private readonly LicenseWriter _licenseWriter;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public LicenseController(
			IServiceProvider serviceProvider,
			IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			// GetRequiredService throws when a service is not registered, so a missing
			// registration makes every request to this controller fail during construction.
			_licenseDataProvider = serviceProvider.GetRequiredService<ILicenseDetailsFactory>();
			_licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
			_licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		[Authorize]
		[HttpGet]
		public LicenseViewModel? Get()
		{
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return null;

			// A null status gives a null response, not an error.
			ReportRequest? info = _licenseReader.GetLicenseStatus();
			if (info == null)
				return null;

			// With no license the result is labelled trial and carries only the seat count.
			if (info.Kind.Kind == LicenseKind.NoLicense)
			{
				return new LicenseViewModel()
				{
					LicenseType = "trial",
					Quantity = info.Options.SeatCount,
				};
			}

			// The date-only expiry is widened to a DateTime at midnight through TimeOnly.MinValue,
			// and stays null when no expiry is set.
			return new LicenseViewModel()
			{
				LicenseType = "license",
				LicenseName = info.Kind.Key,
				LicenseKey = info.Kind.Owner,
				FreeUpgradeExpirationDate = info.Options.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
				Quantity = info.Options.SeatCount,
				LicenseKeyHash = info.Options.Edition,
			};
		}

		[Authorize]
		[HttpGet, Route("check")]
		public LicenseCheckResult Check(
			string? licenseName,
			string? licenseKey)
		{
			if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
				return LicenseCheckResult.Null;

			try
			{
				// Name and key are trimmed first, so whitespace around pasted values does not
				// change the check; null inputs stay null.
				LicenseDetails? licenseInfo = _licenseDataProvider
					.GetLicenseStatus(licenseName?.Trim(), licenseKey?.Trim());

				// Checks run in order: no details means an invalid key, a trial means expired, and
				// anything else is a success with date and quantity.
				if (licenseInfo == null)
					return LicenseCheckResult.InvalidLicenseKey;

				if (licenseInfo.IsTrial)
					return LicenseCheckResult.Expired;

				return new LicenseCheckResult(
					errorMessage: null,
					freeUpgradeExpirationDate: licenseInfo.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
					quantity: licenseInfo.SeatCount);
			}
			catch (SHA1EncryptionNotSupportedException)
			{
				// Only this exception becomes a result of its own; any other exception goes on to
				// the caller.
				return LicenseCheckResult.SHA1NotSupported;
			}
		}

		[Authorize]
		[HttpPost]
		public async Task Post(
			[FromBody] LicensePostViewModel viewModel,
			CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

			LicenseKey licenseKey;

			// Only license and trial are acted on; any other or null type returns without writing
			// anything.
			switch (viewModel.LicenseType)
			{
				// The null-forgiving operators pass name and key to LicenseKey.Create as sent,
				// without checking them here.
				case "license":
					{
						// license
						licenseKey = LicenseKey.Create(
							viewModel.LicenseName!,
							viewModel.LicenseKey!);

						break;
					}
				// Choosing trial stores LicenseKey.Empty in place of a real key.
				case "trial":
					{
						// trial
						licenseKey = LicenseKey.Empty;
						break;
					}
				default:
					{
						return;
					}
			}

			// This is reached only after a recognised type has set licenseKey, and the request's
			// token can cancel the write.
			await _licenseWriter.SetLicenseAsync(licenseKey, cancellationToken).ConfigureAwait(false);
		}
	}
}
