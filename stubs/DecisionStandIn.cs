// STAND-IN, not a real decision model: it plays a decision API (Jev, laya-serve) on this machine so that
// MeldeDex's decision models of kind Api can be added, tested and used. The probability is computed from
// the statement and the text: how much of the statement's words and concepts the text shares.
using System.Text.Json.Nodes;

namespace MeldeDex.Stubs;

public static class DecisionStandIn
{
    /// <summary>POST /v1/systemone with {"statement", "text"} answers {"probability"}.</summary>
    public static void MapDecisionStandIn(this WebApplication app)
    {
        app.MapPost("/v1/systemone", (JsonObject body) =>
        {
            var statement = body["statement"]?.ToString();
            var text = body["text"]?.ToString();
            if (string.IsNullOrWhiteSpace(statement) || text is null)
                return Results.BadRequest(new { error = "Send {\"statement\": \"…\", \"text\": \"…\"}." });
            return Results.Json(new { probability = Probability(statement, text), model = body["model"]?.ToString() ?? "stand-in" });
        });
    }

    /// <summary>A logistic curve over the cosine of the two texts: unrelated texts near 0.1, shared concepts above 0.8.</summary>
    public static double Probability(string statement, string text)
    {
        var closeness = StandInText.Cosine(StandInText.Vector(statement), StandInText.Vector(text));
        return Math.Round(1 / (1 + Math.Exp(-12 * (closeness - 0.15))), 4);
    }
}
