using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Credentials;
using MeldeDex.Core.Models;

namespace MeldeDex.UI.ViewModels;

/// <summary>What the status dot of a credential row shows.</summary>
public enum CredentialStatus
{
    Ready,
    Connected,
    NotConnected,
    Expired,
    Pending,
    Failed
}

/// <summary>One row of the Credentials tab.</summary>
public sealed partial class CredentialItemViewModel : ObservableObject
{
    private readonly CredentialsViewModel _owner;

    /// <summary>What the last Test answered, e.g. "200 OK" or "401 Unauthorized".</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusDisplay), nameof(Status))]
    private string? _testResult;

    /// <summary>The last failure of Authorize / Refresh / Test.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusDisplay), nameof(Status))]
    private string? _error;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusDisplay))]
    private bool _busy;

    /// <summary>A device code waiting to be entered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPendingDeviceCode), nameof(DeviceStatusFull), nameof(CanConnect), nameof(Status), nameof(StatusDisplay))]
    private DeviceCodeStart? _pendingDevice;

    public CredentialItemViewModel(CredentialRecord credential, CredentialsViewModel owner)
    {
        Credential = credential;
        _owner = owner;
    }

    public CredentialRecord Credential { get; }

    public string DisplayName => Credential.Name;
    public string KindDisplay => CredentialKindInfo.ShortLabel(Credential.Kind);

    public string Summary
    {
        get
        {
            var placement = Credential.DefaultPlacement.ToString();
            // API keys and token exchanges show only the placement; other kinds add their scopes
            // when set.
            return Credential.Kind is CredentialKind.ApiKey or CredentialKind.TokenExchange || string.IsNullOrWhiteSpace(Credential.Scopes)
                ? placement
                : $"{Credential.Scopes} · {placement}";
        }
    }

    /// <summary>User login or device code: kinds with an Authorize step.</summary>
    public bool IsOAuth2 => Credential.Kind is CredentialKind.OAuth2 or CredentialKind.DeviceCode;
    /// <summary>Every kind with a token can get one now: Authorize for the user logins, Get token for the app logins.</summary>
    public bool CanConnect => Credential.UsesTokens && !IsPendingDeviceCode;
    public string ConnectLabel => !IsOAuth2 ? "Get token" : IsConnected ? "Authorize again" : "Authorize";
    public bool IsConnected => Credential.UsesTokens && !string.IsNullOrEmpty(Credential.AccessToken);

    public bool IsPendingDeviceCode => PendingDevice is not null;
    public string DeviceStatusFull => PendingDevice is { } d
        ? $"Enter {d.UserCode} at {d.VerificationUri}"
        : "";

    public bool SupportsTest => !string.IsNullOrWhiteSpace(Credential.TestEndpoint);

    public CredentialStatus Status
    {
        get
        {
            // Failure ranks first: an error, or any test answer not starting with "200", such as
            // "401 Unauthorized", outranks a working token.
            if (Error is not null || TestResult is { } t && !t.StartsWith("200", StringComparison.Ordinal)) return CredentialStatus.Failed;
            if (IsPendingDeviceCode) return CredentialStatus.Pending;
            if (!Credential.UsesTokens) return CredentialStatus.Ready;
            // Without a token, user logins are not connected; app logins are Ready, as a token is
            // minted on first use.
            if (string.IsNullOrEmpty(Credential.AccessToken))
                return IsOAuth2 ? CredentialStatus.NotConnected : CredentialStatus.Ready;
            // An expiry at or before now counts as expired; no expiry at all counts as connected.
            return Credential.AccessTokenExpiresUtc is { } exp && exp <= DateTimeOffset.UtcNow
                ? CredentialStatus.Expired
                : CredentialStatus.Connected;
        }
    }

    public string StatusDisplay
    {
        get
        {
            var text = Status switch
            {
                CredentialStatus.Pending => $"Waiting for code {PendingDevice!.UserCode}",
                CredentialStatus.NotConnected => "Not connected",
                CredentialStatus.Expired => string.IsNullOrEmpty(Credential.RefreshToken) && IsOAuth2
                    ? "Expired — authorize again"
                    : "Expired — renewed on next use",
                CredentialStatus.Connected => Credential.AccessTokenExpiresUtc is { } exp
                    ? $"Connected · expires {exp.ToLocalTime():yyyy-MM-dd HH:mm}"
                    : "Connected",
                CredentialStatus.Failed => Error ?? TestResult!,
                _ when !Credential.UsesTokens => "Key stored",
                _ when !IsConnected => "Ready — token minted on first use",
                _ => "Ready"
            };
            return Busy ? "Working… " + text : text;
        }
    }

    /// <summary>The row's Authorize / "Enter code" button: opens the verification page while a device
    /// code is pending, otherwise starts the sign-in.</summary>
    [RelayCommand]
    private Task Authorize() => _owner.ConnectCommand.ExecuteAsync(this);

    /// <summary>Re-reads every computed property after the record changed.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
