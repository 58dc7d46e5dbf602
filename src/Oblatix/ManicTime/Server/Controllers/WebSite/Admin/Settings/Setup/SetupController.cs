using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController(
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	GlobalAppSettings globalAppSettings,
	IUserDatabase userDatabase,
	ILogger<SetupController> logger) : Controller
{
	[Authorize]
	[HttpGet("")]
	public DeploymentFileDto Get()
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		var content = globalAppSettings.GetSnapshot().GetDeploymentContent();
		content.AssertServerPasswordNotNull(true);
		// The ! only silences the nullable warning and adds no run-time null check.
		return content!;
	}

	[Authorize]
	[HttpGet("checkUser")]
	public async Task<object> CheckUser(
		string clientUsername,
		string? clientPassword,
		bool updateClientPassword,
		CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		try
		{
			if (string.IsNullOrEmpty(clientUsername))
				return ClientValidStatus.Invalid;

			var globalSettings = globalAppSettings.GetSnapshot();
			if (globalSettings.AuthenticationType() == "ManicTime")
			{
				// The username is matched in lower case.
				var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime",
					clientUsername.ToLower()), cancellationToken);
				if (users.Length == 0)
					return ClientValidStatus.Invalid;

				// SingleOrDefault picks the one record without a LockSecret, and returns null if
				// every record is locked. Two unlocked matches throw, and the catch turns that
				// into Invalid.
				var user = users.SingleOrDefault(a => a.LockSecret == null);
				return user == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
			}

			// For example, "CORP\ann" splits into CORP and ann, while "ann" or "a\b\c" gives
			// Invalid.
			var arr = clientUsername.Split('\\');
			if (arr.Length != 2)
				return ClientValidStatus.Invalid;

			// When the client password is not being updated, the stored server password replaces
			// whatever the caller sent.
			if (!updateClientPassword)
			{
				var content = globalAppSettings.GetSnapshot().GetDeploymentContent();
				content.AssertServerPasswordNotNull(false);
				clientPassword = content?.Server?.Password;
			}

			return CheckWindowsUser(arr[0], arr[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
		}
		catch (Exception e)
		{
			logger.LogError(e, "Error checking user {user}", clientUsername);
			return ClientValidStatus.Invalid;
		}
	}

	[Authorize]
	[HttpPost("")]
	public object Post(CancellationToken cancellationToken)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		Response.ContentType = MediaTypes.ApplicationJson;
		Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
		var obj = globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
		obj.Server ??= new ClientSettingsServerDto();
		obj.Server.Url ??= $"{Request.Scheme}://{Request.Host}";
		obj._override = "forbid";

		// The output is indented and camel-cased, with null properties left out of the file.
		return Json(obj, new Newtonsoft.Json.JsonSerializerSettings
		{
			Formatting = Newtonsoft.Json.Formatting.Indented,
			NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
			ContractResolver = new CamelCasePropertyNamesContractResolver()
		});
	}

	[SupportedOSPlatform("windows")]
	private bool CheckWindowsUser(string systemUser, string user, string? password)
	{
		// A domain part equal to this machine's name, compared case-insensitively, checks local
		// accounts. Any other name is treated as a domain.
		var ct = systemUser.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
		try
		{
			using var pc = new PrincipalContext(ct, systemUser);
			// A failure creating the context or validating is logged and counted as bad
			// credentials.
			return pc.ValidateCredentials(user, password);
		}
		catch (Exception e)
		{
			logger.LogError(e, "Error checking Windows user {user}", user);
			return false;
		}
	}
}
