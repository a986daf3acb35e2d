using MeldeDex.Core.Filters;
using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.Core.Vault;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;
using MeldeDex.Views;

namespace MeldeDex;

/// <summary>The composition root: creates the program's services and view models once and hands
/// them on. Every screen reads and edits the one <see cref="ConfigStoreCache"/>.</summary>
public sealed class Composition
{
    public Composition()
    {
        Launcher = new PlatformLauncher();
        // ActivityLog.DataFolder must already be set, because the vaults folder lives under it.
        var repository = new FileVaultRepository(Path.Combine(ActivityLog.DataFolder, "vaults"));
        var session = new RavenSession(repository);
        Vault = new VaultService(session, repository, Cache);
        Clients = new EmbeddingClientFactory(Cache);
        Filters = new FilterService(Cache, Clients);

        // Setup asks for passwords and vault files through the real dialogs.
        Setup = new SetupViewModel(Vault, PasswordDialog.Prompt(), PasswordDialog.VaultFilePicker());
        Routes = new RoutesViewModel(Cache);
        Credentials = new CredentialsViewModel(Cache, Launcher);
        McpFunnel = new McpFunnelViewModel(Cache);
        ApiBridges = new ApiBridgeViewModel(Cache);
        FiltersScreen = new FiltersViewModel(Cache, Filters, Clients, Launcher);
        Settings = new SettingsViewModel(Cache, Vault, Launcher);
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so every service below receives
    /// this one cache.
    /// </summary>
    public ConfigStoreCache Cache { get; } = new();
    public IPlatformLauncher Launcher { get; }
    public VaultService Vault { get; }
    public EmbeddingClientFactory Clients { get; }
    public FilterService Filters { get; }

    public SetupViewModel Setup { get; }
    public RoutesViewModel Routes { get; }
    public CredentialsViewModel Credentials { get; }
    public McpFunnelViewModel McpFunnel { get; }
    public ApiBridgeViewModel ApiBridges { get; }
    public FiltersViewModel FiltersScreen { get; }
    public SettingsViewModel Settings { get; }
}
