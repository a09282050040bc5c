using System;
using System.Collections.Generic;
using System.IO;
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

public class PrerequisitesTests
{
    [Fact]
    public void OnlyHttpsFromDockersHostOnItsDefaultPortMayBeDownloaded()
    {
        Assert.True(DockerPrerequisites.AllowedDownload(new Uri("https://desktop.docker.com/win/main/amd64/Docker%20Desktop%20Installer.exe")));
        foreach (string refused in new[] { "http://desktop.docker.com/x.exe", "https://desktop.docker.com.example.com/x.exe", "https://desktop.docker.com:8443/x.exe", "https://user:pass@desktop.docker.com/x.exe" })
            Assert.False(DockerPrerequisites.AllowedDownload(new Uri(refused)), refused);
    }

    [Fact]
    public void SignatureScriptDoublesApostrophesInThePath()
    {
        Assert.Contains("-LiteralPath 'C:\\Users\\N''Guessan\\Docker Desktop Installer.exe';", DockerPrerequisites.SignatureScript("C:\\Users\\N'Guessan\\Docker Desktop Installer.exe"));
    }

    static string WithPath(string path, Func<string> action)
    {
        string saved = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path);
        try { return action(); } finally { Environment.SetEnvironmentVariable("PATH", saved); }
    }

    [Fact]
    public void CliPathSkipsUnusableEntriesAndTakesAQuotedOne()
    {
        // Linux paths can hold no invalid character, so only empty and quoted entries are tried here.
        string cli = Path.Combine(Ui.Stubs, "docker.exe");
        Assert.Equal(cli, WithPath(":" + Ui.Fresh() + ": \"" + Ui.Stubs + "\" ", DockerPrerequisites.CliPath));
        Assert.Null(WithPath(Ui.Fresh(), DockerPrerequisites.CliPath));
    }

    [Fact]
    public void ProbeReadsTheEngineTypeAndGivesNothingWhenTheCliFails()
    {
        var prerequisites = new DockerPrerequisites(message => { }, question => false);
        Assert.Equal("linux", WithPath(Ui.Stubs, prerequisites.Probe));
        string failing = Ui.Fresh();
        File.WriteAllText(Path.Combine(failing, "docker.exe"), "#!/bin/sh\necho linux\nexit 1\n");
        Assert.Equal(0, Ui.Exec("chmod", "+x \"" + Path.Combine(failing, "docker.exe") + "\""));
        Assert.Equal("", WithPath(failing, prerequisites.Probe));
    }
}
