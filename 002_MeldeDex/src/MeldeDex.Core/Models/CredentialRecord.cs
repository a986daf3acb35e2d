namespace MeldeDex.Core.Models;

/// <summary>A credential: an API key or OAuth client with its secrets and tokens.</summary>
public sealed partial class CredentialRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
