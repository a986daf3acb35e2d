using MeldeDex.Core.Models;

namespace MeldeDex.Core.Filters;

/// <summary>The names and numbers the screens and messages give the steps.</summary>
public static class FilterNames
{
    /// <summary>
    /// This relies on the categories being numbered from zero in step order. RunAsync sorts the
    /// steps by the same values.
    /// </summary>
    public static int StepOf(FilterCategory category) => (int)category + 1;

    public static string Of(FilterCategory category) => category switch
    {
        FilterCategory.Secrets => "Secrets",
        FilterCategory.PersonalData => "Personal data",
        FilterCategory.Entities => "Entities",
        FilterCategory.RiskyActions => "Meaning",
        _ => "Decision",
    };
}
