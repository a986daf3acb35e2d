using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeDex.Core.Models;
using MeldeDex.Views;
using Xunit;

namespace MeldeDex.Tests.Filters;

[Collection("ActivityLog")]
public sealed class FiltersViewTests
{
    [AvaloniaFact]
    public void The_tab_shows_profiles_models_rules_and_try_it_with_every_binding_resolved()
    {
        var kit = new FiltersKit();
        kit.Cache.Current.EmbeddingProviders.Add(new EmbeddingProviderRecord { Name = "Ollama nomic", BaseUrl = "http://127.0.0.1:11434/v1", Model = "nomic-embed-text" });
        kit.Cache.Current.EntityModels.Add(new EntityModelRecord { Name = "GLiNER PII", ModelPath = "/missing" });
        kit.Cache.Current.DecisionModels.Add(new DecisionModelRecord { Name = "DeBERTa", ModelPath = "/missing" });
        kit.Add("Strict").IsExpanded = true;
        TestApp.BindingErrors.Take();

        var window = new Window { Width = 1100, Height = 900, Content = new FiltersView { DataContext = kit.Vm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("1 · Secrets", texts);
        Assert.Contains("5 · Decision", texts);
        Assert.Contains("GLiNER PII", texts);
        Assert.Empty(TestApp.BindingErrors.Take());
        window.Close();
    }
}
