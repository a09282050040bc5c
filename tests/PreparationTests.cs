using System;
using System.Collections.Generic;
using Xunit;

/// <summary>Records every step that DockerPreparation and VirtualizationPreparation drive.</summary>
class Recorder : IDockerPreparation, IVirtualizationPreparation
{
    public List<string> Calls = new List<string>();
    public string State; public bool Desktop, Download = true, Restart, Consent = true;
    public int Diagnosis, Repair;
    public string Probe() { Calls.Add("Probe"); return State; }
    public bool HasDesktop() { Calls.Add("HasDesktop"); return Desktop; }
    public bool ConfirmDownload() { Calls.Add("ConfirmDownload"); return Download; }
    public bool InstallDesktop() { Calls.Add("InstallDesktop"); return Restart; }
    public void EnsureWsl() { Calls.Add("EnsureWsl"); }
    public void LaunchDesktop() { Calls.Add("LaunchDesktop"); }
    public void AwaitLinux() { Calls.Add("AwaitLinux"); }
    public int DiagnoseVirtualization() { Calls.Add("Diagnose"); return Diagnosis; }
    public bool ConfirmVirtualization() { Calls.Add("Confirm"); return Consent; }
    public int RepairVirtualization() { Calls.Add("Repair"); return Repair; }
}

public class PreparationTests
{
    static string Steps(Recorder r) { return string.Join(",", r.Calls); }

    [Fact]
    public void LinuxEngineIsReadyAndWindowsEngineNeedsASwitch()
    {
        var ready = new Recorder { State = "linux" };
        DockerPreparation.Ensure(ready);
        Assert.Equal("Probe", Steps(ready));
        var windows = new Recorder { State = "windows" };
        Assert.Contains("conteneurs Linux", Assert.Throws<DockerActionRequired>(() => DockerPreparation.Ensure(windows)).Message);
        Assert.Equal("Probe", Steps(windows));
    }

    [Theory]
    [InlineData(null, true, true, false, "Probe,HasDesktop,EnsureWsl,LaunchDesktop,AwaitLinux", null)]
    [InlineData("", false, false, false, "Probe,HasDesktop,ConfirmDownload", "annulée")]
    [InlineData("", false, true, true, "Probe,HasDesktop,ConfirmDownload,EnsureWsl,InstallDesktop", "redémarrage de Windows")]
    [InlineData("", false, true, false, "Probe,HasDesktop,ConfirmDownload,EnsureWsl,InstallDesktop,LaunchDesktop,AwaitLinux", null)]
    public void OtherStatesInstallOrLaunchDesktop(string state, bool desktop, bool download, bool restart, string steps, string stop)
    {
        var r = new Recorder { State = state, Desktop = desktop, Download = download, Restart = restart };
        if (stop == null) DockerPreparation.Ensure(r);
        else Assert.Contains(stop, Assert.Throws<DockerActionRequired>(() => DockerPreparation.Ensure(r)).Message);
        Assert.Equal(steps, Steps(r));
    }

    [Theory]
    [InlineData(0, true, 0, "Diagnose", null, false)]
    [InlineData(20, true, 0, "Diagnose", "BIOS/UEFI", true)]
    [InlineData(22, true, 0, "Diagnose", "WSL 2", false)]
    [InlineData(21, false, 0, "Diagnose,Confirm", "annulée", false)]
    [InlineData(23, true, 0, "Diagnose,Confirm,Repair", null, false)]
    [InlineData(21, true, 3010, "Diagnose,Confirm,Repair", "redémarrez Windows", false)]
    [InlineData(21, true, 1641, "Diagnose,Confirm,Repair", "redémarrez Windows", false)]
    [InlineData(21, true, 70, "Diagnose,Confirm,Repair", "blocage de virtualisation", true)]
    [InlineData(21, true, 76, "Diagnose,Confirm,Repair", "(code 76)", false)]
    public void VirtualizationCodesAndAnswers(int diagnosis, bool consent, int repair, string steps, string stop, bool help)
    {
        var r = new Recorder { Diagnosis = diagnosis, Consent = consent, Repair = repair };
        if (stop == null) VirtualizationPreparation.Ensure(r);
        else
        {
            var error = Assert.Throws<DockerActionRequired>(() => VirtualizationPreparation.Ensure(r));
            Assert.Contains(stop, error.Message);
            Assert.Equal(help, error.VirtualizationHelp);
        }
        Assert.Equal(steps, Steps(r));
    }
}
