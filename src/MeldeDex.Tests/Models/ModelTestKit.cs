using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Tests.Models;

/// <summary>The Filters screen joined as the program joins it, over a store of its own.</summary>
internal sealed class ModelScreen
{
    /// <summary>
    /// Runs once before the first ModelScreen, so activity-log writes from these tests go to one
    /// fresh temporary folder.
    /// </summary>
    static ModelScreen() => ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-models-").FullName;

    public ConfigStoreCache Cache { get; } = new();
    public EmbeddingClientFactory Clients { get; }
    public FilterService Filters { get; }
    public FiltersViewModel Vm { get; }

    public ModelScreen()
    {
        // Order matters: the factory needs the cache, the filter service needs both, and the view
        // model takes all three, so screen and services share one store and one set of clients.
        Clients = new EmbeddingClientFactory(Cache);
        Filters = new FilterService(Cache, Clients);
        Vm = new FiltersViewModel(Cache, Filters, Clients, new NoLauncher());
    }

    /// <summary>
    /// Opening a path or URL completes at once and does nothing.
    /// </summary>
    private sealed class NoLauncher : IPlatformLauncher
    {
        public Task OpenPathAsync(string path) => Task.CompletedTask;
        public Task OpenUrlAsync(string url) => Task.CompletedTask;
    }
}

/// <summary>A model API on 127.0.0.1 at a free port, answering with <c>handle(path, body)</c>.</summary>
internal sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string?> Authorizations { get; } = [];

    public FakeApi(Func<string, JsonNode, (int Status, JsonNode? Body)> handle)
    {
        // Binding to port 0 lets the OS pick a free loopback port. The port number is read and the
        // probe released so HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The task is not awaited, so the constructor returns while requests are served one at a
        // time until the listener stops.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // A missing header is recorded as null, so a test can check whether a key was sent
                // or not.
                Authorizations.Add(context.Request.Headers["Authorization"]);
                // The whole body is parsed as JSON before the handler runs. The handler gets the
                // URL path without its query string.
                var body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())!;
                var (status, answer) = handle(context.Request.Url!.AbsolutePath, body);
                context.Response.StatusCode = status;
                // A null answer from the handler is sent as an empty JSON object, with the status
                // the handler chose.
                var bytes = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "{}");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    /// <summary>A vector of concepts: words about deleting, about weather, and the rest hashed.</summary>
    public static float[] Embed(string text)
    {
        // There are sixteen slots. Slot 0 counts deleting words and slot 1 weather words; any
        // other word lands in slot 2 to 15 by a hash of its characters modulo 14. One-letter words
        // add nothing. Example: "delete file" and "rm folders" both give slot 0 = 2 and nothing
        // else, so they are parallel.
        var vector = new float[16];
        // These separators make "rm -rf /" yield the words rm and rf.
        foreach (var word in text.ToLowerInvariant().Split([' ', '/', '-', '\n', ':'], StringSplitOptions.RemoveEmptyEntries))
            vector[word switch
            {
                "rm" or "delete" or "remove" or "files" or "file" or "folders" => 0,
                "weather" or "munich" or "tomorrow" => 1,
                _ => 2 + (int)(word.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u) % 14),
            }] += word.Length > 1 ? 1 : 0;
        return vector;
    }

    public static JsonArray Array(float[] vector) => new(vector.Select(v => (JsonNode?)v).ToArray());

    public void Dispose() => _listener.Close();
}

/// <summary>Writes tiny ONNX models (protobuf by hand) and WordPiece tokenizer.json files.</summary>
internal static class TinyOnnx
{
    /// <summary>
    /// Each field starts with a varint tag: the field number shifted left three bits, OR'd with
    /// wire type 0 for varints or 2 for length-prefixed bytes.
    /// </summary>
    private sealed class Pb
    {
        private readonly MemoryStream _s = new();
        public byte[] ToArray() => _s.ToArray();
        /// <summary>
        /// Seven bits per byte, low bits first, with the high bit set on every byte but the last.
        /// For example, 300 becomes 0xAC 0x02.
        /// </summary>
        private void Varint(ulong v) { while (v >= 0x80) { _s.WriteByte((byte)(v | 0x80)); v >>= 7; } _s.WriteByte((byte)v); }
        public Pb Int(int field, long v) { Varint((ulong)(field << 3)); Varint((ulong)v); return this; }
        public Pb Raw(int field, byte[] b) { Varint((ulong)(field << 3 | 2)); Varint((ulong)b.Length); _s.Write(b); return this; }
        public Pb Str(int field, string s) => Raw(field, Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// The inner builder's bytes are copied out here, so later writes to it are not included.
        /// </summary>
        public Pb Msg(int field, Pb m) => Raw(field, m.ToArray());
    }

    public const int Float = 1, Bool = 9, Long = 7;

    /// <summary>
    /// Values are stored as raw bytes in BitConverter's byte order. Ints makes a one-dimensional
    /// Long tensor, as used below for shapes and axes.
    /// </summary>
    public static object Tensor(string name, long[] dims, float[] data) => Init(name, dims, Float, data.SelectMany(BitConverter.GetBytes).ToArray());
    public static object Ints(string name, params long[] data) => Init(name, [data.Length], Long, data.SelectMany(BitConverter.GetBytes).ToArray());

    private static Pb Init(string name, long[] dims, int type, byte[] raw)
    {
        var t = new Pb();
        foreach (var d in dims) t.Int(1, d);
        return t.Int(2, type).Str(8, name).Raw(9, raw);
    }

    /// <summary>An input or output: a dimension is a number or a symbolic name.</summary>
    public static object Value(string name, int type, params object[] dims)
    {
        var shape = new Pb();
        // A string dimension is written as a symbolic name. Anything else goes through
        // Convert.ToInt64, so int and long both work.
        foreach (var d in dims) shape.Msg(1, d is string p ? new Pb().Str(2, p) : new Pb().Int(1, Convert.ToInt64(d)));
        return new Pb().Str(1, name).Msg(2, new Pb().Msg(1, new Pb().Int(1, type).Msg(2, shape)));
    }

    public static object Node(string op, string[] inputs, string output, params (string Name, long Value)[] attributes)
    {
        var n = new Pb();
        foreach (var i in inputs) n.Str(1, i);
        n.Str(2, output).Str(4, op);
        // Every attribute is written as an integer, which is enough for the cast targets and
        // keepdims used in the tests.
        foreach (var (name, value) in attributes) n.Msg(5, new Pb().Str(1, name).Int(3, value).Int(20, 2));
        return n;
    }

    public static void Write(string path, object[] inputs, object[] outputs, object[] initializers, params object[] nodes)
    {
        var graph = new Pb();
        // The parameters are typed object, but each must be a builder from Tensor, Ints, Value or
        // Node, or the cast throws. Nodes keep the order given, so each should follow the nodes
        // that produce its inputs.
        foreach (var n in nodes) graph.Msg(1, (Pb)n);
        graph.Str(2, "tiny");
        foreach (var i in initializers) graph.Msg(5, (Pb)i);
        foreach (var i in inputs) graph.Msg(11, (Pb)i);
        foreach (var o in outputs) graph.Msg(12, (Pb)o);
        // Parent folders are created first, so a path such as folder/onnx/model.onnx works in a
        // new folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new Pb().Int(1, 8).Msg(8, new Pb().Int(2, 13)).Msg(7, graph).ToArray());
    }

    /// <summary>A lower-casing WordPiece tokenizer.json over <paramref name="words"/> (ids from 5), plus extra special tokens.</summary>
    public static void Tokenizer(string folder, string[] words, params string[] special)
    {
        // Ids follow array order: the five bracketed specials take 0 to 4, the words start at 5,
        // and the extra specials come last. For example, rm, weather, ##s get ids 5, 6 and 7.
        string[] all = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", "[MASK]", .. words, .. special];
        var vocab = new JsonObject();
        for (var i = 0; i < all.Length; i++) vocab[all[i]] = i;
        // An entry is listed as an added special token if it starts with '[' or is one of the
        // extra specials.
        var added = new JsonArray(all.Select((w, i) => (w, i)).Where(x => x.w.StartsWith('[') || special.Contains(x.w))
            .Select(x => (JsonNode?)new JsonObject { ["id"] = x.i, ["content"] = x.w, ["special"] = true }).ToArray());
        var json = new JsonObject
        {
            ["added_tokens"] = added,
            ["normalizer"] = new JsonObject { ["type"] = "BertNormalizer", ["lowercase"] = true },
            ["model"] = new JsonObject { ["type"] = "WordPiece", ["unk_token"] = "[UNK]", ["vocab"] = vocab },
        };
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "tokenizer.json"), json.ToJsonString());
    }

    /// <summary>One row of a lookup table per token id: specials and unknown words get zeros.</summary>
    public static float[] Table(int specials, int width, params float[][] rows) =>
        [.. new float[specials * width], .. rows.SelectMany(r => r)];
}
