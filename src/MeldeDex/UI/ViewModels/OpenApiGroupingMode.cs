namespace MeldeDex.UI.ViewModels;

/// <summary>How the OpenAPI operation picker buckets its rows.</summary>
public enum OpenApiGroupingMode
{
    /// <summary>
    /// Same order as GroupingOptions, whose first entry, Tag, is the starting grouping.
    /// </summary>
    Tag,
    PathSegment,
    Method,
    None,
}
