using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>A proxy key validity choice ("30 days", "never", …).</summary>
public sealed record ProxyKeyExpiryOption(string Label, TimeSpan? Validity)
{
    public static IReadOnlyList<ProxyKeyExpiryOption> All { get; } =
    [
        new("30 days", TimeSpan.FromDays(30)),
        new("90 days", TimeSpan.FromDays(90)),
        new("1 year", TimeSpan.FromDays(365)),
        new("Never expires", null),
    ];

    /// <summary>The choice new keys start with.</summary>
    public static ProxyKeyExpiryOption Default => All[1];

    /// <summary>The choice matching a key's validity span, null when it matches none.</summary>
    public static ProxyKeyExpiryOption? For(ProxyKeyRecord key) =>
        All.FirstOrDefault(o => o.Validity == key.ExpiresUtc - key.CreatedUtc);

    public override string ToString() => Label;
}

/// <summary>DataContext of ProxyKeyEditorTemplate: the key masked, Show/Hide, Copy, Regenerate, validity.
/// Every change is applied to the record, then <c>onChanged</c> gets a message (the owner saves and reports it).</summary>
public sealed partial class ProxyKeyEditorViewModel : ObservableObject
{
    private readonly ProxyKeyRecord _key;
    private readonly Action<string> _onChanged;
    private bool _loading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayKey), nameof(RevealLabel))]
    private bool _isRevealed;

    [ObservableProperty] private ProxyKeyExpiryOption? _selectedExpiry;

    public ProxyKeyEditorViewModel(ProxyKeyRecord key, Action<string> onChanged)
    {
        _key = key;
        _onChanged = onChanged;
        // _loading keeps the initial selection from rewriting the expiry or reporting a change.
        _loading = true;
        SelectedExpiry = ProxyKeyExpiryOption.For(key);
        _loading = false;
    }

    public IReadOnlyList<ProxyKeyExpiryOption> ExpiryOptions => ProxyKeyExpiryOption.All;

    public string Key => _key.Key;
    public string DisplayKey => IsRevealed ? _key.Key : Mask(_key.Key);
    public string RevealLabel => IsRevealed ? "Hide" : "Show";
    /// <summary>
    /// Read against the current time, but re-raised only when the key changes.
    /// </summary>
    public bool IsExpired => _key.IsExpiredAt(DateTimeOffset.UtcNow);

    /// <summary>"expires 2027-03-10", "never expires" or "expired 2026-12-01".</summary>
    public string ExpiryText => _key.ExpiresUtc is not { } expires
        ? "never expires"
        : (IsExpired ? "expired " : "expires ") + expires.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>One line for the key's state, e.g. "created 2026-12-10 · expires 2027-03-10".</summary>
    public string StateText => $"created {_key.CreatedUtc.ToLocalTime():yyyy-MM-dd} · {ExpiryText}" + (IsExpired ? " — answers 403" : "");

    /// <summary>
    /// Keys of 8 characters or fewer are fully dotted. Longer keys show their first and last 4 with
    /// 12 dots between, whatever the length, e.g. a 32-character key shows as 20.
    /// </summary>
    public static string Mask(string key) =>
        key.Length <= 8 ? new string('•', key.Length) : key[..4] + new string('•', 12) + key[^4..];

    [RelayCommand]
    private void ToggleReveal() => IsRevealed = !IsRevealed;

    /// <summary>Copies the key; the parameter is the control pressed (its window gives the clipboard).</summary>
    [RelayCommand]
    private async Task Copy(Visual? source)
    {
        // The clipboard belongs to the pressed control's window. A null control or no window
        // reports failure.
        var clipboard = source is null ? null : TopLevel.GetTopLevel(source)?.Clipboard;
        if (clipboard is null)
        {
            _onChanged("Copy failed: no clipboard available");
            return;
        }
        await clipboard.SetTextAsync(_key.Key);
        _onChanged("Proxy key copied to the clipboard");
    }

    [RelayCommand]
    private void Regenerate()
    {
        // The value changes, so everything shown from it is re-raised.
        _key.Regenerate();
        RaiseKeyChanged();
        _onChanged("Proxy key regenerated — the old key no longer works");
    }

    partial void OnSelectedExpiryChanged(ProxyKeyExpiryOption? value)
    {
        // A cleared selection leaves the expiry as it is.
        if (_loading || value is null)
            return;
        // Validity counts from creation, not from now: a key created 40 days ago given 30 days is
        // already expired. A null Validity makes ExpiresUtc null, meaning never.
        _key.ExpiresUtc = _key.CreatedUtc + value.Validity;
        RaiseKeyChanged();
        _onChanged($"Proxy key validity: {value.Label} ({ExpiryText})");
    }

    private void RaiseKeyChanged()
    {
        OnPropertyChanged(nameof(Key));
        OnPropertyChanged(nameof(DisplayKey));
        OnPropertyChanged(nameof(IsExpired));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(StateText));
    }
}
