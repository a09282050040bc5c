/// <summary>
/// Steps the caller drives to get Docker Desktop installed and running the Linux engine.
/// </summary>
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

/// <summary>
/// Check, consent and elevated repair of virtualization, returning script exit codes.
/// </summary>
internal interface IVirtualizationPreparation
{
    int DiagnoseVirtualization();
    bool ConfirmVirtualization();
    int RepairVirtualization();
}
