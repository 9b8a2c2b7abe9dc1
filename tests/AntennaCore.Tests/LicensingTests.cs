/*
 * Exercises the licensing rules. These cover the 30-day trial on a fresh profile, the online check
 * with no answer and with the local licence server, and refusal of licences signed by another key.
 * LicenseKeys.Verify is checked for signature, machine and expiry, and Trial.Evaluate for a record
 * from another PC and for a clock set back. Machine ID normalisation is checked as well. Each test
 * gets its own temporary profile. Edition's static state is reset through reflection so that every
 * test reads it anew. The tests join the Sequential collection because they change environment
 * variables.
 */
using System.Reflection;
using System.Security.Cryptography;
using AntennaCore.Licensing;
using Xunit;

namespace AntennaCore.Tests;

[Collection("Sequential")]
public class LicensingTests : IDisposable
{
    /// <summary>
    /// A separate profile directory for each test instance; Dispose deletes it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory().FullName;

    public LicensingTests()
    {
        // A fresh profile for every test: Edition keeps its state per process, so it is read anew.
        Profile.Use(_home);
        // Port 9 on localhost is not expected to answer, so the online check fails unless a test
        // starts its own server.
        Environment.SetEnvironmentVariable("LWRFSTUDIO_LICENSE_URL", "http://127.0.0.1:9/");
        // These private statics are cleared by name, so renaming a field in Edition makes GetField
        // return null and the constructor throw.
        foreach (var name in new[] { "_loaded", "_checkedOnline" })
            typeof(Edition).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        foreach (var name in new[] { "_license", "_problem", "_trial" })
            typeof(Edition).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void FreshPcRunsTheTrialAndAnUnansweredCheckChangesNothing()
    {
        Assert.Equal("Trial", Edition.Name);
        Assert.StartsWith("30-day trial: 30 days left", Edition.Describe());
        // Reading the edition creates the trial record under the XDG data folder set by
        // Profile.Use.
        Assert.True(File.Exists(Path.Combine(_home, "data", "LW RF Studio", "trial.dat")));
        Assert.True(Edition.GpuAllowed);
        // Debian's openEMS offers no GPU engine, so even an allowed GPU run takes the CPU.
        Assert.Equal((false, "this openEMS has no GPU engine"), AntennaCore.OpenEms.GpuEngine.Choose("/usr/bin/openEMS", true));

        // With no answer from the server, the trial state on disk is expected to stay as it was.
        Edition.CheckOnline();

        Assert.True(Edition.IsTrial);
        Assert.StartsWith("30-day trial", Edition.Describe());
    }

    [Fact]
    public void TheServerStandInEndsTheTrial()
    {
        // Serve blocks, so it runs on a pool thread while this test calls the server's port.
        using var listener = LicenseServer.Program.Start(47111);
        var server = Task.Run(() => LicenseServer.Program.Serve(listener));
        Environment.SetEnvironmentVariable("LWRFSTUDIO_LICENSE_URL", "http://127.0.0.1:47111/");

        Edition.CheckOnline();
        // The listener is stopped as soon as the check returns, so only that one request is
        // served.
        listener.Stop();

        Assert.False(Edition.IsFull);
        Assert.False(Edition.GpuAllowed);
        Assert.Equal((false, "this licence does not include the GPU engine"), AntennaCore.OpenEms.GpuEngine.Choose("/usr/bin/openEMS", true));
        Assert.Equal("No licence: the trial ended (the trial of this PC ended on the server)", Edition.Describe());
    }

    [Fact]
    public void InstallRefusesALicenceNotSignedByTheVendor()
    {
        // A freshly generated key stands for one that is not the vendor's, so Install must refuse
        // what it signs.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var text = LicenseKeys.Sign(Licence(MachineId.Current(), null), key);

        var ex = Assert.Throws<LicenseException>(() => Edition.Install(text));
        Assert.Contains("not issued by", ex.Message);
        // A refused licence leaves no licence file behind.
        Assert.False(File.Exists(Edition.LicensePath));
        Assert.False(Edition.IsLicensed);
    }

    [Fact]
    public void VerifyChecksSignatureMachineAndExpiry()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Verify takes the public key as base64 SubjectPublicKeyInfo.
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var today = new DateOnly(2026, 6, 1);
        var text = LicenseKeys.Sign(Licence("ABCD-1234", today.AddDays(10)), key);

        // The machine ID matches when only case and dashes differ.
        Assert.Equal("Ada", LicenseKeys.Verify(text, "abcd1234", today, publicKey).Name);
        Assert.Contains("is for the PC with ID", Assert.Throws<LicenseException>(() => LicenseKeys.Verify(text, "EFGH-5678", today, publicKey)).Message);
        // The licence runs out ten days after today, so a check one day later reports it as
        // expired.
        Assert.Contains("expired on 2026-06-11", Assert.Throws<LicenseException>(() => LicenseKeys.Verify(text, "ABCD-1234", today.AddDays(11), publicKey)).Message);
        var lines = text.Split('\n');
        // Changing one character of the second line makes the signature check fail.
        lines[1] = lines[1][..10] + (lines[1][10] == 'A' ? 'B' : 'A') + lines[1][11..];
        Assert.Throws<LicenseException>(() => LicenseKeys.Verify(string.Join('\n', lines), "ABCD-1234", today, publicKey));
    }

    [Fact]
    public void TrialEndsOnAForeignRecordAndOnAClockSetBack()
    {
        var today = new DateOnly(2026, 6, 10);
        // Judging by the three cases, Seal takes the machine ID, a start date and a last-seen
        // date.
        var foreign = Trial.Evaluate(new Store(Trial.Seal("OTHER-PC", today, today)), "THIS-PC", today);
        // The last-seen date lies three days after today, so the clock appears to have been set
        // back.
        var setBack = Trial.Evaluate(new Store(Trial.Seal("THIS-PC", today.AddDays(-5), today.AddDays(3))), "THIS-PC", today);
        var running = Trial.Evaluate(new Store(Trial.Seal("THIS-PC", today.AddDays(-5), today)), "THIS-PC", today);

        Assert.False(foreign.Active);
        Assert.Contains("another PC", foreign.Problem);
        Assert.False(setBack.Active);
        Assert.Contains("earlier than the last time", setBack.Problem);
        // Started five days ago, 30 - 5 leaves 25 days.
        Assert.Equal(25, running.DaysLeft);
    }

    [Fact]
    public void MachineIdComesFromThisPcAndReadsBackTyped()
    {
        var id = MachineId.Current();
        // The ID is derived from the Linux machine-id file, so this test expects that file to
        // exist.
        Assert.Equal(MachineId.FromSeed(File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant()), id);
        // The format is four groups of four uppercase letters or digits.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", id);

        // Typed input is accepted with spaces for dashes, lower case and padding around it.
        Assert.True(MachineId.TryNormalize(" " + id.ToLowerInvariant().Replace("-", " ") + " ", out var typed));
        Assert.Equal(id, typed);
        Assert.True(MachineId.TryNormalize("OIL0-1111-2222-3333", out var confused));
        Assert.Equal("0110-1111-2222-3333", confused);
        Assert.False(MachineId.TryNormalize("ABCD-1234", out _));
        // Both four-character groups and a valid last group are required.
        Assert.False(MachineId.TryNormalize("ABCD-1234-5678-9UUU", out _));
    }

    /// <summary>
    /// Builds licence data for a given machine, with optional expiry; the name and address are
    /// placeholders.
    /// </summary>
    private static LicenseInfo Licence(string machineId, DateOnly? expires) => new()
    {
        Name = "Ada", Email = "ada@example.org", MachineId = machineId, Issued = new DateOnly(2026, 1, 1), Expires = expires
    };

    /// <summary>
    /// An in-memory trial store that holds a single record; WriteAll discards what it is given.
    /// </summary>
    private sealed class Store(string record) : ITrialStore
    {
        public IReadOnlyList<string> ReadAll() => [record];
        public void WriteAll(string record) { }
    }
}
