/*
 * Reads an OpenAPI or Swagger document, in JSON or YAML, and turns each of its operations into a
 * ready-built manifest tool, then assembles chosen tools into manifest text. Read parses the
 * document, gives each operation a unique tool name and builds its tool with BuildTool, which
 * inlines parameter and body schemas through Schema. Draft later clones the tools of the chosen
 * operations in order and trims the list until it fits the manifest reader's tool and byte caps.
 * The drafted JSON is written with the same serializer options that OpenApiOperationSummary uses
 * for its size estimate.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Reader;
using Microsoft.OpenApi.YamlReader;

namespace MeldeDex.Core.Bridges;

/// <summary>An OpenAPI document read for drafting: its title and every operation.</summary>
public sealed record OpenApiImport(string Title, string Description, IReadOnlyList<OpenApiOperationSummary> Operations);

/// <summary>A manifest drafted from ticked operations; <see cref="Dropped"/> were past a cap.</summary>
public sealed record OpenApiDraft(string Json, int Tools, int Dropped);

/// <summary>Reads OpenAPI 3.0/3.1 and Swagger 2.0 documents (JSON or YAML) and drafts manifests from their operations.</summary>
public static class OpenApiImporter
{
    internal static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Bounds recursion in Schema, so self-referencing schemas end after six nested levels.
    /// </summary>
    private const int MaxSchemaDepth = 6;

    /// <summary>Reads a document; throws <see cref="FormatException"/> saying what is wrong when it is no OpenAPI document.</summary>
    public static OpenApiImport Read(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("Not an OpenAPI document: the file is empty");
        // Adding the YAML reader lets Parse accept YAML as well as JSON.
        var settings = new OpenApiReaderSettings();
        settings.AddYamlReader();
        ReadResult result;
        try
        {
            // A null format lets the reader detect JSON or YAML from the text.
            result = OpenApiDocument.Parse(text, null, settings);
        }
        catch (Exception ex) when (ex is OpenApiException or OpenApiUnsupportedSpecVersionException)
        {
            throw new FormatException("Not an OpenAPI document: " + ex.Message, ex);
        }
        var errors = result.Diagnostic?.Errors ?? [];
        // A document that yields paths is accepted even with diagnostic errors; it is refused when
        // nothing was read, or when there are errors and no paths. At most three errors are
        // quoted.
        if (result.Document is not { } doc || (doc.Paths is not { Count: > 0 } && errors.Count > 0))
            throw new FormatException("Not an OpenAPI document: " + (errors.Count > 0 ? string.Join("; ", errors.Take(3).Select(e => e.ToString())) : "nothing could be read"));

        var operations = new List<OpenApiOperationSummary>();
        // Case-insensitive, so operationIds "getUser" and "GetUser" become "getUser" and
        // "GetUser_2", which keeps names distinct however they are compared later.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, item) in doc.Paths ?? [])
            foreach (var (method, operation) in item.Operations ?? [])
            {
                var verb = method.Method.ToUpperInvariant();
                // Names are taken in document order, so an earlier operation keeps the plain name
                // and later clashes get the numbered suffix.
                var name = UniqueName(ToolName(operation.OperationId, verb, path), names);
                var tags = operation.Tags?.Select(t => t.Name ?? "").Where(t => t.Length > 0).ToList() ?? [];
                // The summary is preferred; the description is the fallback, and an empty result
                // makes BuildTool describe the tool as "METHOD path".
                var summary = operation.Summary ?? operation.Description ?? "";
                // The tool is built now, once per operation, so Draft and the size estimate only
                // clone or serialize it.
                operations.Add(new(verb, path, operation.OperationId ?? "", summary, tags,
                    BuildTool(name, verb, path, summary, item.Parameters, operation)));
            }
        // A document with paths but no operations on them is refused here rather than drafting an
        // empty manifest.
        if (operations.Count == 0)
            throw new FormatException("The OpenAPI document has no operations to import");
        return new(doc.Info?.Title ?? "Imported API", doc.Info?.Description ?? "", operations);
    }

    /// <summary>A manifest of <paramref name="selected"/> (in order); past <see cref="BridgeManifestReader.MaxTools"/>
    /// tools or <see cref="BridgeManifestReader.MaxBytes"/>, the rest is dropped from the end.</summary>
    public static OpenApiDraft Draft(OpenApiImport import, IEnumerable<OpenApiOperationSummary> selected)
    {
        // The selection is enumerated once, keeping its order, since it is counted again for
        // Dropped.
        var list = selected.ToList();
        var manifest = new JsonObject
        {
            ["name"] = import.Title,
            ["instructions"] = Trim($"Tools drafted from the OpenAPI document \"{import.Title}\". {import.Description}".Trim(), 2000),
        };
        var tools = new JsonArray();
        foreach (var operation in list.Take(BridgeManifestReader.MaxTools))
            tools.Add(operation.Tool.DeepClone());
        manifest["tools"] = tools;
        var json = manifest.ToJsonString(Indented);
        // Serializes again after each removal until the text fits MaxBytes, dropping from the end
        // so the earliest chosen operations survive.
        while (Encoding.UTF8.GetByteCount(json) > BridgeManifestReader.MaxBytes && tools.Count > 0)
        {
            tools.RemoveAt(tools.Count - 1);
            json = manifest.ToJsonString(Indented);
        }
        // Dropped counts both cuts: with 70 chosen, 64 taken and 2 removed for size, Tools is 62
        // and Dropped is 8.
        return new(json, tools.Count, list.Count - tools.Count);
    }

    private static JsonObject BuildTool(string name, string method, string path, string summary,
        IList<IOpenApiParameter>? pathParameters, OpenApiOperation operation)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        var query = new JsonObject();
        var headers = new JsonObject();
        // Operation parameters come first, so DistinctBy keeps them over path-item parameters with
        // the same name and location; cookie parameters are left out.
        var parameters = (operation.Parameters ?? []).Concat(pathParameters ?? [])
            .Where(p => p.Name is not null && p.In is ParameterLocation.Path or ParameterLocation.Query or ParameterLocation.Header)
            .DistinctBy(p => (p.Name, p.In));
        foreach (var parameter in parameters)
        {
            // One argument per name: if "id" is both a path and a query parameter, the first seen
            // wins and the other is skipped.
            if (properties.ContainsKey(parameter.Name!))
                continue;
            var schema = Schema(parameter.Schema, 0);
            if (!string.IsNullOrWhiteSpace(parameter.Description))
                schema["description"] = Trim(parameter.Description, 500);
            properties[parameter.Name!] = schema;
            // Path parameters are always required, whatever the document says, since the path
            // cannot be filled without them.
            if (parameter.Required || parameter.In == ParameterLocation.Path)
                required.Add(parameter.Name);
            // Query and header values become "{name}" templates; path parameters already appear as
            // placeholders in the path itself.
            if (parameter.In == ParameterLocation.Query)
                query[parameter.Name!] = $"{{{parameter.Name}}}";
            else if (parameter.In == ParameterLocation.Header)
                headers[parameter.Name!] = $"{{{parameter.Name}}}";
        }
        // A path placeholder the document forgot to declare still becomes a required string argument.
        foreach (var segment in path.Split('/').Where(s => s.StartsWith('{') && s.EndsWith('}')).Select(s => s[1..^1]))
            if (!properties.ContainsKey(segment))
            {
                // Only whole segments such as "{id}" are found; a segment like "file.{ext}" is not
                // split.
                properties[segment] = new JsonObject { ["type"] = "string" };
                required.Add(segment);
            }

        var request = new JsonObject { ["method"] = method, ["path"] = path };
        if (query.Count > 0) request["query"] = query;
        if (headers.Count > 0) request["headers"] = headers;
        if (operation.RequestBody?.Content is { Count: > 0 } content)
        {
            // Falls back to "requestBody" when a parameter already uses "body", so the two
            // arguments do not collide.
            var bodyName = properties.ContainsKey("body") ? "requestBody" : "body";
            // Prefers the first media type whose key contains "json", such as "application/json"
            // or "application/merge-patch+json"; otherwise the first listed content's schema is
            // used.
            var media = content.FirstOrDefault(c => c.Key.Contains("json", StringComparison.OrdinalIgnoreCase));
            var bodySchema = Schema((media.Value ?? content.First().Value)?.Schema, 0);
            bodySchema["description"] = Trim(operation.RequestBody.Description ?? "The request body", 500);
            properties[bodyName] = bodySchema;
            if (operation.RequestBody.Required)
                required.Add(bodyName);
            // The body is exactly "{bodyName}", which is the form where the whole argument value
            // replaces the body as JSON.
            request["body"] = $"{{{bodyName}}}";
        }

        var inputSchema = new JsonObject { ["type"] = "object", ["properties"] = properties };
        // The required key is written only when non-empty, keeping an argument-free tool's schema
        // to type and properties.
        if (required.Count > 0) inputSchema["required"] = required;
        return new JsonObject
        {
            ["name"] = name,
            ["description"] = Trim(summary.Length > 0 ? summary : $"{method} {path}", 1000),
            ["inputSchema"] = inputSchema,
            ["request"] = request,
        };
    }

    /// <summary>The parts of an OpenAPI schema a model needs, inlined; references are followed to a fixed depth.</summary>
    private static JsonObject Schema(IOpenApiSchema? schema, int depth)
    {
        var result = new JsonObject();
        // A missing schema yields an empty object, which constrains the argument in no way.
        if (schema is null)
            return result;
        if (schema.Type is { } type)
        {
            // The null flag is dropped, so a nullable string becomes "string"; a type with several
            // flags, such as integer and number, becomes an array of names.
            var names = Enum.GetValues<JsonSchemaType>().Where(t => t != JsonSchemaType.Null && type.HasFlag(t))
                .Select(t => t.ToString().ToLowerInvariant()).ToList();
            if (names.Count == 1) result["type"] = names[0];
            else if (names.Count > 1) result["type"] = new JsonArray([.. names.Select(n => (JsonNode)n)]);
        }
        if (!string.IsNullOrWhiteSpace(schema.Description)) result["description"] = Trim(schema.Description, 300);
        if (schema.Format is { Length: > 0 } format) result["format"] = format;
        // Enum entries are cloned; the library's JSON-null sentinel becomes a real JSON null.
        if (schema.Enum is { Count: > 0 } values) result["enum"] = new JsonArray([.. values.Select(v => v is null || JsonNullSentinel.IsJsonNullSentinel(v) ? null : v.DeepClone())]);
        // At the depth cap only type, description, format and enum remain; items and properties
        // below it are omitted.
        if (depth >= MaxSchemaDepth)
            return result;
        if (schema.Items is { } items) result["items"] = Schema(items, depth + 1);
        if (schema.Properties is { Count: > 0 } props)
            result["properties"] = new JsonObject(props.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Schema(p.Value, depth + 1))));
        // Required names are filtered to properties actually present, so the inlined schema never
        // lists a property it lacks.
        if (schema.Required is { Count: > 0 } req && schema.Properties is { Count: > 0 })
            result["required"] = new JsonArray([.. req.Where(schema.Properties.ContainsKey).Select(r => (JsonNode)r)]);
        return result;
    }

    private static string ToolName(string? operationId, string method, string path)
    {
        // With no operationId the name is built from the verb and path, for example
        // "GET_/users/{id}".
        var source = string.IsNullOrWhiteSpace(operationId) ? $"{method}_{path}" : operationId;
        // Every character other than ASCII letters, digits, '-' and '.' becomes '_', then runs of
        // '_' collapse and leading or trailing ones vanish: "GET_/users/{id}" becomes
        // "GET_users_id".
        var name = string.Join('_', new string(source.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray())
            .Split('_', StringSplitOptions.RemoveEmptyEntries));
        // The 60-character cut leaves room for a short suffix such as "_2" within the 64
        // characters the manifest reader allows.
        return Trim(name.Length > 0 ? name : method.ToLowerInvariant(), 60);
    }

    private static string UniqueName(string name, HashSet<string> taken)
    {
        var candidate = name;
        // HashSet.Add returns false for a taken name, so candidates run name, name_2, name_3 and
        // so on; the set then holds the chosen one.
        for (var i = 2; !taken.Add(candidate); i++)
            candidate = $"{name}_{i}";
        return candidate;
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a cut can fall inside a surrogate pair.
    /// </summary>
    private static string Trim(string text, int max) => text.Length <= max ? text : text[..max];
}
