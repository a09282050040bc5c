/// <summary>
/// Checks Windows virtualization support through an IVirtualizationPreparation runtime and returns
/// when nothing is left to do. In every other case it throws DockerActionRequired naming the user's
/// next step. Diagnoses 20 and 22 stop at once, and any other nonzero diagnosis leads to
/// confirmation and repair, whose result code picks the message.
/// </summary>
internal static class VirtualizationPreparation{
 public static void Ensure(IVirtualizationPreparation runtime){
  int diagnosis=runtime.DiagnoseVirtualization();
  if(diagnosis==0)return;
  if(diagnosis==20)throw new DockerActionRequired("La virtualisation est désactivée dans le BIOS/UEFI, ou non exposée à cette machine virtuelle. Activez Intel VT-x, AMD-V ou SVM avec votre responsable informatique. Les composants Windows ne peuvent pas remplacer ce réglage matériel.",true);
  if(diagnosis==22)throw new DockerActionRequired("Le processeur ne signale pas les fonctions nécessaires à WSL 2. Vérifiez la compatibilité du PC ou l’exposition de la virtualisation dans la machine virtuelle avec votre responsable informatique.");
  if(!runtime.ConfirmVirtualization())throw new DockerActionRequired("La préparation des composants Windows a été annulée. Vous pourrez la reprendre avec Préparer Docker et WSL.");
  int repair=runtime.RepairVirtualization();
  if(repair==0)return;
  // Both codes give the same restart message, and nothing here restarts Windows.
  if(repair==3010||repair==1641)throw new DockerActionRequired("Les composants de virtualisation Windows sont activés ou en attente de redémarrage. Enregistrez votre travail, redémarrez Windows, puis rouvrez RenraRex et cliquez sur Préparer Docker et WSL. Aucun redémarrage automatique n’a été lancé.");
  if(repair==70)throw new DockerActionRequired("Windows confirme un blocage de virtualisation matérielle. Activez-la dans le BIOS/UEFI ou faites vérifier la virtualisation imbriquée du serveur. Aucune correction du BIOS n’a été tentée.",true);
  // Any other nonzero repair code ends here and is placed in the message, so 5 shows as (code 5).
  throw new DockerActionRequired("Windows n’a pas pu terminer la préparation de la virtualisation (code "+repair+"). Faites vérifier les autorisations, Windows Update et les composants de virtualisation par votre administrateur, puis reprenez la préparation. Ne réinstallez pas vos données RenraRex.");
 }
}
