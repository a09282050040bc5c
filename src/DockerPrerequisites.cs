/*
 * Prepares a Windows x64 machine to run Docker Desktop with its Linux engine. It checks the
 * Windows edition, build and architecture, then diagnoses virtualization and, with elevation,
 * enables it and WSL. It downloads, signature-checks and runs the Desktop installer, then launches
 * the app and polls until the engine reports Linux. Each external step is a child process
 * (System32 PowerShell with a Base64 UTF-16 script, wsl.exe, the docker CLI or the installer),
 * judged only by its exit code or a short output marker. Progress goes through the injected report
 * callback and consent through confirm. Conditions the user must resolve are raised as
 * DockerActionRequired with a French message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Holds no state beyond the two callbacks. The static helpers work without an instance; instance
/// methods need report for progress text and confirm for yes/no consent.
/// </summary>
internal class DockerPrerequisites : IDockerPreparation, IVirtualizationPreparation
{
    /// <summary>
    /// Starting URL for the download. Every redirect hop from it must still pass AllowedDownload,
    /// so pointing this at another host makes InstallDesktop reject its first request.
    /// </summary>
    const string OfficialInstaller = "https://desktop.docker.com/win/main/amd64/Docker%20Desktop%20Installer.exe";
    readonly Action<string> report;
    readonly Func<string, bool> confirm;
    /// <summary>
    /// log receives progress text; ask shows a question and returns whether the user accepted it.
    /// </summary>
    public DockerPrerequisites(Action<string> log, Func<string, bool> ask) { report = log; confirm = ask; }

    /// <summary>
    /// Candidate install folders in search order: the two per-user locations under local app data
    /// first, then the machine-wide Program Files one. DesktopPath and CliPath both walk this
    /// order, so the first folder holding the file wins.
    /// </summary>
    private static IEnumerable<string> DesktopDirectories()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DockerDesktop");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Docker", "Docker");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker");
    }
    public static string DesktopPath()
    {
        foreach (var d in DesktopDirectories()) { string p = Path.Combine(d, "Docker Desktop.exe"); if (File.Exists(p)) return p; }
        return null;
    }
    /// <summary>
    /// Prefers the docker.exe bundled under a Desktop folder's resources\bin, then tries each PATH
    /// entry with spaces and quotes trimmed, so an entry written as "C:\Tools" still matches. An
    /// entry Path.Combine rejects raises ArgumentException and is skipped. Returns null when
    /// nothing is found.
    /// </summary>
    public static string CliPath()
    {
        foreach (var d in DesktopDirectories()) { string p = Path.Combine(d, "resources", "bin", "docker.exe"); if (File.Exists(p)) return p; }
        foreach (string part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            try { string candidate = Path.Combine(part.Trim().Trim('"'), "docker.exe"); if (File.Exists(candidate)) return candidate; } catch (ArgumentException) { }
        }
        return null;
    }
    /// <summary>
    /// Asks the engine for its OS type through the CLI and returns the trimmed answer, e.g. "linux"
    /// or "windows". Returns an empty string when the CLI is missing, the call exceeds 7 seconds,
    /// exits non-zero or throws. AwaitLinux polls this.
    /// </summary>
    public string Probe()
    {
        string cli = CliPath(); if (cli == null) return "";
        try
        {
            var info = new ProcessStartInfo(cli, "info --format {{.OSType}}") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = new Process { StartInfo = info })
            {
                var output = new StringBuilder();
                // Output events arrive on pool threads, so appends are locked; the final event
                // with null Data marks end of stream and is ignored.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                // Standard error is redirected and drained but discarded, so the child cannot
                // block on a full pipe.
                p.ErrorDataReceived += (s, e) => { };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout the process is killed on a best-effort basis and the probe counts as
                // no answer.
                if (!p.WaitForExit(7000)) { try { p.Kill(); } catch { } return ""; }
                // The untimed wait after a successful timed wait lets the asynchronous readers
                // finish, so output holds every line before it is read.
                p.WaitForExit();
                return p.ExitCode == 0 ? output.ToString().Trim() : "";
            }
        } catch { return ""; }
    }

    public bool HasDesktop() { return DesktopPath() != null; }
    public bool ConfirmDownload() { return confirm(
"Docker Desktop est nécessaire pour faire fonctionner RenraRex sur ce PC. Voulez-vous le télécharger depuis Docker et ouvrir son installation officielle ?\n\n" +
"Une connexion Internet est nécessaire. Suivez l’assistant Docker et vérifiez ses conditions d’utilisation. Windows peut demander une autorisation administrateur, l’activation de composants ou un redémarrage. Aucun redémarrage ne sera lancé par RenraRex."); }

    /// <summary>
    /// Accepts only https on its default port, the exact installer host compared
    /// case-insensitively, and no user-info part. A redirect to http, to another host or to the
    /// same host on port 8443 is refused.
    /// </summary>
    public static bool AllowedDownload(Uri uri)
    {
        return uri.Scheme == "https" && uri.IsDefaultPort && uri.Host.Equals("desktop.docker.com", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(uri.UserInfo);
    }

    static string Powershell()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
    }
    /// <summary>
    /// Builds a PowerShell script that requires a Valid Authenticode status and a signer simple
    /// name of exactly Docker Inc or Docker Inc., then prints the marker that VerifySignature
    /// compares. The path sits in a single-quoted literal, so each quote is doubled: a folder named
    /// it's becomes 'it''s'. The Security module is loaded by full path from the PowerShell home
    /// folder.
    /// </summary>
    public static string SignatureScript(string file)
    {
        return
"$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';" +
"Import-Module ($PSHOME+'\\Modules\\Microsoft.PowerShell.Security\\Microsoft.PowerShell.Security.psd1') -ErrorAction Stop;" +
"$s=Get-AuthenticodeSignature -LiteralPath '" + file.Replace("'", "''") + "';" +
"if($s.Status -ne 'Valid'){throw 'Signature Windows invalide'};" +
"$n=$s.SignerCertificate.GetNameInfo([System.Security.Cryptography.X509Certificates.X509NameType]::SimpleName,$false);" +
"if($n -notin @('Docker Inc','Docker Inc.')){throw 'Editeur Docker inattendu'};Write-Output 'DOCKER_SIGNATURE_VALID'";
    }
    public static void VerifySignature(string file)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces;
        // this avoids quoting the script on the command line.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(SignatureScript(file)));
        using (Process process = new Process { StartInfo = new ProcessStartInfo(Powershell(), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
        {
            // Narrows module lookup for this child to the Modules folder beside the System32
            // powershell.exe.
            process.StartInfo.EnvironmentVariables["PSModulePath"] = Path.Combine(Path.GetDirectoryName(Powershell()), "Modules");
            var output = new StringBuilder();
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Allows up to 90 seconds. A timeout kills the child and throws, so InstallDesktop
            // never reaches the installer launch.
            if (!process.WaitForExit(90000)) { try { process.Kill(); } catch { } throw new Exception("La signature de l’installateur Docker n’a pas pu être vérifiée. Aucun installateur n’a été lancé."); }
            process.WaitForExit();
            // Requires both a zero exit and the exact marker as the whole trimmed output. Any
            // extra output line, such as a warning, fails the check.
            if (process.ExitCode != 0 || output.ToString().Trim() != "DOCKER_SIGNATURE_VALID") throw new Exception("La signature de l’installateur Docker n’est pas valide ou n’a pas pu être contrôlée. Aucun installateur n’a été lancé. Vérifiez votre connexion Internet et réessayez.");
        }
    }

    /// <summary>
    /// Throws DockerActionRequired for a Server installation type, a build below 19045 or an ARM64
    /// processor architecture. A missing CurrentBuildNumber value falls back to "0" and fails the
    /// build check. A missing key yields null, then an empty string and a failed parse, so the
    /// build check is skipped.
    /// </summary>
    private static void ValidateWindows()
    {
        string type = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", ""));
        if (type.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0) throw new DockerActionRequired("Docker Desktop n’est pas pris en charge sur Windows Server. Utilisez le paquet VPS Linux ou faites préparer une installation Linux sur votre serveur.", false);
        int build; if (int.TryParse(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "0")), out build) && build < 19045) throw new DockerActionRequired("Cette version de Windows est trop ancienne pour Docker Desktop. Mettez Windows à jour vers une version prise en charge par Docker ou choisissez le paquet VPS Linux.", false);
        if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "ARM64") throw new DockerActionRequired("Ce paquet RenraRex nécessite Windows x64. Pour un ordinateur ARM, utilisez un serveur Linux x86_64 et l’accès par navigateur.", false);
    }

    /// <summary>
    /// Read-only diagnosis whose exit code is the result. It gives 0 when a hypervisor is already
    /// running, 20 when any processor reports firmware virtualization off, and 22 when any lacks
    /// second-level address translation. It gives 21 when neither problem shows yet no hypervisor
    /// runs, and 23 when no processor is listed or a query fails. Firmware is tested first, so a
    /// machine with both problems yields 20. A property that is absent rather than false is not
    /// counted as a problem.
    /// </summary>
    public static string VirtualizationProbeScript()
    {
        return "\r\n" +
"$ErrorActionPreference='Stop'\r\n" +
"$env:PSModulePath=Join-Path $PSHOME 'Modules'\r\n" +
"Import-Module (Join-Path $PSHOME 'Modules\\CimCmdlets\\CimCmdlets.psd1') -ErrorAction Stop\r\n" +
"try {\r\n" +
" $machine=Get-CimInstance Win32_ComputerSystem -ErrorAction Stop\r\n" +
" if($machine.HypervisorPresent -eq $true){exit 0}\r\n" +
" $cpus=@(Get-CimInstance Win32_Processor -ErrorAction Stop)\r\n" +
" if($cpus.Count -eq 0){exit 23}\r\n" +
" if(@($cpus | Where-Object {$_.VirtualizationFirmwareEnabled -eq $false}).Count -gt 0){exit 20}\r\n" +
" if(@($cpus | Where-Object {$_.SecondLevelAddressTranslationExtensions -eq $false}).Count -gt 0){exit 22}\r\n" +
" exit 21\r\n" +
"} catch {exit 23}\r\n";
    }

    /// <summary>
    /// Elevated repair script. It exits 70 without changing anything when no hypervisor runs and a
    /// processor reports firmware virtualization off. Otherwise it enables whichever of the WSL and
    /// Virtual Machine Platform features is not Enabled, counting EnablePending as already changed.
    /// It also switches hypervisorlaunchtype from Off to auto on the current boot entry. Any change
    /// gives 3010 and none gives 0. Any error prints its message and exits 76. The boot state is
    /// read before features are enabled, so a bcdedit failure aborts before anything is modified.
    /// </summary>
    public static string VirtualizationRepairScript()
    {
        return "\r\n" +
"$ErrorActionPreference='Stop'\r\n" +
"$ProgressPreference='SilentlyContinue'\r\n" +
"$env:PSModulePath=Join-Path $PSHOME 'Modules'\r\n" +
"try {\r\n" +
" Import-Module (Join-Path $PSHOME 'Modules\\CimCmdlets\\CimCmdlets.psd1') -ErrorAction Stop\r\n" +
" Import-Module (Join-Path $PSHOME 'Modules\\Dism\\Dism.psd1') -ErrorAction Stop\r\n" +
" $machine=Get-CimInstance Win32_ComputerSystem -ErrorAction Stop\r\n" +
" if($machine.HypervisorPresent -ne $true){\r\n" +
"  $cpus=@(Get-CimInstance Win32_Processor -ErrorAction Stop)\r\n" +
"  if(@($cpus | Where-Object {$_.VirtualizationFirmwareEnabled -eq $false}).Count -gt 0){exit 70}\r\n" +
" }\r\n" +
" $names=@('Microsoft-Windows-Subsystem-Linux','VirtualMachinePlatform')\r\n" +
" $features=@($names | ForEach-Object {Get-WindowsOptionalFeature -Online -FeatureName $_ -ErrorAction Stop})\r\n" +
" $boot=Join-Path $env:SystemRoot 'System32\\bcdedit.exe'\r\n" +
" $bootState=(& $boot /enum '{current}' 2>&1 | Out-String)\r\n" +
" if($LASTEXITCODE -ne 0){throw 'Lecture du demarrage Windows impossible'}\r\n" +
" $changed=$false\r\n" +
" foreach($feature in $features){\r\n" +
"  if([string]$feature.State -eq 'EnablePending'){$changed=$true;continue}\r\n" +
"  if([string]$feature.State -ne 'Enabled'){\r\n" +
"   Enable-WindowsOptionalFeature -Online -FeatureName $feature.FeatureName -All -NoRestart -ErrorAction Stop | Out-Host\r\n" +
"   $changed=$true\r\n" +
"  }\r\n" +
" }\r\n" +
" if($bootState -match '(?im)^\\s*hypervisorlaunchtype\\s+Off\\s*$'){\r\n" +
"  & $boot /set '{current}' hypervisorlaunchtype auto\r\n" +
"  if($LASTEXITCODE -ne 0){throw 'Activation de l hyperviseur impossible'}\r\n" +
"  $changed=$true\r\n" +
" }\r\n" +
" if($changed){exit 3010}\r\n" +
" exit 0\r\n" +
"} catch {Write-Host $_.Exception.Message;exit 76}\r\n";
    }

    /// <summary>
    /// Runs the probe script unelevated with a 30-second limit and returns its exit code. A timeout
    /// or launch failure maps to 23, the same code the script uses for a failed query.
    /// </summary>
    public int DiagnoseVirtualization()
    {
        report("Vérification de la virtualisation matérielle et de l’hyperviseur Windows…");
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(VirtualizationProbeScript()));
        try
        {
            using (Process process = new Process { StartInfo = new ProcessStartInfo(Powershell(), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                // Both streams are drained only to keep the pipes from filling; the script reports
                // through its exit code alone.
                process.OutputDataReceived += (s, e) => { }; process.ErrorDataReceived += (s, e) => { };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                if (!process.WaitForExit(30000)) { try { process.Kill(); } catch { } return 23; }
                process.WaitForExit(); return process.ExitCode;
            }
        } catch { return 23; }
    }

    public bool ConfirmVirtualization() { return confirm(
"RenraRex va vérifier et activer si nécessaire les composants Windows WSL et Plateforme de machine virtuelle, ainsi que le démarrage de l’hyperviseur s’il est désactivé.\n\n" +
"Validez la demande administrateur de Windows. Cette opération peut nécessiter Windows Update et un redémarrage. Aucun réglage BIOS, antivirus ou démarrage sécurisé ne sera modifié. Aucun redémarrage automatique ne sera lancé. Continuer ?"); }

    /// <summary>
    /// Starts the repair script elevated through the runas verb. That verb needs UseShellExecute,
    /// so the script runs in a visible window with no redirected output. Returns the script's exit
    /// code, or 76 when no process object comes back. Win32 error 1223 is the Windows cancellation
    /// code raised when the elevation prompt is declined; it becomes DockerActionRequired, while
    /// other launch errors propagate.
    /// </summary>
    public int RepairVirtualization()
    {
        report("Préparation automatique des composants Windows. Validez l’autorisation administrateur puis attendez la fin…");
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(VirtualizationRepairScript()));
        try
        {
            using (Process process = Process.Start(new ProcessStartInfo(Powershell(), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal })) { if (process == null) return 76; process.WaitForExit(); return process.ExitCode; }
        }
        catch (Win32Exception error) { if (error.NativeErrorCode == 1223) throw new DockerActionRequired("L’autorisation administrateur Windows a été annulée. Reprenez avec Préparer Docker et WSL lorsque vous serez prêt.", false); throw; }
    }

    public static string WslPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "wsl.exe"); }

    /// <summary>
    /// True only when wsl.exe exists and wsl --status exits 0 within 15 seconds. A missing file, a
    /// timeout or a launch error all read as not ready.
    /// </summary>
    public static bool WslReady()
    {
        if (!File.Exists(WslPath())) return false;
        try
        {
            using (Process p = new Process { StartInfo = new ProcessStartInfo(WslPath(), "--status") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                p.OutputDataReceived += (s, e) => { };
                p.ErrorDataReceived += (s, e) => { };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return false; }
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        } catch { return false; }
    }

    /// <summary>
    /// Order matters: the Windows checks and virtualization preparation run before WSL is touched.
    /// Returns normally only when WSL already answers; every other path throws. Exit codes 0, 3010
    /// and 1641 from the elevated install are the Windows installer codes for success and for
    /// success with a restart needed or started. All three still end in a DockerActionRequired
    /// asking for a restart.
    /// </summary>
    public void EnsureWsl()
    {
        ValidateWindows();
        VirtualizationPreparation.Ensure(this);
        report("Vérification du composant Windows WSL…");
        if (WslReady()) { report("WSL est disponible."); return; }
        // Reached only when wsl.exe is absent. A WSL that exists but fails --status goes on to the
        // install prompt instead.
        if (!File.Exists(WslPath())) throw new DockerActionRequired("Le composant WSL est introuvable dans cette version de Windows. Mettez Windows à jour puis reprenez la préparation de Docker.", false);
        if (!confirm(
"WSL doit être installé ou activé pour Docker. RenraRex peut lancer automatiquement son installation officielle Windows.\n\n" +
"Validez la demande administrateur de Windows. Cette étape active les composants nécessaires et télécharge WSL sans installer Ubuntu. Un redémarrage peut être nécessaire ; RenraRex ne redémarrera pas votre ordinateur. Continuer ?"))
            throw new DockerActionRequired("La préparation de WSL a été annulée. Reprenez-la avec Préparer Docker et WSL lorsque vous serez prêt.", false);
        report("Installation de WSL. Validez la demande administrateur puis attendez la fin dans la fenêtre Windows qui s’ouvre…");
        try
        {
            using (Process process = Process.Start(new ProcessStartInfo(WslPath(), "--install --no-distribution") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal }))
            {
                if (process == null) throw new DockerActionRequired("L’installation de WSL n’a pas pu être ouverte.", false);
                process.WaitForExit();
                if (process.ExitCode != 0 && process.ExitCode != 3010 && process.ExitCode != 1641) throw new DockerActionRequired("Windows n’a pas terminé l’installation de WSL (code " + process.ExitCode + "). Consultez le message affiché dans sa fenêtre. Vérifiez Windows Update, la virtualisation et les autorisations de votre administrateur, puis réessayez.", false);
            }
        }
        catch (Win32Exception error) { if (error.NativeErrorCode == 1223) throw new DockerActionRequired("L’autorisation Windows pour installer WSL a été annulée. Vous pourrez reprendre avec Préparer Docker et WSL.", false); throw; }
        // Thrown even after a successful install, so the flow stops until Windows has restarted.
        throw new DockerActionRequired("La commande d’installation de WSL s’est terminée. Enregistrez votre travail et redémarrez Windows, puis rouvrez RenraRex et cliquez sur Préparer Docker et WSL pour poursuivre. Aucune donnée RenraRex n’a été effacée.", false);
    }

    /// <summary>
    /// Downloads the installer into a fresh temp folder named with a GUID, checks its signature,
    /// runs it with the install argument and waits. Returns true when the installer exits 3010 or
    /// 1641, meaning a restart is pending. Returns false when it exits 0 and Desktop is then found;
    /// other exits or a missing Desktop throw. The finally block removes the download whatever the
    /// outcome.
    /// </summary>
    public bool InstallDesktop()
    {
        ValidateWindows();
        string folder = Path.Combine(Path.GetTempPath(), "RenraRex-Docker-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "Docker Desktop Installer.exe");
        try
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others, which
            // affects every later request in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Uri current = new Uri(OfficialInstaller);
            HttpWebResponse response = null;
            // Redirects are followed by hand so each hop is rechecked by AllowedDownload, and a
            // relative Location resolves against the current URL. At most six requests are made;
            // if all six answer 3xx, response stays null and the 'too many' error follows. Error
            // statuses make GetResponse throw WebException, which is caught below.
            for (int redirects = 0; redirects < 6; redirects++)
            {
                if (!AllowedDownload(current)) throw new Exception("Le téléchargement Docker a été redirigé vers une adresse non autorisée.");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.AllowAutoRedirect = false; request.Timeout = 45000; request.ReadWriteTimeout = 120000; request.UserAgent = "RenraRex-Installer/2026.10";
                response = (HttpWebResponse)request.GetResponse();
                int code = (int)response.StatusCode;
                if (code >= 300 && code < 400)
                {
                    string location = response.Headers["Location"]; response.Close(); response = null;
                    if (String.IsNullOrEmpty(location)) throw new Exception("Redirection Docker invalide.");
                    current = new Uri(current, location);
                }
                else break;
            }
            if (response == null) throw new Exception("Le téléchargement Docker a été redirigé trop de fois.");
            using (response)
            {
                // A declared length above 3 GiB (3221225472 bytes) is refused before reading. A
                // length of -1 means none was sent, and it passes.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 3221225472L) throw new Exception("Le téléchargement Docker a renvoyé une réponse inattendue.");
                report("Téléchargement de Docker Desktop depuis desktop.docker.com…");
                using (Stream input = response.GetResponseStream(), output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Copies in 1 MiB chunks and enforces the 3 GiB cap on bytes actually
                    // received. Progress is reported once per tens bucket: with 500 MiB declared
                    // and 260 MiB read, percent is 52 and the bucket is 5, so the next message
                    // comes at 60 %. Without a declared length percent is -1 and no progress is
                    // shown.
                    byte[] buffer = new byte[1048576]; long done = 0; int lastTen = -1; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        done += read; if (done > 3221225472L) throw new Exception("Le téléchargement Docker est trop volumineux.");
                        output.Write(buffer, 0, read);
                        int percent = response.ContentLength > 0 ? (int)(done * 100 / response.ContentLength) : -1;
                        if (percent >= 0 && percent / 10 != lastTen) { lastTen = percent / 10; report("Téléchargement Docker : " + Math.Min(percent, 100) + " %"); }
                    }
                    // Anything under 1 MiB is treated as truncated, and when a length was declared
                    // the byte count must match it exactly.
                    if (done < 1048576 || (response.ContentLength >= 0 && done != response.ContentLength)) throw new Exception("Le téléchargement Docker est incomplet. Réessayez.");
                }
            }
            // VerifySignature throws on failure, which skips the launch; the file is still deleted
            // by the finally block.
            report("Vérification de la signature officielle Docker…"); VerifySignature(file);
            report("Suivez l’assistant Docker qui vient de s’ouvrir. Choisissez les conteneurs Linux avec WSL 2 et terminez son installation.");
            // Shell execution lets the installer raise its own elevation prompt; a declined prompt
            // surfaces as Win32Exception 1223 below.
            using (Process process = Process.Start(new ProcessStartInfo(file, "install") { UseShellExecute = true }))
            {
                if (process == null) throw new Exception("L’assistant Docker n’a pas pu être lancé.");
                process.WaitForExit();
                // The restart codes return before the Desktop presence check, so that check runs
                // only after a plain 0 exit.
                if (process.ExitCode == 3010 || process.ExitCode == 1641) return true;
                if (process.ExitCode != 0) throw new DockerActionRequired("L’installation Docker a été interrompue ou a échoué (code " + process.ExitCode + "). Consultez son message puis reprenez avec Préparer Docker et WSL.", false);
            }
            if (!HasDesktop()) throw new DockerActionRequired("Docker n’a pas été détecté après l’installation. Terminez l’assistant Docker, redémarrez Windows si demandé, puis rouvrez RenraRex.", false);
            return false;
        }
        catch (WebException) { throw new Exception("Docker n’a pas pu être téléchargé depuis son site officiel. Vérifiez votre connexion Internet et réessayez. Vous pouvez aussi l’installer depuis le lien des prérequis."); }
        catch (Win32Exception error) { if (error.NativeErrorCode == 1223) throw new DockerActionRequired("L’autorisation Windows a été annulée. Vous pouvez reprendre l’installation de Docker depuis cet assistant.", false); throw; }
        finally { try { if (File.Exists(file)) File.Delete(file); if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder); } catch { } }
    }

    /// <summary>
    /// Starts Desktop without waiting for it; readiness is checked separately by AwaitLinux.
    /// </summary>
    public void LaunchDesktop()
    {
        string path = DesktopPath();
        if (path == null) throw new DockerActionRequired("Ouvrez Docker Desktop et terminez sa configuration, puis relancez RenraRex.", false);
        report("Ouverture de Docker Desktop. Validez ses conditions et terminez les étapes demandées dans sa fenêtre.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Polls Probe about every 2 seconds for up to 180 seconds. It returns on "linux", throws at
    /// once on "windows" and keeps waiting on an empty answer. The waiting message repeats only
    /// when the 20-second stage index changes, e.g. at 0, 20 and 40 seconds. Each Probe can take up
    /// to 7 seconds, so the last pass can run past 180 seconds before the final
    /// DockerActionRequired.
    /// </summary>
    public void AwaitLinux()
    {
        Stopwatch timer = Stopwatch.StartNew();
        int stage = -1;
        while (timer.Elapsed.TotalSeconds < 180)
        {
            string os = Probe();
            if (os == "linux") { report("Docker Desktop est prêt avec le moteur Linux."); return; }
            if (os == "windows") throw new DockerActionRequired("Docker est démarré avec les conteneurs Windows. Passez aux conteneurs Linux dans Docker Desktop, puis réessayez.", false);
            int newStage = (int)timer.Elapsed.TotalSeconds / 20;
            if (newStage != stage) { stage = newStage; report("Démarrage du moteur Docker en cours. Si Docker demande WSL, une autorisation ou un redémarrage, suivez les indications de sa fenêtre."); }
            Thread.Sleep(2000);
        }
        throw new DockerActionRequired("Docker n’est pas encore prêt. Terminez sa configuration dans sa fenêtre. Si WSL ou la virtualisation sont signalés, suivez ses indications et redémarrez Windows si demandé. Rouvrez ensuite RenraRex et cliquez sur Configurer. Vos informations déjà enregistrées sont conservées.", false);
    }
}
