/*
 * Drives Docker setup through an IDockerPreparation runtime and throws DockerActionRequired
 * whenever the user must act. A linux probe result returns at once and windows throws. Otherwise
 * Desktop is installed after confirmation if absent, WSL is ensured on both branches, and Desktop
 * is then launched and awaited.
 */
using System;
/// <summary>
/// VirtualizationHelp is set true only for hardware virtualization failures reported by
/// VirtualizationPreparation.
/// </summary>
internal class DockerActionRequired:Exception{public readonly bool VirtualizationHelp;public DockerActionRequired(string message,bool virtualizationHelp=false):base(message){VirtualizationHelp=virtualizationHelp;}}
internal static class DockerPreparation{
 public static void Ensure(IDockerPreparation runtime){
  string state=runtime.Probe();
  if(state=="linux")return;
  if(state=="windows")throw new DockerActionRequired("Docker utilise les conteneurs Windows. Dans Docker Desktop, passez aux conteneurs Linux, puis relancez la configuration RenraRex.");
  if(!runtime.HasDesktop()){
   if(!runtime.ConfirmDownload())throw new DockerActionRequired("L’installation de Docker a été annulée. Vous pourrez la reprendre avec le bouton Installer ou démarrer Docker.");
   runtime.EnsureWsl();
   // A true result from InstallDesktop means Windows must restart, so launching is skipped.
   if(runtime.InstallDesktop())throw new DockerActionRequired("Docker demande un redémarrage de Windows. Redémarrez l’ordinateur, puis rouvrez RenraRex pour poursuivre la configuration. Aucune donnée RenraRex n’a été effacée.");
  }else runtime.EnsureWsl();
  runtime.LaunchDesktop();
  runtime.AwaitLinux();
 }
}
internal interface IDockerPreparation
{
    string Probe();
    bool HasDesktop();
    bool ConfirmDownload();
    bool InstallDesktop();
    void EnsureWsl();
    void LaunchDesktop();
    void AwaitLinux();
}

internal interface IVirtualizationPreparation
{
    int DiagnoseVirtualization();
    bool ConfirmVirtualization();
    int RepairVirtualization();
}
