// STAND-IN, not a real service: a small MCP server (built on ModelContextProtocol.AspNetCore) for
// trying MCP funnel sources on this machine. Streamable HTTP at /mcp, legacy SSE at /mcp/sse.
// Tools: echo, add, word_count, utc_now; resource standin://notes/readme; prompt summarize.
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace MeldeDex.Stubs;

public static class McpStandIn
{
    public static void AddMcpStandIn(this IServiceCollection s) =>
        s.AddMcpServer(o => o.ServerInfo = new() { Name = "MeldeDex MCP stand-in", Version = "1.0" })
            .WithHttpTransport(o => { o.Stateless = false; o.EnableLegacySse = true; })
            .WithTools<StandInTools>()
            .WithResources<StandInResources>()
            .WithPrompts<StandInPrompts>();

    public static void MapMcpStandIn(this WebApplication app) => app.MapMcp("/mcp");

    [McpServerToolType]
    public sealed class StandInTools
    {
        [McpServerTool(Name = "echo"), Description("Returns the text it is given.")]
        public static string Echo([Description("Any text")] string text) => text;

        [McpServerTool(Name = "add"), Description("Adds two numbers.")]
        public static double Add(double a, double b) => a + b;

        [McpServerTool(Name = "word_count"), Description("Counts the words of a text.")]
        public static int WordCount(string text) =>
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

        [McpServerTool(Name = "utc_now"), Description("The current time in UTC, ISO 8601.")]
        public static string UtcNow() => DateTimeOffset.UtcNow.ToString("O");
    }

    [McpServerResourceType]
    public sealed class StandInResources
    {
        [McpServerResource(UriTemplate = "standin://notes/readme", Name = "readme", MimeType = "text/plain"),
         Description("What this server is.")]
        public static string Readme() => "This is MeldeDex's MCP stand-in: a local test server with four tools, this resource and one prompt.";
    }

    [McpServerPromptType]
    public sealed class StandInPrompts
    {
        [McpServerPrompt(Name = "summarize"), Description("Asks for a short summary of a text.")]
        public static string Summarize([Description("The text to summarize")] string text) =>
            $"Summarize the following in at most three sentences:\n\n{text}";
    }
}
