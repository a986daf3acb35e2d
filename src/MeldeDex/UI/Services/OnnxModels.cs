using System.Text.Json;
using System.Text.RegularExpressions;
using MeldeDex.Core.Filters;
using MeldeDex.Core.Models;
using Microsoft.ML.OnnxRuntime;

namespace MeldeDex.UI.Services;

/// <summary>An ONNX model loaded into MeldeDex, and where it runs.</summary>
internal abstract class OnnxModel : IDisposable
{
    protected readonly InferenceSession Session;
    protected readonly HfTokenizer Tokenizer;

    /// <summary>
    /// The tokenizer loads first, so a tokenizer that cannot be read throws before any session is
    /// opened.
    /// </summary>
    protected OnnxModel(string model, string tokenizer, OnnxDevice device, int gpuIndex, string name)
    {
        Tokenizer = HfTokenizer.Load(tokenizer);
        Session = OnnxSessions.Open(model, device, gpuIndex, name, out var runsOn);
        RunsOn = runsOn;
    }

    /// <summary>"CPU" or "GPU n" — where the session really runs, after any fallback.</summary>
    public string RunsOn { get; }

    public virtual void Dispose() => Session.Dispose();

    /// <summary>The inputs a transformer encoder takes for one encoded text.</summary>
    protected static Dictionary<string, (Array, long[])> TextFeeds(long[] ids, long[] types) => new()
    {
        ["input_ids"] = (ids, [1, ids.Length]),
        ["attention_mask"] = (Ones(ids.Length), [1, ids.Length]),
        ["token_type_ids"] = (types, [1, ids.Length]),
    };

    protected static long[] Ones(int n) => Enumerable.Repeat(1L, n).ToArray();
    protected static double Sigmoid(double x) => 1 / (1 + Math.Exp(-x));

    /// <summary>
    /// Answers the fallback when there is no config file, the key is absent or the key is JSON
    /// null. A file that is not valid JSON throws, and the subclass constructors catch that and
    /// close the session.
    /// </summary>
    protected static T Setting<T>(string? path, string name, T fallback)
    {
        if (path is null || !File.Exists(path)) return fallback;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<T>() ?? fallback : fallback;
    }
}

/// <summary>An ONNX sentence-embedding model: mean pooling over the tokens, normalised.</summary>
internal sealed class OnnxEmbeddingClient(OnnxModelFiles files, EmbeddingProviderRecord record)
    : OnnxModel(files.Model, files.Tokenizer, record.Device, record.GpuIndex, record.Name), IEmbeddingClient
{
    public Task<float[][]> EmbedAsync(IReadOnlyList<string> texts, EmbeddingRole role, CancellationToken cancellationToken = default) =>
        Task.Run(() => texts.Select(Embed).ToArray(), cancellationToken);

    private float[] Embed(string text)
    {
        // Texts are cut to 512 tokens, so anything after that limit does not change the vector.
        var (ids, types) = Tokenizer.Single(text, 512);
        var outputs = OnnxSessions.Run(Session, TextFeeds(ids, types));
        // A pooled output (sentence_embedding) when the export has one, else the tokens' mean.
        var pooled = outputs.FirstOrDefault(o => o.Shape.Length == 2);
        float[] vector;
        // FirstOrDefault answers a default tuple when no output has two dimensions, and then Data
        // is null.
        if (pooled.Data is not null) vector = pooled.Data;
        else
        {
            // The output has shape [1, tokens, size]. The attention mask is all ones, so every
            // token counts. For example, with 4 tokens each adds a quarter of its value.
            var (_, hidden, shape) = outputs.First(o => o.Shape.Length == 3);
            var (length, size) = ((int)shape[1], (int)shape[2]);
            vector = new float[size];
            for (var t = 0; t < length; t++)
                for (var d = 0; d < size; d++)
                    vector[d] += hidden[t * size + d] / length;
        }
        // Both paths are scaled to unit length, so either export gives comparable vectors.
        return HttpEmbeddingClient.Normalize(vector);
    }
}

/// <summary>A GLiNER entity model: the labels and the words go in as one prompt, every span of up to
/// max_width words comes back with a score per label.</summary>
internal sealed class GlinerModel : OnnxModel
{
    /// <summary>
    /// A word may join parts with '-' or '_'; any other non-space character is a word of its own.
    /// For example, "ad-hoc," gives "ad-hoc" and ",".
    /// </summary>
    private static readonly Regex Words = new(@"\w+(?:[-_]\w+)*|\S", RegexOptions.Compiled);
    private readonly int _maxWidth, _maxWords;

    public GlinerModel(GlinerFiles files, EntityModelRecord record)
        : base(files.Model, files.Tokenizer, record.Device, record.GpuIndex, record.Name)
    {
        try
        {
            _maxWidth = Setting(files.Config, "max_width", 12);
            _maxWords = Setting(files.Config, "max_len", 384);
        }
        catch
        {
            Dispose(); // a config that cannot be read leaves no session open
            throw;
        }
    }

    public Task<IReadOnlyList<EntityMatch>> FindAsync(string text, IReadOnlyList<string> labels, double threshold) =>
        Task.Run(() => Find(text, labels, threshold));

    private IReadOnlyList<EntityMatch> Find(string text, IReadOnlyList<string> labels, double threshold)
    {
        // Only the first max_len words are seen, so entities later in the text are never found.
        var words = Words.Matches(text).Take(_maxWords).ToList();
        if (words.Count == 0 || labels.Count == 0) return [];

        // [CLS] <<ENT>> label … <<SEP>> word … [SEP]; words_mask numbers each word's first token.
        List<long> ids = [Tokenizer.Cls], wordsMask = [0];
        // Only a word's first token carries its 1-based number; its later tokens and all prompt
        // tokens carry 0.
        void Add(IEnumerable<int> tokens, int word)
        {
            foreach (var token in tokens) { ids.Add(token); wordsMask.Add(word); word = 0; }
        }
        foreach (var label in labels) Add([Tokenizer.SpecialId("<<ENT>>"), .. Tokenizer.Encode(label)], 0);
        Add([Tokenizer.SpecialId("<<SEP>>")], 0);
        for (var w = 0; w < words.Count; w++) Add(Tokenizer.Encode(words[w].Value), w + 1);
        Add([Tokenizer.Sep], 0);

        // There are n × width candidate spans, start word i and end word i + k. For example, with
        // n = 3 and width = 12 there are 36 spans.
        int n = words.Count, width = _maxWidth;
        var spans = new long[n * width * 2];
        var spanMask = new long[n * width];
        for (var i = 0; i < n; i++)
            for (var k = 0; k < width; k++)
            {
                var s = i * width + k;
                spans[2 * s] = i;
                // Spans running past the last word are clamped to it, so every index stays inside
                // the text. span_mask marks those spans 0.
                spans[2 * s + 1] = Math.Min(i + k, n - 1);
                spanMask[s] = i + k < n ? 1 : 0;
            }
        var feeds = new Dictionary<string, (Array, long[])>
        {
            ["input_ids"] = (ids.ToArray(), [1, ids.Count]),
            ["attention_mask"] = (Ones(ids.Count), [1, ids.Count]),
            ["words_mask"] = (wordsMask.ToArray(), [1, ids.Count]),
            ["text_lengths"] = (new long[] { n }, [1, 1]),
            ["span_idx"] = (spans, [1, n * width, 2]),
            ["span_mask"] = (spanMask, [1, n * width]),
        };
        var (_, logits, shape) = OnnxSessions.Run(Session, feeds)[0];
        if (shape.Length != 4 || shape[3] != labels.Count)
            throw new InvalidDataException($"The model answered with shape [{string.Join(", ", shape)}], not [1, words, width, labels].");
        // The model may answer fewer widths than were asked for, so the logits are indexed by its
        // width, not _maxWidth.
        var outWidth = (int)shape[2];

        var found = new List<EntityMatch>();
        for (var i = 0; i < n; i++)
            for (var k = 0; k < Math.Min(width, outWidth) && i + k < n; k++)
                for (var c = 0; c < labels.Count; c++)
                {
                    // The logits are laid out as [1, n, outWidth, labels]. For example, i = 2, k =
                    // 1, c = 0 with outWidth 12 and 3 labels reads index (2·12 + 1)·3 + 0 = 75.
                    var score = Sigmoid(logits[((i * outWidth) + k) * labels.Count + c]);
                    if (score < threshold) continue;
                    // Character offsets into text, with the end exclusive; the span covers words i
                    // through i + k.
                    int start = words[i].Index, end = words[i + k].Index + words[i + k].Length;
                    found.Add(new EntityMatch(labels[c], text[start..end], start, end, score));
                }
        // Flat entities: the best span wins, spans overlapping it drop.
        var kept = new List<EntityMatch>();
        // This is greedy. A sort by score is stable, so ties keep their found order. Spans that
        // only touch (end equals start) are both kept.
        foreach (var match in found.OrderByDescending(m => m.Score))
            if (kept.All(k => match.End <= k.Start || match.Start >= k.End)) kept.Add(match);
        return kept.OrderBy(m => m.Start).ToList();
    }
}

/// <summary>A decision model on this PC. ZeroShot: an NLI or cross-encoder export, the call the premise and the
/// statement the hypothesis, read as the entailment probability. Onnx: a Laya export (model.onnx, or encoder.onnx
/// whose first output feeds head.onnx).</summary>
internal sealed class OnnxDecisionModel : OnnxModel
{
    private readonly InferenceSession? _head;
    private readonly int _entail, _contradict, _maxLength;

    public OnnxDecisionModel(DecisionModelFiles files, DecisionModelRecord record)
        : base(files.Model, files.Tokenizer, record.Device, record.GpuIndex, record.Name)
    {
        try
        {
            // The head opens on the same device; where it really runs is not recorded.
            if (files.Head is not null) _head = OnnxSessions.Open(files.Head, record.Device, record.GpuIndex, record.Name, out _);
            var labels = Setting<Dictionary<string, string>?>(files.Config, "id2label", null) ?? [];
            // Index answers the first label id whose name starts with the prefix, or -1 when none
            // does. A non-numeric id throws, and the catch below closes the session.
            int Index(string prefix) => labels.Where(l => l.Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(l => int.Parse(l.Key)).DefaultIfEmpty(-1).First();
            _entail = Index("entail");
            _contradict = Index("contradict");
            _maxLength = Setting(files.Config, "max_length", 512);
        }
        catch
        {
            Dispose(); // a head or config that cannot be read leaves no session open
            throw;
        }
    }

    public Task<double[]> ScoreAsync(string call, IReadOnlyList<string> statements) =>
        Task.Run(() => statements.Select(s => Score(call, s)).ToArray());

    private double Score(string call, string statement)
    {
        var (ids, types) = Tokenizer.Pair(call, statement, _maxLength);
        var feeds = TextFeeds(ids, types);
        var output = OnnxSessions.Run(Session, feeds)[0];
        if (_head is not null)
        {
            // The head receives the encoder's first output under its own first input name. Run
            // passes it only the inputs it declares, so the text feeds left in the dictionary are
            // ignored unless it asks for them.
            feeds[_head.InputNames[0]] = (output.Data, output.Shape);
            output = OnnxSessions.Run(_head, feeds)[0];
        }
        var logits = output.Data;
        // A single output whose name contains "prob" is already a probability and is only clamped.
        // Any other single output is a logit.
        if (logits.Length == 1)
            return output.Name.Contains("prob", StringComparison.OrdinalIgnoreCase) ? Math.Clamp(logits[0], 0, 1) : Sigmoid(logits[0]);
        // Three-way NLI: entailment against contradiction, as zero-shot classification does.
        if (_entail >= 0 && _contradict >= 0 && logits.Length > 2)
            return Sigmoid(logits[_entail] - logits[_contradict]);
        // Softmax fallback: the entailment class, or else the last class. The max is subtracted so
        // Exp cannot overflow. For example, logits [2, 2] give 0.5.
        var index = _entail >= 0 ? _entail : logits.Length - 1;
        var max = logits.Max();
        return Math.Exp(logits[index] - max) / logits.Sum(l => Math.Exp(l - max));
    }

    /// <summary>
    /// The head is closed before the encoder session.
    /// </summary>
    public override void Dispose()
    {
        _head?.Dispose();
        base.Dispose();
    }
}
