using System.Text.Json;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Tests.Bridges;

/// <summary>A vault that keeps the last configuration written as JSON, as the real vault stores it.</summary>
internal sealed class JsonVault : IConfigVault
{
    public string? Json { get; private set; }
    public int Writes { get; private set; }

    public Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default)
    {
        // The whole store is serialized, so Reopen only sees what survives a JSON round trip, as
        // after a real restart.
        Json = JsonSerializer.Serialize(store);
        Writes++;
        return Task.CompletedTask;
    }

    /// <summary>A new cache holding what was written, as after a restart.</summary>
    public ConfigStoreCache Reopen()
    {
        var cache = new ConfigStoreCache();
        // Json is null until the first write, so Reopen is only valid after at least one
        // WriteAsync.
        cache.Attach(JsonSerializer.Deserialize<ConfigStore>(Json!)!, this);
        return cache;
    }
}

/// <summary>Dialog answers for <see cref="ApiBridgeViewModel"/>: fixed paths and a picker callback.</summary>
internal sealed class FakeDialogs
{
    public string? OpenPath { get; set; }
    public string? SavePath { get; set; }
    /// <summary>
    /// By default the picker is accepted as it stands.
    /// </summary>
    public Func<OpenApiOperationPickerViewModel, bool> Pick { get; set; } = _ => true;

    /// <summary>
    /// A new dialog set is built on each read, and the lambdas read the properties when they are
    /// called. A path set after Dialogs was taken is still the one returned.
    /// </summary>
    public ApiBridgeDialogs Dialogs => new(
        () => Task.FromResult(OpenPath), () => Task.FromResult(OpenPath),
        _ => Task.FromResult(SavePath), picker => Task.FromResult(Pick(picker)));

    public static string Temp(string name, string text)
    {
        // Each call gets its own temporary subdirectory, so two tests can use the same file name
        // without clashing.
        var path = Path.Combine(Directory.CreateTempSubdirectory("meldedex-bridges-").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Six operations over two tags (users, orders), in YAML.</summary>
    public const string ShopYaml = """
        openapi: 3.0.3
        info: { title: Shop, version: "1.0" }
        paths:
          /users:
            get: { operationId: listUsers, tags: [users], summary: List users, responses: { "200": { description: ok } } }
            post:
              operationId: createUser
              tags: [users]
              requestBody: { required: true, content: { application/json: { schema: { type: object, properties: { name: { type: string } } } } } }
              responses: { "201": { description: created } }
          /users/{id}:
            parameters: [ { name: id, in: path, required: true, schema: { type: integer } } ]
            get: { operationId: getUser, tags: [users], summary: Get a user, responses: { "200": { description: ok } } }
            delete: { operationId: deleteUser, tags: [users], responses: { "204": { description: gone } } }
          /orders:
            get:
              operationId: listOrders
              tags: [orders]
              summary: Orders of a user
              parameters: [ { name: user, in: query, schema: { type: string } } ]
              responses: { "200": { description: ok } }
          /orders/{orderId}:
            get: { operationId: getOrder, tags: [orders], responses: { "200": { description: ok } } }
        """;
}
