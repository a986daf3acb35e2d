namespace MeldeDex.Core.Models;

/// <summary>A route: a local path prefix forwarded to an upstream.</summary>
public sealed partial class RouteMapping
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Local path prefix, starting with "/".</summary>
    public string PathPrefix { get; set; } = "/";
    public Guid UpstreamId { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>Remove <see cref="PathPrefix"/> before forwarding.</summary>
    public bool StripPrefix { get; set; } = true;
    public ProxyKeyRecord ProxyKey { get; set; } = ProxyKeyRecord.Create(TimeSpan.FromDays(90));
    public Guid? FilterProfileId { get; set; }
    /// <summary>Credentials attached to each forwarded request, each with where it is sent.</summary>
    public List<RouteCredential> Credentials { get; set; } = [];

    /// <summary>Null when <paramref name="prefix"/> may be used as a new route's prefix, else why not.</summary>
    public static string? CheckPrefix(string? prefix, IEnumerable<RouteMapping> existing)
    {
        var p = Normalize(prefix);
        if (p.Length == 0 || p[0] != '/')
            return "The path prefix must start with \"/\"";
        if (p == "/")
            return "The path prefix needs a name after \"/\", e.g. /app/gmail";
        if (p.Any(c => char.IsWhiteSpace(c) || c == '?' || c == '#'))
            return "The path prefix may not contain spaces, '?' or '#'";
        return existing.Any(r => string.Equals(Normalize(r.PathPrefix), p, StringComparison.OrdinalIgnoreCase))
            ? $"The path prefix {p} is already taken"
            : null;
    }

    /// <summary>Trimmed, without a trailing "/".</summary>
    public static string Normalize(string? prefix)
    {
        var p = (prefix ?? "").Trim();
        return p.Length > 1 ? p.TrimEnd('/') : p;
    }

    /// <summary>Null when no two entries write the same header or body field, else the clash.</summary>
    public static string? CheckPlacementClash(IEnumerable<CredentialPlacement> placements)
    {
        var clash = placements
            .GroupBy(p => (p.Location, Name: p.Name.Trim().ToLowerInvariant()))
            .FirstOrDefault(g => g.Count() > 1);
        return clash is null ? null
            : $"Two credentials would write the same {(clash.Key.Location == CredentialPlacementLocation.Header ? "header" : "body field")} '{clash.First().Name.Trim()}'";
    }
}

/// <summary>One credential attached to a route, and where it is sent.</summary>
public sealed class RouteCredential
{
    public Guid CredentialId { get; set; }
    public CredentialPlacement Placement { get; set; } = CredentialPlacement.BearerHeader();
}
