using MeldeDex.Core.Models;

namespace MeldeDex.Core.Filters;

/// <summary>Whether a text is embedded as a stored example or as the text to judge.</summary>
public enum EmbeddingRole { Text, Query }

/// <summary>Turns texts into vectors (normalised, so a dot product is the cosine).</summary>
public interface IEmbeddingClient
{
    /// <summary>
    /// Returns one vector per text, in the order given. The service reads the result by position,
    /// so the deny and allow vectors line up with the texts it sent.
    /// </summary>
    Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, EmbeddingRole role, CancellationToken cancellationToken = default);
}

/// <summary>A span an entity model labelled.</summary>
public sealed record EntityMatch(string Label, string Text, int Start, int End, double Score);

/// <summary>Finds spans of the given labels scoring at or above the threshold.</summary>
public delegate Task<IReadOnlyList<EntityMatch>> EntityFinder(string text, IReadOnlyList<string> labels, double threshold);

/// <summary>The probability, per statement, that it holds for the call.</summary>
public delegate Task<double[]> DecisionScorer(string call, IReadOnlyList<string> statements);

/// <summary>Hands the filter steps the model behind a record.</summary>
public interface IFilterModels
{
    IEmbeddingClient Get(EmbeddingProviderRecord provider);
    EntityFinder GetEntityModel(EntityModelRecord record);
    /// <summary>
    /// The scorer's array is read by statement position, so it must hold one probability per
    /// statement, in order.
    /// </summary>
    DecisionScorer GetDecisionModel(DecisionModelRecord record);
}
