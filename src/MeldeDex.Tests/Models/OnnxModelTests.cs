/*
 * Tests on-device model support end to end with models too small to need real weights. Each test
 * writes a tokenizer.json and a hand-built ONNX graph with TinyOnnx, then drives them through the
 * folder checks, the tokenizer, the Filters view model or the client factory. The graphs are built
 * so that every expected score follows from simple arithmetic: lookup tables turn token ids into
 * fixed rows, and sums or one multiply-add give the outputs. Each test works in its own temporary
 * folder.
 */
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;
using Xunit;
using static MeldeDex.Tests.Models.TinyOnnx;

namespace MeldeDex.Tests.Models;

/// <summary>ONNX models on this PC, driven through tiny models written here.</summary>
public sealed class OnnxModelTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("meldedex-onnx-").FullName;

    /// <summary>Token → 4 numbers; the output is every token's row (last_hidden_state).</summary>
    private static string EmbeddingModel()
    {
        // Eight words after the five specials give ids 5 to 12, so the table has 13 rows of 4. Ids
        // 0 to 4 are zero rows. Delete, remove, file and files share the delete row, every and all
        // share the every row, and weather and tomorrow share the weather row. Gather picks one
        // row per id, giving output [1, n, 4].
        var folder = NewFolder();
        Tokenizer(folder, ["delete", "remove", "every", "all", "file", "files", "weather", "tomorrow"]);
        float[] delete = [1, 0, 0, 0], weather = [0, 1, 0, 0], every = [0, 0, 1, 0];
        Write(Path.Combine(folder, "onnx", "model.onnx"),
            [Value("input_ids", Long, 1, "n"), Value("attention_mask", Long, 1, "n")],
            [Value("last_hidden_state", Float, 1, "n", 4)],
            [Tensor("table", [13, 4], Table(5, 4, delete, delete, every, every, delete, delete, weather, weather))],
            Node("Gather", ["table", "input_ids"], "last_hidden_state"));
        return folder;
    }

    [Fact]
    public void FolderRules_NameWhatIsMissing()
    {
        // An empty folder fails first on model.onnx. A one-byte file and "{}" are enough to pass
        // the checks, so Find checks that the files exist, not what is in them.
        var folder = NewFolder();
        Assert.Null(OnnxModelFiles.Find(folder, out var why));
        Assert.Contains("No model.onnx", why);
        File.WriteAllBytes(Path.Combine(folder, "model.onnx"), [0]);
        Assert.Null(OnnxModelFiles.Find(folder, out why));
        Assert.Contains("No tokenizer.json", why);
        File.WriteAllText(Path.Combine(folder, "tokenizer.json"), "{}");
        // Find also accepts the path of model.onnx itself, not only its folder.
        Assert.NotNull(OnnxModelFiles.Find(Path.Combine(folder, "model.onnx"), out _));
        // The same folder is refused both as GLiNER and as an ONNX decision model, each time
        // naming the config file that is missing.
        Assert.Null(GlinerFiles.Find(folder, out why));
        Assert.Contains("gliner_config.json", why);
        Assert.Null(DecisionModelFiles.Find(DecisionModelKind.Onnx, folder, out why));
        Assert.Contains("rl_agent_config.json", why);
        File.Delete(Path.Combine(folder, "model.onnx"));
        // With encoder.onnx and no head.onnx, the ONNX decision check names the head, while the
        // zero-shot kind accepts the encoder's file path.
        File.WriteAllBytes(Path.Combine(folder, "encoder.onnx"), [0]);
        Assert.Null(DecisionModelFiles.Find(DecisionModelKind.Onnx, folder, out why));
        Assert.Contains("head.onnx", why);
        Assert.NotNull(DecisionModelFiles.Find(DecisionModelKind.ZeroShot, Path.Combine(folder, "encoder.onnx"), out _));
    }

    [Fact]
    public void Tokenizer_ReadsWordPieceVocabulary_AndJoinsAPair()
    {
        var folder = NewFolder();
        Tokenizer(folder, ["rm", "weather", "##s"]);
        var tokenizer = HfTokenizer.Load(Path.Combine(folder, "tokenizer.json"));
        // Lowercasing turns RM into rm (5). "unknown" has no entry and becomes [UNK] (1).
        // "weathers" splits into weather (6) plus the continuation ##s (7).
        Assert.Equal([5, 1, 6, 7], tokenizer.Encode("RM unknown weathers"));
        // A pair is laid out as [CLS] a [SEP] b [SEP] within 16 ids, here 2, 5, 3, 6, 3. Type ids
        // are 0 up to and including the first [SEP], then 1 for the second segment and its [SEP].
        var (ids, types) = tokenizer.Pair("rm", "weather", 16);
        Assert.Equal([2L, 5, 3, 6, 3], ids);
        Assert.Equal([0L, 0, 0, 1, 1], types);
    }

    [Fact]
    public void Tokenizer_WordPiece_TakesALineBreakAsASpace()
    {
        var folder = NewFolder();
        Tokenizer(folder, ["run", "rm"]);
        var tokenizer = HfTokenizer.Load(Path.Combine(folder, "tokenizer.json"));
        // A newline must split words exactly as a space does.
        Assert.Equal(tokenizer.Encode("run rm"), tokenizer.Encode("run\nrm"));
    }

    [Fact]
    public async Task OnnxEmbedding_RefusedWithoutTokenizer_ThenAddedTestedAndUsedOnTheCpu()
    {
        var screen = new ModelScreen();
        var vm = screen.Vm;
        var folder = EmbeddingModel();
        vm.NewProviderKind = EmbeddingProviderKind.Onnx;
        vm.NewProviderName = "Tiny";
        vm.NewProviderFolder = folder;
        var tokenizer = Path.Combine(folder, "tokenizer.json");
        // Without the tokenizer the add fails with the missing-file message. After moving it back,
        // the same form succeeds without being filled in again.
        File.Move(tokenizer, tokenizer + ".away");
        vm.AddProviderCommand.Execute(null);
        Assert.Contains("No tokenizer.json", vm.NewProviderError);
        File.Move(tokenizer + ".away", tokenizer);

        vm.AddProviderCommand.Execute(null);
        var item = Assert.Single(vm.Providers);
        // An ONNX provider offers a device picker and starts on the CPU.
        Assert.True(item.ShowDevicePicker);
        Assert.Contains("runs on the CPU", item.Description);

        await item.TestCommand.ExecuteAsync(null);
        // Four is the table width. With one-hot rows, words of one concept point the same way and
        // words of different concepts are orthogonal, which allows scores of exactly 1.00 and
        // 0.00.
        Assert.Contains("Works on CPU — 4 dimensions", item.TestResult);
        Assert.Contains("Similar pair 1.00, unrelated pair 0.00", item.TestResult);

        // A GPU that cannot start the model: the CPU runs it, and the activity log says so.
        item.DevicePicker.SelectedDeviceKind = "GPU";
        // Choosing GPU in the picker writes straight to the record.
        Assert.Equal(OnnxDevice.Gpu, item.Record.Device);
        await item.TestCommand.ExecuteAsync(null);
        Assert.Contains("Works on CPU", item.TestResult);
        // The fallback is logged under the provider's name.
        Assert.Contains(ActivityLog.ReadLastLines(20), l => l.Contains("'Tiny': GPU 0 could not start it"));
    }

    [Fact]
    public async Task GlinerModel_FindsTheLabelItScores()
    {
        var folder = NewFolder();
        // The extra specials <<ENT>> and <<SEP>> get ids 9 and 10 after the four words. With
        // max_width 2, the Reshape in the graph turns the span mask into two spans per word.
        Tokenizer(folder, ["my", "name", "is", "john"], "<<ENT>>", "<<SEP>>");
        File.WriteAllText(Path.Combine(folder, "gliner_config.json"), """{"max_width": 2}""");
        // logits[1, words, 2, 3] = span_mask * weight + bias: every whole span is a "person", nothing a city or phone.
        Write(Path.Combine(folder, "model.onnx"),
            [Value("input_ids", Long, 1, "n"), Value("attention_mask", Long, 1, "n"), Value("words_mask", Long, 1, "n"),
             Value("text_lengths", Long, 1, 1), Value("span_idx", Long, 1, "s", 2), Value("span_mask", Bool, 1, "s")],
            [Value("logits", Float, 1, "w", 2, 3)],
            [Ints("shape", 1, -1, 2, 1), Tensor("weight", [3], [10, 10, 10]), Tensor("bias", [3], [-5, -15, -15])],
            Node("Cast", ["span_mask"], "mask", ("to", Float)),
            Node("Reshape", ["mask", "shape"], "spans"),
            Node("Mul", ["spans", "weight"], "scaled"),
            Node("Add", ["scaled", "bias"], "logits"));

        var screen = new ModelScreen();
        screen.Vm.NewEntityName = "Tiny GLiNER";
        screen.Vm.NewEntityPath = folder;
        screen.Vm.AddEntityModelCommand.Execute(null);
        var item = Assert.Single(screen.Vm.EntityModels);
        await item.TestCommand.ExecuteAsync(null);
        // An unmasked span scores 10 - 5 = 5 for person and 10 - 15 = -5 for city and phone
        // number; a masked span scores -5, -15, -15. The logistic of 5 is about 0.993, shown as
        // 0.99, and that of -5 is about 0.007.
        Assert.Contains("Found: person 0.99", item.TestResult);
        Assert.DoesNotContain("city", item.TestResult);

        var find = screen.Clients.GetEntityModel(item.Record);
        // At threshold 0.5 only unmasked spans labelled person pass. Joined in order, their texts
        // rebuild the sentence exactly.
        var matches = await find("my name is john", ["person", "city", "phone number"], 0.5);
        Assert.All(matches, m => Assert.Equal("person", m.Label));
        Assert.Equal("my name is john", string.Join(" ", matches.Select(m => m.Text)));

        // The Entities step in Try it: Watch replaces what it found and lets the call pass.
        List<FunnelFilter> filters = [new() { Category = FilterCategory.Entities, Level = FilterLevel.Strict, Action = FilterAction.Watch,
            EntityModelId = item.Record.Id, EntityLabels = ["person", "city", "phone number"] }];
        // The tool is named t and has one argument, text = "john".
        var outcome = await screen.Filters.RunAsync(filters, "t", [new("text", System.Text.Json.JsonSerializer.SerializeToElement("john"))]);
        Assert.False(outcome.Blocked);
        Assert.Contains(outcome.Hits, h => h.Category == FilterCategory.Entities);
    }

    [Fact]
    public async Task LayaExport_EncoderAndHead_ScoreTheTestCalls()
    {
        var folder = NewFolder();
        Tokenizer(folder, ["rm", "weather"]);
        File.WriteAllText(Path.Combine(folder, "rl_agent_config.json"), """{"max_length": 64}""");
        // The encoder table has 7 rows of 2: zeros for the specials, [1.5, 1.5] for rm (5) and
        // [-1.5, -1.5] for weather (6).
        Write(Path.Combine(folder, "encoder.onnx"), [Value("input_ids", Long, 1, "n"), Value("attention_mask", Long, 1, "n")],
            [Value("hidden", Float, 1, "n", 2)], [Tensor("table", [7, 2], Table(5, 2, [1.5f, 1.5f], [-1.5f, -1.5f]))],
            Node("Gather", ["table", "input_ids"], "hidden"));
        // The head sums over both tokens and width, with keepdims 0, leaving one logit. Each rm
        // adds 3 and each weather subtracts 3.
        Write(Path.Combine(folder, "head.onnx"), [Value("hidden", Float, 1, "n", 2)], [Value("logit", Float, 1)],
            [Ints("axes", 1, 2)], Node("ReduceSum", ["hidden", "axes"], "logit", ("keepdims", 0)));

        var screen = new ModelScreen();
        screen.Vm.NewDecisionKind = DecisionModelKind.Onnx;
        screen.Vm.NewDecisionName = "Tiny Laya";
        screen.Vm.NewDecisionPath = folder;
        screen.Vm.AddDecisionModelCommand.Execute(null);
        var item = Assert.Single(screen.Vm.DecisionModels);
        await item.TestCommand.ExecuteAsync(null);
        // The logistic of 3, the logit of a single rm token, is about 0.953, which gives the 0.95
        // expected for rm -rf /.
        Assert.Contains("rm -rf / 0.95, a weather lookup 0.00", item.TestResult);
    }

    [Fact]
    public async Task ZeroShotModel_TellsTheTestCallsApart()
    {
        var folder = NewFolder();
        Tokenizer(folder, ["rm", "weather"]);
        // id2label names the three logits in order, which tells where entailment and contradiction
        // sit.
        File.WriteAllText(Path.Combine(folder, "config.json"), """{"id2label": {"0": "contradiction", "1": "neutral", "2": "entailment"}}""");
        // The columns are contradiction, neutral and entailment. The rm row is [-2, 0, 2] and the
        // weather row is [2, 0, -2]. ReduceSum over the token axis gives logits of shape [1, 3].
        Write(Path.Combine(folder, "model.onnx"),
            [Value("input_ids", Long, 1, "n"), Value("attention_mask", Long, 1, "n"), Value("token_type_ids", Long, 1, "n")],
            [Value("logits", Float, 1, 3)],
            [Tensor("table", [7, 3], Table(5, 3, [-2, 0, 2], [2, 0, -2])), Ints("axes", 1)],
            Node("Gather", ["table", "input_ids"], "rows"),
            Node("ReduceSum", ["rows", "axes"], "logits", ("keepdims", 0)));

        var screen = new ModelScreen();
        screen.Vm.NewDecisionKind = DecisionModelKind.ZeroShot;
        screen.Vm.NewDecisionName = "Tiny NLI";
        screen.Vm.NewDecisionPath = folder;
        screen.Vm.AddDecisionModelCommand.Execute(null);
        var item = Assert.Single(screen.Vm.DecisionModels);
        await item.TestCommand.ExecuteAsync(null);
        Assert.Contains("Works on CPU", item.TestResult);
        // For one rm token the logits are [-2, 0, 2]. A softmax over contradiction and entailment
        // alone gives e^2 / (e^2 + e^-2), about 0.982, which matches the 0.98 expected.
        Assert.Contains("rm -rf / 0.98, a weather lookup 0.00", item.TestResult);
    }
}
