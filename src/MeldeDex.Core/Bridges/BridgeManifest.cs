/*
 * Turns manifest JSON text into checked records of the tools, prompts and skills a bridge serves,
 * or into one message saying what is wrong and where. Check guards size and JSON syntax first,
 * then Read walks the tree through ReadTool, ReadRequest and ReadText, which rely on the Obj, Arr
 * and Str helpers for shape checks. Each broken rule throws the private ManifestException, whose
 * Where path Check turns into the error text, so reading stops at the first problem found.
 * ManifestCheck wraps the outcome and renders a status line and a one-line-per-item preview from
 * it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeldeDex.Core.Bridges;

/// <summary>The HTTP request a tool call becomes, relative to the bridge's route. "{arg}" in the path,
/// a query or header value is replaced by that argument; a body string that is exactly "{arg}" is
/// replaced by the argument's JSON value.</summary>
public sealed record BridgeRequest(string Method, string Path, JsonObject? Query, JsonObject? Headers, JsonNode? Body);

/// <summary>One tool: its argument schema and either one request, or variants keyed by the
/// values of the argument <see cref="VariantBy"/> names.</summary>
public sealed record BridgeTool(
    string Name, string Description, JsonObject InputSchema, BridgeRequest? Request,
    string? VariantBy, IReadOnlyDictionary<string, BridgeRequest> Variants);

/// <summary>A prompt (served as an MCP prompt) or a skill (a markdown document served as an MCP resource).</summary>
public sealed record BridgeText(string Name, string Description, string Text);

/// <summary>A checked manifest.</summary>
public sealed record BridgeManifest(
    string Name, string Instructions, IReadOnlyList<BridgeTool> Tools,
    IReadOnlyList<BridgeText> Prompts, IReadOnlyList<BridgeText> Skills, int Bytes);

/// <summary>The result of <see cref="BridgeManifestReader.Check"/>: the manifest, or what is wrong and where.</summary>
public sealed record ManifestCheck(BridgeManifest? Manifest, string? Error)
{
    /// <summary>
    /// A check is valid exactly when a manifest was built; Error is then null, and the reverse
    /// holds on failure.
    /// </summary>
    public bool IsValid => Manifest is not null;

    /// <summary>What is wrong and where, or what it would serve.</summary>
    public string Status => Manifest is not { } m
        ? Error ?? ""
        : $"Valid — would serve {Count(m.Tools.Count, "tool")}, {Count(m.Prompts.Count, "prompt")} and {Count(m.Skills.Count, "skill")} " +
          $"({m.Bytes / 1024.0:0.#} KB of {BridgeManifestReader.MaxBytes / 1024} KB).";

    /// <summary>One line per tool, prompt and skill ("What this would serve").</summary>
    public IReadOnlyList<string> Preview => Manifest is not { } m ? [] :
    [
        .. m.Tools.Select(t => t.Request is { } r
            ? $"tool    {t.Name} — {r.Method} {r.Path}"
            : $"tool    {t.Name} — by {t.VariantBy}: " + string.Join(", ", t.Variants.Select(v => $"{v.Key} → {v.Value.Method} {v.Value.Path}"))),
        .. m.Prompts.Select(p => $"prompt  {p.Name}"),
        .. m.Skills.Select(s => $"skill   {s.Name}"),
        .. m.Instructions.Length > 0 ? [$"instructions ({m.Instructions.Length} characters)"] : Array.Empty<string>(),
    ];

    /// <summary>
    /// Plain English plural by appending "s": Count(1, "tool") gives "1 tool", Count(0, "skill")
    /// gives "0 skills" and Count(3, "prompt") gives "3 prompts".
    /// </summary>
    public static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}

/// <summary>Reads and checks bridge manifests, and holds the sample shipped with the program.</summary>
public static partial class BridgeManifestReader
{
    /// <summary>
    /// Enforced by Read and also used by OpenApiImporter.Draft, so an imported draft never carries
    /// more tools than the reader accepts.
    /// </summary>
    public const int MaxTools = 64;
    /// <summary>
    /// 262,144 bytes, measured as the UTF-8 length of the whole text. Status shows a 3,584-byte
    /// manifest as "3.5 KB of 256 KB".
    /// </summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>
    /// Compared after ToUpperInvariant, so "get" or "Post" in a manifest pass and are stored
    /// upper-cased.
    /// </summary>
    private static readonly string[] Methods = ["GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS"];

    /// <summary>The sample manifest (embedded resource Bridges/sample-manifest.json).</summary>
    public static string SampleJson { get; } = ReadSample();

    /// <summary>Checks a manifest: over <see cref="MaxBytes"/> or <see cref="MaxTools"/> is refused.</summary>
    public static ManifestCheck Check(string? json)
    {
        // Null, empty and whitespace-only text all get the same hint instead of a JSON parse
        // error.
        if (string.IsNullOrWhiteSpace(json))
            return new(null, "Empty — load the sample, import a file or an OpenAPI document, or write a manifest.");
        // The cap counts UTF-8 bytes, not characters, so non-ASCII text uses it up faster; the
        // count is also carried into the manifest for Status.
        var bytes = Encoding.UTF8.GetByteCount(json);
        if (bytes > MaxBytes)
            return new(null, $"Refused: the manifest is {bytes / 1024.0:0.#} KB, over the {MaxBytes / 1024} KB cap.");
        JsonNode? root;
        try
        {
            // JsonNode.Parse turns the literal "null" into a null root, which Obj then reports as
            // "manifest: must be a JSON object".
            root = JsonNode.Parse(json);
        }
        catch (JsonException ex)
        {
            // System.Text.Json appends " Path: … | LineNumber: … | BytePositionInLine: …" to its
            // messages; both splits keep only the reason in front of that suffix.
            var reason = ex.Message.Split(" LineNumber:")[0].Split(" Path:")[0];
            // LineNumber and BytePositionInLine are zero-based, hence the +1; the column counts
            // bytes, so it can run ahead of the visible column on lines with non-ASCII text.
            return new(null, $"Line {ex.LineNumber + 1}, column {ex.BytePositionInLine + 1}: not valid JSON — {reason}");
        }
        try
        {
            // Only ManifestException is caught here; any other exception from Read propagates to
            // the caller.
            return new(Read(root, bytes), null);
        }
        catch (ManifestException ex)
        {
            return new(null, $"{ex.Where}: {ex.Message}");
        }
    }

    private static BridgeManifest Read(JsonNode? node, int bytes)
    {
        // Unknown top-level fields are refused, so a misspelt "tool" fails instead of being
        // ignored.
        var root = Obj(node, "manifest", "name", "instructions", "tools", "prompts", "skills");
        var tools = Arr(root["tools"], "tools");
        // The cap is checked before any tool is read, so an oversized list is refused without
        // per-tool errors.
        if (tools.Count > MaxTools)
            throw new ManifestException("tools", $"{tools.Count} tools, over the cap of {MaxTools} — split the API over two bridges");
        // Tools, then prompts, then skills are read in full before names are compared, so a shape
        // error always wins over a duplicate name.
        var toolList = tools.Select((t, i) => ReadTool(t, $"tools[{i}]")).ToList();
        var prompts = Arr(root["prompts"], "prompts").Select((p, i) => ReadText(p, $"prompts[{i}]", "template")).ToList();
        var skills = Arr(root["skills"], "skills").Select((s, i) => ReadText(s, $"skills[{i}]", "markdown")).ToList();
        // Names need only be unique within their own kind; a tool and a prompt may share a name.
        Unique(toolList.Select(t => t.Name), "tools");
        Unique(prompts.Select(p => p.Name), "prompts");
        Unique(skills.Select(s => s.Name), "skills");
        // Missing arrays read as empty, so "{}" passes every shape check and is refused here.
        if (toolList.Count + prompts.Count + skills.Count == 0)
            throw new ManifestException("manifest", "serves nothing — add at least one tool, prompt or skill");
        // Name and instructions are optional and default to empty strings; Preview hides
        // instructions when empty.
        return new(Str(root["name"], "name") ?? "", Str(root["instructions"], "instructions") ?? "", toolList, prompts, skills, bytes);
    }

    /// <summary>
    /// Builds one tool with either a single request or variants keyed by enum values. The where
    /// path grows with each nested field so every error names its exact spot.
    /// </summary>
    private static BridgeTool ReadTool(JsonNode? node, string where)
    {
        var tool = Obj(node, where, "name", "description", "inputSchema", "request", "variantBy", "variants");
        var name = Name(tool, where);
        where = $"{where} (\"{name}\")";
        // Only these schema keywords are accepted at the top level; the properties object itself
        // is checked with no allowed list, so any property names pass.
        var schema = Obj(tool["inputSchema"] ?? throw new ManifestException(where, "needs an \"inputSchema\" (the JSON Schema of its arguments)"),
            $"{where}.inputSchema", "type", "properties", "required", "description", "additionalProperties", "$schema");
        // A missing type reads as null, which is not "object", so the type is required as well as
        // constrained.
        if (Str(schema["type"], $"{where}.inputSchema.type") != "object")
            throw new ManifestException($"{where}.inputSchema.type", "must be \"object\"");
        // An absent properties object becomes an empty one, which then makes any required entry or
        // placeholder fail to resolve.
        var properties = schema["properties"] is null ? new JsonObject() : Obj(schema["properties"], $"{where}.inputSchema.properties");
        // Each required entry must be a string naming a declared property; for example "required":
        // ["id"] with no "id" property fails at required[0].
        foreach (var (required, i) in Arr(schema["required"], $"{where}.inputSchema.required").Select((r, i) => (r, i)))
            if (Str(required, $"{where}.inputSchema.required[{i}]") is not { } r || !properties.ContainsKey(r))
                throw new ManifestException($"{where}.inputSchema.required[{i}]", "names no property of the schema");

        // Read before the exclusivity test so a non-string variantBy is reported as "must be a
        // string" first.
        var variantBy = Str(tool["variantBy"], $"{where}.variantBy");
        // "is not null" binds tighter than "==", so this throws when request is present together
        // with variantBy or variants, or when all three are absent.
        if (tool["request"] is not null == (variantBy is not null || tool["variants"] is not null))
            throw new ManifestException(where, "needs either \"request\", or \"variantBy\" with \"variants\" — exactly one of them");
        // With no variantBy, variants is necessarily absent too, and the tool carries one request
        // plus an empty variant map.
        if (variantBy is null)
            return new(name, Str(tool["description"], $"{where}.description") ?? "", schema,
                ReadRequest(tool["request"], $"{where}.request", properties), null, new Dictionary<string, BridgeRequest>());

        // The indexer yields null for a missing property, so an undeclared name, a non-object
        // property and a property without an enum array all fail here.
        if (properties[variantBy] is not JsonObject choice || choice["enum"] is not JsonArray values)
            throw new ManifestException($"{where}.variantBy", $"names \"{variantBy}\", which must be a property of inputSchema with an \"enum\" of the variants");
        var variantsObj = Obj(tool["variants"] ?? throw new ManifestException(where, "has \"variantBy\" but no \"variants\""), $"{where}.variants");
        // Enum values are compared as their text; a null entry becomes the empty string and so
        // needs a variant keyed "".
        var enumValues = values.Select(v => v?.ToString() ?? "").ToList();
        // Every enum value needs a variant, and the loop throws at the first one missing.
        foreach (var missing in enumValues.Where(v => !variantsObj.ContainsKey(v)))
            throw new ManifestException($"{where}.variants", $"no variant for \"{missing}\", which the enum of \"{variantBy}\" offers");
        var variants = new Dictionary<string, BridgeRequest>();
        // The reverse check: a variant key outside the enum could never be selected, so it is
        // refused rather than silently kept.
        foreach (var (key, value) in variantsObj)
        {
            if (!enumValues.Contains(key))
                throw new ManifestException($"{where}.variants.{key}", $"is not in the enum of \"{variantBy}\" — the model could never choose it");
            variants[key] = ReadRequest(value, $"{where}.variants.{key}", properties);
        }
        return new(name, Str(tool["description"], $"{where}.description") ?? "", schema, null, variantBy, variants);
    }

    /// <summary>
    /// Checks one HTTP request and every placeholder in its path, query and header values against
    /// the tool's schema properties.
    /// </summary>
    private static BridgeRequest ReadRequest(JsonNode? node, string where, JsonObject properties)
    {
        var request = Obj(node, where, "method", "path", "query", "headers", "body");
        var method = Str(request["method"], $"{where}.method")?.ToUpperInvariant();
        if (method is null || !Methods.Contains(method))
            throw new ManifestException($"{where}.method", $"must be one of {string.Join(", ", Methods)}");
        var path = Str(request["path"], $"{where}.path");
        // Only a leading slash is required; the path may still hold placeholders, such as
        // "/users/{id}".
        if (path is null || !path.StartsWith('/'))
            throw new ManifestException($"{where}.path", "must start with \"/\" (it is relative to the route's prefix)");
        var query = request["query"] is null ? null : Obj(request["query"], $"{where}.query");
        var headers = request["headers"] is null ? null : Obj(request["headers"], $"{where}.headers");
        var templates = new List<(string Where, string? Text)> { ($"{where}.path", path) };
        // Query and header values go through Str, so each must be a string; a number such as
        // "limit": 10 is refused as "must be a string".
        foreach (var (part, values) in new[] { ("query", query), ("headers", headers) })
            foreach (var (key, value) in values ?? new JsonObject())
                templates.Add(($"{where}.{part}.{key}", Str(value, $"{where}.{part}.{key}")));
        // Every {name} in the path, query and header templates must be a schema property;
        // "/users/{userId}" with only "id" declared fails at .path.
        foreach (var (at, text) in templates)
            foreach (Match m in Placeholder().Matches(text ?? ""))
                if (!properties.ContainsKey(m.Groups[1].Value))
                    throw new ManifestException(at, $"uses {{{m.Groups[1].Value}}}, which is no property of inputSchema");
        // The body is cloned because a JsonNode may belong to only one parent; the clone detaches
        // it from the parsed document.
        return new(method, path, query, headers, request["body"]?.DeepClone());
    }

    /// <summary>
    /// Shared by prompts and skills; textField is "template" or "markdown", so each kind accepts
    /// only its own text key.
    /// </summary>
    private static BridgeText ReadText(JsonNode? node, string where, string textField)
    {
        var obj = Obj(node, where, "name", "description", textField);
        var name = Name(obj, where);
        var text = Str(obj[textField], $"{where}.{textField}");
        // Whitespace-only text counts as missing, like an absent field.
        if (string.IsNullOrWhiteSpace(text))
            throw new ManifestException($"{where} (\"{name}\")", $"needs a \"{textField}\"");
        return new(name, Str(obj["description"], $"{where}.description") ?? "", text);
    }

    private static string Name(JsonObject obj, string where)
    {
        var name = Str(obj["name"], $"{where}.name");
        // ValidName allows 1 to 64 ASCII letters, digits, '_', '-' and '.'; a name with a space or
        // 65 characters fails.
        if (name is null || !ValidName().IsMatch(name))
            throw new ManifestException($"{where}.name", "needs a name of 1-64 letters, digits, '_', '-' or '.'");
        return name;
    }

    private static void Unique(IEnumerable<string> names, string where)
    {
        // Grouping uses the default string comparer, so names differing only in case, such as
        // "list" and "List", count as different.
        var twice = names.GroupBy(n => n).FirstOrDefault(g => g.Count() > 1);
        if (twice is not null)
            throw new ManifestException(where, $"the name \"{twice.Key}\" is used twice");
    }

    /// <summary>
    /// With no allowed list any field is accepted; with one, the first unknown key is reported at
    /// where.key together with the allowed set.
    /// </summary>
    private static JsonObject Obj(JsonNode? node, string where, params string[] allowed)
    {
        if (node is not JsonObject obj)
            throw new ManifestException(where, "must be a JSON object");
        var unknown = allowed.Length == 0 ? null : obj.Select(p => p.Key).FirstOrDefault(k => !allowed.Contains(k));
        if (unknown is not null)
            throw new ManifestException($"{where}.{unknown}", $"unknown field — expected one of {string.Join(", ", allowed)}");
        return obj;
    }

    /// <summary>
    /// A missing array reads as empty, so tools, prompts, skills and required are all optional.
    /// </summary>
    private static JsonArray Arr(JsonNode? node, string where) => node switch
    {
        null => [],
        JsonArray array => array,
        _ => throw new ManifestException(where, "must be a JSON array"),
    };

    /// <summary>
    /// Absent or JSON null gives null; a number, boolean, object or array throws, because
    /// TryGetValue of string succeeds only for string values.
    /// </summary>
    private static string? Str(JsonNode? node, string where) => node switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out string? s) => s,
        _ => throw new ManifestException(where, "must be a string"),
    };

    /// <summary>
    /// Runs once, when SampleJson's static initializer runs; a missing resource therefore surfaces
    /// as a type initialization failure on first use of this class.
    /// </summary>
    private static string ReadSample()
    {
        using var stream = typeof(BridgeManifestReader).Assembly.GetManifestResourceStream("MeldeDex.Core.Bridges.sample-manifest.json")
            ?? throw new InvalidOperationException("The sample manifest is missing from MeldeDex.Core");
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// Captures the name between single braces: "/users/{id}/posts/{postId}" yields "id" and
    /// "postId"; "{}" matches nothing.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"^[A-Za-z0-9_.\-]{1,64}$")]
    private static partial Regex ValidName();

    /// <summary>
    /// Private to this class; carries the JSON location separately so Check can print "where:
    /// message".
    /// </summary>
    private sealed class ManifestException(string where, string message) : Exception(message)
    {
        public string Where { get; } = where;
    }
}
