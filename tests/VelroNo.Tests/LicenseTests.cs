using System.Text.Json.Nodes;
using VelroNo.Shared.Database;
using VelroNo.Shared.Licensing;
using Xunit;

namespace VelroNo.Tests;

[Collection("db")]
public class LicenseTests : IDisposable
{
    private readonly string _file;

    public LicenseTests()
    {
        TestEnv.Init();
        LicenseEngine.Clock = () => DateTime.Now;
        LicenseEngine.DeviceName = () => Environment.MachineName;
        _file = Path.Combine(VelroNoDbContext.AppDataDir, "license.json");
        if (File.Exists(_file)) File.Delete(_file);
    }

    public void Dispose()
    {
        LicenseEngine.Clock = () => DateTime.Now;
        LicenseEngine.DeviceName = () => Environment.MachineName;
    }

    [Fact]
    public void FirstRun_WhenNoLicenceFile()
    {
        Assert.Equal(ActivationStatus.FirstRun, LicenseEngine.CheckActivation());
        Assert.Equal(string.Empty, LicenseEngine.CurrentLicenseType);
        Assert.Equal(0, LicenseEngine.TrialDaysLeft);
    }

    [Fact]
    public void StartTrial_GivesSevenDays()
    {
        LicenseEngine.StartTrial();
        Assert.Equal(ActivationStatus.TrialActive, LicenseEngine.CheckActivation());
        Assert.Equal(7, LicenseEngine.TrialDaysLeft);
        Assert.Equal(LicenseTypes.Trial, LicenseEngine.CurrentLicenseType);
    }

    [Fact]
    public void Trial_ExpiresAfterSevenDays()
    {
        LicenseEngine.StartTrial();
        LicenseEngine.Clock = () => DateTime.Now.AddDays(8);
        Assert.Equal(ActivationStatus.TrialExpired, LicenseEngine.CheckActivation());
        Assert.Equal(0, LicenseEngine.TrialDaysLeft);
    }

    [Fact]
    public void EditedField_IsCorrupt()
    {
        LicenseEngine.StartTrial();
        var node = JsonNode.Parse(File.ReadAllText(_file))!;
        node["Type"] = LicenseTypes.Lifetime;
        File.WriteAllText(_file, node.ToJsonString());
        Assert.Equal(ActivationStatus.Corrupt, LicenseEngine.CheckActivation());
        Assert.Equal(string.Empty, LicenseEngine.CurrentLicenseType);
    }

    [Fact]
    public void DamagedFile_IsCorrupt()
    {
        LicenseEngine.StartTrial();
        File.WriteAllText(_file, "not json {");
        Assert.Equal(ActivationStatus.Corrupt, LicenseEngine.CheckActivation());
    }

    [Fact]
    public void ClockMovedBack_IsClockTamper()
    {
        LicenseEngine.StartTrial();
        Assert.Equal(ActivationStatus.TrialActive, LicenseEngine.CheckActivation());
        LicenseEngine.Clock = () => DateTime.Now.AddDays(-1);
        Assert.Equal(ActivationStatus.ClockTamper, LicenseEngine.CheckActivation());
    }

    [Fact]
    public void OtherDevice_IsWrongDevice()
    {
        LicenseEngine.StartTrial();
        LicenseEngine.DeviceName = () => "OTHER-PC-" + Environment.MachineName;
        Assert.Equal(ActivationStatus.WrongDevice, LicenseEngine.CheckActivation());
    }

    [Fact]
    public void MadeUpCode_IsRefused()
    {
        LicenseEngine.StartTrial();
        var fake = LicenseTypes.Lifetime + "-" + Convert.ToBase64String(new byte[64]);
        var (ok, type) = LicenseEngine.Activate(fake);
        Assert.False(ok);
        Assert.Equal(string.Empty, type);
        Assert.False(LicenseEngine.Activate("MONTHLY-1234").ok);
        Assert.Equal(ActivationStatus.TrialActive, LicenseEngine.CheckActivation());
        Assert.Equal(LicenseTypes.Trial, LicenseEngine.CurrentLicenseType);
    }
}
