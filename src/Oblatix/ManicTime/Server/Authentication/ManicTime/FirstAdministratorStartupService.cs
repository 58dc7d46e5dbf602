using Oblatix.ManicTime.Server.CodeGenerators;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// When no user exists, creates the first administrator (the first user stored, so
/// WebserverConstants.FirstAdminId) with the user name and password that the
/// settings give ("FirstAdminUsername", "FirstAdminPassword").
/// </summary>
public class FirstAdministratorStartupService(
    IGlobalAppSettingsSnapshot settings,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    TokenGenerator tokenGenerator) : IStartupService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if ((await userDatabase.GetAllUsersAsync(cancellationToken)).Length > 0)
            return;

        var username = settings.Get<string>("FirstAdminUsername");
        var user = ServerUser.CreateNew("ManicTime", username.ToLower(), username, username)
            .ResetPasswordHard(passwordHasher.HashPassword(settings.Get<string>("FirstAdminPassword")),
                tokenGenerator.Generate(), tokenGenerator.Generate());
        user.IsAdministrator = UserRole.FullAdministration;
        await userDatabase.SaveAsync(user, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
