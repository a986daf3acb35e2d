namespace MeldeDex.UI.ViewModels;

/// <summary>A credential a model's requests carry; <see cref="Id"/> null is "(none)".</summary>
public sealed record CredentialChoice(Guid? Id, string Label)
{
    /// <summary>
    /// The label is returned so a list without a template shows it.
    /// </summary>
    public override string ToString() => Label;
}
