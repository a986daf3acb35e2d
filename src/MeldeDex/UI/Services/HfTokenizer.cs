using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.Tokenizers;

namespace MeldeDex.UI.Services;

/// <summary>A Hugging Face tokenizer.json read with Microsoft.ML.Tokenizers: WordPiece (BERT, MiniLM, bge),
/// Unigram (DeBERTa-v3, XLM-R, GLiNER) or byte-level BPE (RoBERTa, BART); plus the special tokens
/// and the way the model joins one or two texts.</summary>
public sealed class HfTokenizer
{
    private readonly Func<string, IReadOnlyList<int>> _encode;
    private readonly Dictionary<string, int> _special;

    private HfTokenizer(Func<string, IReadOnlyList<int>> encode, Dictionary<string, int> special, Func<string, int?> vocab)
    {
        _encode = encode;
        _special = special;
        int Id(params string[] names) =>
            names.Select(n => special.TryGetValue(n, out var id) ? id : vocab(n)).FirstOrDefault(id => id is not null)
            ?? throw new InvalidDataException($"tokenizer.json has none of {string.Join(", ", names)}.");
        Cls = Id("[CLS]", "<s>", "<cls>");
        Sep = Id("[SEP]", "</s>", "<sep>");
        DoubleSeparator = !special.ContainsKey("[CLS]") && special.ContainsKey("<s>");
    }

    public int Cls { get; }
    public int Sep { get; }

    /// <summary>RoBERTa-style pairs: &lt;s&gt; A &lt;/s&gt;&lt;/s&gt; B &lt;/s&gt;.</summary>
    public bool DoubleSeparator { get; }

    public static HfTokenizer Load(string path)
    {
        var json = File.ReadAllBytes(path);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var model = root.GetProperty("model");
        var special = root.TryGetProperty("added_tokens", out var added) && added.ValueKind == JsonValueKind.Array
            ? added.EnumerateArray().ToDictionary(t => t.GetProperty("content").GetString()!, t => t.GetProperty("id").GetInt32())
            : [];
        var type = model.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()
            : model.TryGetProperty("merges", out _) ? "BPE" : "WordPiece";

        switch (type)
        {
            case "WordPiece":
            {
                var vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
                var lines = new StringBuilder();
                foreach (var token in vocab.OrderBy(p => p.Value)) lines.Append(token.Key).Append('\n');
                var normalizer = root.TryGetProperty("normalizer", out var n) && n.ValueKind == JsonValueKind.Object ? n : default;
                var options = new BertOptions
                {
                    LowerCaseBeforeTokenization = normalizer.ValueKind == JsonValueKind.Object
                        && (!normalizer.TryGetProperty("lowercase", out var lower) || lower.ValueKind != JsonValueKind.False),
                    UnknownToken = model.TryGetProperty("unk_token", out var unk) ? unk.GetString() ?? "[UNK]" : "[UNK]",
                };
                var bert = BertTokenizer.Create(new MemoryStream(Encoding.UTF8.GetBytes(lines.ToString())), options);
                // As the tokenizer.json's BertNormalizer: a line break or tab separates words (BertTokenizer drops it).
                return new HfTokenizer(text => bert.EncodeToIds(Regex.Replace(text, @"\s", " "), false, true, true), special,
                    name => vocab.TryGetValue(name, out var id) ? id : null);
            }
            case "Unigram":
            {
                var spm = SentencePieceTokenizer.CreateFromTokenizerJson(new MemoryStream(json), false, false);
                var pieces = model.GetProperty("vocab").EnumerateArray().Select((p, i) => (p[0].GetString()!, i))
                    .GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.First().i);
                return new HfTokenizer(text => spm.EncodeToIds(text, false, false, true, true), special,
                    name => pieces.TryGetValue(name, out var id) ? id : null);
            }
            case "BPE":
            {
                var vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
                var merges = model.GetProperty("merges").EnumerateArray()
                    .Select(m => m.ValueKind == JsonValueKind.Array ? $"{m[0].GetString()} {m[1].GetString()}" : m.GetString()!)
                    .ToList();
                var bpe = BpeTokenizer.Create(new BpeOptions(vocab)
                {
                    Merges = merges,
                    ByteLevel = true,
                    // GPT-2's split: a word keeps the space before it.
                    PreTokenizer = new RegexPreTokenizer(new Regex(@"'s|'t|'re|'ve|'m|'ll|'d| ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+(?!\S)|\s+"), null),
                    UnknownToken = model.TryGetProperty("unk_token", out var unk) && unk.ValueKind == JsonValueKind.String ? unk.GetString() : null,
                });
                return new HfTokenizer(text => bpe.EncodeToIds(text), special, name => vocab.TryGetValue(name, out var id) ? id : null);
            }
            default:
                throw new InvalidDataException($"tokenizer.json holds a {type} model, which MeldeDex cannot read.");
        }
    }

    /// <summary>The id of a special token such as &lt;&lt;ENT&gt;&gt;.</summary>
    public int SpecialId(string content) => _special.TryGetValue(content, out var id)
        ? id : throw new InvalidDataException($"tokenizer.json has no {content} token.");

    /// <summary>The text's token ids, without special tokens.</summary>
    public IReadOnlyList<int> Encode(string text) => _encode(text);

    /// <summary>[CLS] text [SEP], at most <paramref name="max"/> tokens.</summary>
    public (long[] Ids, long[] Types) Single(string text, int max)
    {
        var ids = Encode(text).Take(max - 2).Select(i => (long)i);
        long[] all = [Cls, .. ids, Sep];
        return (all, new long[all.Length]);
    }

    /// <summary>[CLS] a [SEP] b [SEP] (or the RoBERTa form), the longer text cut first to fit <paramref name="max"/>.</summary>
    public (long[] Ids, long[] Types) Pair(string first, string second, int max)
    {
        var a = Encode(first).ToList();
        var b = Encode(second).ToList();
        var room = max - (DoubleSeparator ? 4 : 3);
        while (a.Count + b.Count > room) (a.Count >= b.Count ? a : b).RemoveAt((a.Count >= b.Count ? a : b).Count - 1);
        List<long> ids = [Cls, .. a.Select(i => (long)i), Sep];
        if (DoubleSeparator) ids.Add(Sep);
        var firstLength = ids.Count;
        ids.AddRange(b.Select(i => (long)i));
        ids.Add(Sep);
        var types = ids.Select((_, i) => DoubleSeparator || i < firstLength ? 0L : 1L).ToArray();
        return (ids.ToArray(), types);
    }
}
