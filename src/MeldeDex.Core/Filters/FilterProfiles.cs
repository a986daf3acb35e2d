using MeldeDex.Core.Models;

namespace MeldeDex.Core.Filters;

/// <summary>Who points at a filter profile.</summary>
public static class FilterProfiles
{
    /// <summary>"route 'x'", "funnel 'y'", "bridge 'z'", "funnel source 's'" for everything using the
    /// profile — a funnel source as its own profile in a funnel, or through the route or bridge it reaches its server by.</summary>
    public static List<string> UsersOf(ConfigStore store, Guid profileId)
    {
        // Routes and bridges are collected first so the last entry can list funnel sources that
        // reach their server through one of them.
        var routes = store.Routes.Where(r => r.FilterProfileId == profileId).ToList();
        var bridges = store.ApiBridges.Where(b => b.FilterProfileId == profileId).ToList();
        // A source can appear more than once: once for each funnel whose entry names the profile,
        // and again through its route or bridge.
        return
        [
            ..routes.Select(r => $"route '{r.Name}'"),
            ..store.McpFunnels.Where(f => f.FilterProfileId == profileId).Select(f => $"funnel '{f.Name}'"),
            ..store.McpFunnels.SelectMany(f => f.Sources.Where(s => s.FilterProfileId == profileId).Select(s =>
                $"funnel source '{store.McpSources.FirstOrDefault(m => m.Id == s.SourceId)?.Name ?? "(removed)"}' in '{f.Name}'")),
            ..bridges.Select(b => $"bridge '{b.Name}'"),
            ..store.McpSources.Where(s => routes.Any(r => r.Id == s.RouteId) || bridges.Any(b => b.Id == s.BridgeId))
                .Select(s => $"funnel source '{s.Name}'"),
        ];
    }
}
