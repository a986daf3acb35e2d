/*
 * Pairs each grouping mode with the label shown in the picker.
 */
namespace MeldeDex.UI.ViewModels;

public sealed record OpenApiGroupingOption(
    OpenApiGroupingMode Mode,
    string Label
);
