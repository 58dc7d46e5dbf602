/*
 * Tests three static infrastructure pieces that hold process-wide state: the TripleDes cipher,
 * which gets its key material from a key-value file loaded by LocalizedStrings; the overtime
 * report model's hour formatting; and the application log writer. Each test swaps one global (the
 * loaded strings, the current culture or the log writer) and sets it back afterwards, because the
 * other tests in the collection see the same statics.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Models;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so these statics are never swapped while
/// another test of the collection is running.
/// </summary>
[Collection(TestHost.Collection)]
public class InfraJobsTests(TestHost host)
{
    [Fact]
    public void TripleDes_needs_key_material_from_the_deployment_file_then_round_trips()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """{"9295":"not initialised"}""");
        LocalizedStrings.Load(file);
        try
        {
            // No key material has been applied yet, so Encrypt throws, and its message is the text
            // the file stored under the key written just above.
            Assert.Equal("not initialised", Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("x")).Message);
            // The first file lacks the key that ApplyTripleDesKey reads, so the
            // KeyNotFoundException message must name that key.
            Assert.Contains("9318", Assert.Throws<KeyNotFoundException>(KeyMaterialLoader.ApplyTripleDesKey).Message);

            // Base64 of n fresh random bytes, so each run uses different key material and nothing
            // depends on fixed values.
            string Random(int n) => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(n));
            // In a $$ raw string only doubled braces interpolate, so the single braces stay
            // literal JSON.
            File.WriteAllText(file, $$"""{"9318":"{{Random(18)}}","9228":"12345678","9311":"{{Random(32)}}","9221":"{{Random(16)}}"}""");
            LocalizedStrings.Load(file);
            KeyMaterialLoader.ApplyTripleDesKey();
            KeyMaterialLoader.ApplyTripleDesIv();
            var encrypted = TripleDesCipher.Encrypt("secret text");
            Assert.NotEqual("secret text", encrypted);
            Assert.Equal("secret text", TripleDesCipher.Decrypt(encrypted));
        }
        finally
        {
            // Points LocalizedStrings at a path that is never created, before the temp file is
            // deleted, so the keys written here stay out of later tests.
            LocalizedStrings.Load(file + ".absent");
            File.Delete(file);
        }
    }

    [Fact]
    public void Overtime_model_rounds_hours_to_two_places_bankers_way()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture makes the decimal separator '.'. The original culture is put back
        // before the assert.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var model = PersonalReportDailyOvertimeBalanceAndTotalHoursModel.Create(new PersonalReportDayOvertimeBalanceAndTotalHours
        {
            WeeklyOvertimeBalance = TimeSpan.FromMinutes(80),
            MonthlyOvertimeBalance = TimeSpan.FromHours(-1.5),
            WeeklyTotalHours = TimeSpan.FromMinutes(7.5),
            MonthlyTotalHours = TimeSpan.FromHours(8),
            IsOverTimeDefined = true
        });
        CultureInfo.CurrentCulture = culture;

        // 80 minutes is 1.333… h, which gives "1.33h". 7.5 minutes is exactly 0.125 h, and
        // rounding half to even gives "0.12h", not "0.13h". The values -1.5 and 8 show that no
        // trailing zeros are added.
        Assert.Equal(new PersonalReportDailyOvertimeBalanceAndTotalHoursModel("1.33h", "-1.5h", "0.12h", "8h", true), model);
    }

    [Fact]
    public void Profiled_tasks_and_log_entries_reach_the_log_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // A fresh GUID directory means the writer creates the only file there, so Single() below
        // finds it.
        ApplicationLog.Initialize(new FileLoggerWriter(dir));
        using (Profiler.Task("Test.ProfiledTask", null)) { }
        // The test expects the profiled task and its count, "x1", to be in the log once the
        // profiler is stopped.
        ProfilerController.Stop(() => TimeSpan.FromSeconds(5));
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        ApplicationLog.WriteError(new InvalidOperationException("boom"));

        // Puts the host's log writer back before the file is read, so later tests log as before.
        ApplicationLog.Initialize(host.Log);

        var log = File.ReadAllText(Directory.GetFiles(dir).Single());
        Assert.Contains("Test.ProfiledTask x1", log);
        Assert.Contains("Application stopped.", log);
        Assert.Contains("boom", log);
        // Runs only if every assert passes, so a failing run leaves the directory behind.
        Directory.Delete(dir, true);
    }
}
