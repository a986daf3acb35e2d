namespace MeldeDex.Core.Models;

/// <summary>Where a credential's secret goes on a request. Query strings are deliberately not offered.</summary>
public enum CredentialPlacementLocation
{
    Header,
    Body
}

/// <summary>A placement: header or body field, its name, and the text put before the secret.</summary>
public sealed class CredentialPlacement
{
    /// <summary>
    /// A new placement defaults to "Authorization: Bearer &lt;secret&gt;".
    /// </summary>
    public CredentialPlacementLocation Location { get; set; } = CredentialPlacementLocation.Header;
    public string Name { get; set; } = "Authorization";
    /// <summary>
    /// The prefix is put directly before the secret, so any separating space belongs in it.
    /// </summary>
    public string ValuePrefix { get; set; } = "Bearer ";

    public static CredentialPlacement BearerHeader() => new();

    /// <summary>
    /// An empty prefix sends the key on its own.
    /// </summary>
    public static CredentialPlacement ApiKeyHeader() =>
        new() { Location = CredentialPlacementLocation.Header, Name = "X-Api-Key", ValuePrefix = "" };

    /// <summary>e.g. "Authorization: Bearer &lt;secret&gt;" or "body field api_key = &lt;secret&gt;".</summary>
    public override string ToString() => Location == CredentialPlacementLocation.Header
        ? $"{Name}: {ValuePrefix}<secret>"
        : $"body field {Name} = {ValuePrefix}<secret>";
}
