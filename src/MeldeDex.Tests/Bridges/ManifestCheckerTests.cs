using System.Text.Json.Nodes;
using MeldeDex.Core.Bridges;
using MeldeDex.UI.ViewModels;
using Xunit;

namespace MeldeDex.Tests.Bridges;

public sealed class ManifestCheckerTests
{
    /// <summary>
    /// A minimal valid tool: its path uses {id}, which inputSchema declares. `extra` goes in raw
    /// before the closing brace, so it must begin with a comma.
    /// </summary>
    private static string Tool(string name, string extra = "") =>
        $$"""{ "name": "{{name}}", "inputSchema": { "type": "object", "properties": { "id": { "type": "string" } } }, "request": { "method": "GET", "path": "/x/{id}" }{{extra}} }""";

    [Fact]
    public void Sample_UsesEveryPartOfTheFormat()
    {
        var check = BridgeManifestReader.Check(BridgeManifestReader.SampleJson);
        Assert.True(check.IsValid, check.Error);
        var m = check.Manifest!;
        Assert.Contains(m.Tools, t => t.VariantBy is not null && t.Variants.Count > 1);
        Assert.Contains(m.Tools, t => t.Request is { Body: not null });
        Assert.NotEmpty(m.Prompts);
        Assert.NotEmpty(m.Skills);
        Assert.NotEmpty(m.Instructions);
        // The tools keep the order they have in the sample.
        Assert.Equal(["get_issue", "create_issue", "search"], m.Tools.Select(t => t.Name));
        Assert.Equal("triage_issue", m.Prompts.Single().Name);
    }

    /// <summary>
    /// Each expected text is matched as a substring of Status. Errors name the place, such as
    /// tools[0] ("a"), and the "uses {id}" case has a path parameter the schema does not declare.
    /// </summary>
    [Theory]
    [InlineData("{ \"tools\": [ }", "Line 1, column")]
    [InlineData("{ \"tools\": [], \"tool\": [] }", "manifest.tool: unknown field")]
    [InlineData("{ \"tools\": [] }", "serves nothing")]
    [InlineData("{ \"tools\": [ { \"name\": \"a b\" } ] }", "tools[0].name")]
    [InlineData("{ \"tools\": [ { \"name\": \"a\", \"inputSchema\": { \"type\": \"object\" }, \"request\": { \"method\": \"GET\", \"path\": \"/u/{id}\" } } ] }", "tools[0] (\"a\").request.path: uses {id}")]
    [InlineData("{ \"tools\": [ { \"name\": \"a\", \"inputSchema\": { \"type\": \"object\" }, \"request\": { \"method\": \"FETCH\", \"path\": \"/\" } } ] }", ".request.method")]
    [InlineData("{ \"tools\": [ { \"name\": \"a\", \"inputSchema\": { \"type\": \"object\" } } ] }", "exactly one")]
    [InlineData("{ \"prompts\": [ { \"name\": \"p\" } ] }", "prompts[0] (\"p\"): needs a \"template\"")]
    public void Check_SaysWhatIsWrongAndWhere(string json, string expected)
    {
        var check = BridgeManifestReader.Check(json);
        Assert.False(check.IsValid);
        Assert.Contains(expected, check.Status);
    }

    [Fact]
    public void Check_RefusesDuplicateNamesAndVariantsThatDoNotMatchTheEnum()
    {
        // Two tools with the same name are refused, even when they are otherwise identical.
        Assert.Contains("\"a\" is used twice", BridgeManifestReader.Check($$"""{ "tools": [ {{Tool("a")}}, {{Tool("a")}} ] }""").Status);
        var variants = """
            { "tools": [ { "name": "s", "variantBy": "kind",
              "inputSchema": { "type": "object", "properties": { "kind": { "type": "string", "enum": ["a", "b"] } } },
              "variants": { "a": { "method": "GET", "path": "/a" }, "c": { "method": "GET", "path": "/c" } } } ] }
            """;
        // The variants must cover every enum value of the variantBy property. "b" has none, and
        // the extra "c" does not count for it.
        Assert.Contains("tools[0] (\"s\").variants: no variant for \"b\"", BridgeManifestReader.Check(variants).Status);
    }

    [Fact]
    public void Check_RefusesOver64ToolsAndOverTheSizeCap()
    {
        // 65 tools is one over the cap of 64.
        var tools = string.Join(",", Enumerable.Range(0, 65).Select(i => Tool($"t{i}")));
        Assert.Contains("65 tools, over the cap of 64", BridgeManifestReader.Check($"{{ \"tools\": [ {tools} ] }}").Status);
        // The instructions alone are MaxBytes characters, and the rest of the JSON pushes the
        // document over the size cap.
        var big = $$"""{ "instructions": "{{new string('x', BridgeManifestReader.MaxBytes)}}", "tools": [ {{Tool("a")}} ] }""";
        Assert.StartsWith("Refused", BridgeManifestReader.Check(big).Status);
    }

    [Fact]
    public void OpenApi_ReadsYamlAndDraftsACheckedManifest()
    {
        var import = OpenApiImporter.Read(FakeDialogs.ShopYaml);
        Assert.Equal(6, import.Operations.Count);
        var draft = OpenApiImporter.Draft(import, import.Operations);
        var check = BridgeManifestReader.Check(draft.Json);
        Assert.True(check.IsValid, check.Error);
        var getOrder = check.Manifest!.Tools.Single(t => t.Name == "getOrder");
        // A path parameter such as orderId becomes required in the drafted input schema.
        Assert.Contains("orderId", getOrder.InputSchema["required"]!.AsArray().Select(n => (string?)n));
        // A request body is drafted as the "{body}" placeholder, and a query parameter as a
        // placeholder of its own name.
        Assert.Equal("{body}", (string?)check.Manifest.Tools.Single(t => t.Name == "createUser").Request!.Body);
        Assert.Equal("{user}", (string?)check.Manifest.Tools.Single(t => t.Name == "listOrders").Request!.Query!["user"]);
    }

    [Fact]
    public void OpenApi_SwaggerJsonOverTheToolCapIsDroppedFromTheEnd()
    {
        var paths = new JsonObject();
        // 70 operations against a cap of 64: the draft keeps op0 to op63 and drops the last 6.
        for (var i = 0; i < 70; i++)
            paths[$"/r{i}"] = JsonNode.Parse($$"""{ "get": { "operationId": "op{{i}}", "responses": { "200": { "description": "ok" } } } }""");
        var doc = new JsonObject { ["swagger"] = "2.0", ["info"] = new JsonObject { ["title"] = "S", ["version"] = "1" }, ["paths"] = paths };
        var import = OpenApiImporter.Read(doc.ToJsonString());
        var picker = new OpenApiOperationPickerViewModel(import.Operations);
        Assert.True(picker.IsOverToolCap);
        var draft = OpenApiImporter.Draft(import, picker.SelectedOperations);
        Assert.Equal((64, 6), (draft.Tools, draft.Dropped));
        Assert.Equal("op63", BridgeManifestReader.Check(draft.Json).Manifest!.Tools[^1].Name);
    }

    /// <summary>
    /// Both a truncated document and whitespace alone must raise FormatException rather than yield
    /// an empty import.
    /// </summary>
    [Theory]
    [InlineData("{ \"hello\": ")]
    [InlineData(" ")]
    public void OpenApi_NotADocumentIsAnError(string text) =>
        Assert.Throws<FormatException>(() => OpenApiImporter.Read(text));
}
