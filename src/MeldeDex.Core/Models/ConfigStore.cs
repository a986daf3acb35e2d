namespace MeldeDex.Core.Models;

/// <summary>The whole configuration: every record the screens edit, and the program's settings.
/// <see cref="Storage.ConfigStoreCache"/> keeps the current one and writes it to the vault.</summary>
public sealed partial class ConfigStore
{
    /// <summary>
    /// Every list starts empty, never null. Records point at each other by Guid, e.g. a bridge's
    /// RouteId, so removing one leaves ids that no longer resolve.
    /// </summary>
    public List<CredentialRecord> Credentials { get; set; } = [];
    public List<UpstreamRecord> Upstreams { get; set; } = [];
    public List<RouteMapping> Routes { get; set; } = [];
    public List<McpSourceRecord> McpSources { get; set; } = [];
    public List<McpFunnelRecord> McpFunnels { get; set; } = [];
    public List<ApiBridgeRecord> ApiBridges { get; set; } = [];
    public List<FilterProfileRecord> FilterProfiles { get; set; } = [];
    public List<EmbeddingProviderRecord> EmbeddingProviders { get; set; } = [];
    public List<EntityModelRecord> EntityModels { get; set; } = [];
    public List<DecisionModelRecord> DecisionModels { get; set; } = [];

    /// <summary>The port the local proxy listens on.</summary>
    public int ListenPort { get; set; } = 5559;
}
