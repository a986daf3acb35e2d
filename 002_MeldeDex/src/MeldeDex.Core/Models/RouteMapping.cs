namespace MeldeDex.Core.Models;

/// <summary>A route: a local path prefix forwarded to an upstream.</summary>
public sealed partial class RouteMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
