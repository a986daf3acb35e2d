/*
 * Lists the credentials of the cached configuration store and edits them through one form. Each
 * row mirrors a record. Save copies the form into a new or existing record, rebuilds the rows with
 * Reload and then writes the whole store with SaveStoreAsync. Authorize, Refresh and Test pass
 * through RunAsync, which marks the row busy, catches failures onto the row and saves the store on
 * success. The token service writes the tokens into the record itself, so the commands read expiry
 * and token values back from the record afterwards. Every change is made in memory on
 * _cache.Current first and persisted last, so a failed vault write leaves the in-memory change in
 * place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Credentials;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>
/// The Credentials tab: the saved credentials (rows with Authorize / Refresh / Test / Edit / Delete)
/// and the form that adds or edits one. Secrets and tokens live in the <see cref="CredentialRecord"/>,
/// so they are saved to the vault with the rest of the configuration.
/// </summary>
public sealed partial class CredentialsViewModel : ObservableObject
{
    /// <summary>
    /// The exchange picker entries. IsExchangeApiKey and IsExchangeBody compare against these exact
    /// strings, and Save maps them to ExchangeMode.
    /// </summary>
    public const string ExchangeModeApiKey = "API key";
    public const string ExchangeModeBody = "JSON body";

    private readonly ConfigStoreCache _cache;
    private readonly IPlatformLauncher _launcher;
    /// <summary>
    /// Carries out every authorize, device-code, refresh, mint and test call for the commands
    /// below.
    /// </summary>
    private readonly CredentialTokenService _tokens = new();

    /// <summary>
    /// Changing the kind recomputes every visibility flag and label listed here, and
    /// OnKindGroupChanged may also swap the placement defaults.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedKindGroup), nameof(IsOAuth2), nameof(ShowProviderPreset), nameof(ShowClientFields),
        nameof(ClientSecretLabel), nameof(ShowDeviceEndpoint), nameof(ShowTokenEndpoint), nameof(ShowExtraParams),
        nameof(ExtraParamsLabel), nameof(IsServiceLogin), nameof(IsServiceAccount), nameof(IsTokenExchange),
        nameof(ShowScopes), nameof(IsApiKey))]
    private CredentialKind _kindGroup = CredentialKind.ApiKey;

    [ObservableProperty] private string _name = "";
    /// <summary>
    /// Starts on the first preset. OnSelectedPresetChanged copies a preset's endpoints into the
    /// fields below unless its key is "custom".
    /// </summary>
    [ObservableProperty] private OAuthProviderPreset? _selectedPreset = OAuthProviderPreset.All[0];
    [ObservableProperty] private string _clientId = "";
    /// <summary>
    /// IsConfidential depends on this field, so typing a secret is what allows PKCE to be turned
    /// off.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsConfidential))] private string _clientSecret = "";
    [ObservableProperty] private string _authority = "";
    [ObservableProperty] private string _authorizationEndpoint = "";
    [ObservableProperty] private string _tokenEndpoint = "";
    [ObservableProperty] private string _deviceAuthorizationEndpoint = "";
    [ObservableProperty] private string _scopes = "";
    [ObservableProperty] private bool _usePkce = true;
    [ObservableProperty] private string _extraParams = "";
    [ObservableProperty] private bool _secretInBody;
    [ObservableProperty] private string _serviceAccountJson = "";
    [ObservableProperty] private string _serviceAccountSubject = "";
    [ObservableProperty] private string _exchangeEndpoint = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsExchangeApiKey), nameof(IsExchangeBody))]
    private string _selectedExchangeMode = ExchangeModeApiKey;
    [ObservableProperty] private string _exchangeApiKey = "";
    [ObservableProperty] private string _exchangeHeaderName = "X-Api-Key";
    [ObservableProperty] private string _exchangeValuePrefix = "";
    [ObservableProperty] private string _exchangeBody = "";
    [ObservableProperty] private string _tokenPath = "access_token";
    [ObservableProperty] private string _expiryPath = "";
    [ObservableProperty] private string _apiKey = "";

    /// <summary>
    /// The placement fields feed FormPlacement, so the summary and labels listed here are
    /// recomputed on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlacementParameterLabel), nameof(DefaultPlacementSummary), nameof(TestPlacementIsBody))]
    private CredentialPlacementLocation _selectedPlacement = CredentialPlacementLocation.Header;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DefaultPlacementSummary))] private string _placementParameter = "X-Api-Key";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DefaultPlacementSummary))] private string _valuePrefix = "";
    /// <summary>
    /// TestPlacementIsBody turns true only once a test endpoint has been typed.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TestPlacementIsBody))] private string _testEndpoint = "";

    /// <summary>What the last Test answered, for the form.</summary>
    [ObservableProperty] private string _testStatus = "";
    /// <summary>The status footer.</summary>
    [ObservableProperty] private string _status = "";
    /// <summary>The sign-in address to open by hand while no browser could be opened for Authorize.</summary>
    [ObservableProperty] private string _signInUrl = "";

    /// <summary>The credential the form edits; null while adding.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(FormHeading), nameof(SaveLabel), nameof(IsConfidential))]
    private CredentialRecord? _editing;

    /// <summary>
    /// Reload runs here so the rows exist as soon as the tab is built.
    /// </summary>
    public CredentialsViewModel(ConfigStoreCache cache, IPlatformLauncher launcher)
    {
        _cache = cache;
        _launcher = launcher;
        Reload();
    }

    /// <summary>
    /// Holds one row per record of the current store, in store order. Reload rebuilds it and keeps
    /// existing row objects where it can.
    /// </summary>
    public ObservableCollection<CredentialItemViewModel> Credentials { get; } = [];

    // ------------------------------------------------------------------ form shape

    public IReadOnlyList<CredentialKindInfo> KindGroups => CredentialKindInfo.All;
    public CredentialKindInfo SelectedKindGroup => CredentialKindInfo.Of(KindGroup);
    public IReadOnlyList<OAuthProviderPreset> ProviderPresets => OAuthProviderPreset.All;
    public IReadOnlyList<string> ExchangeModes { get; } = [ExchangeModeApiKey, ExchangeModeBody];
    public IReadOnlyList<CredentialPlacementLocation> Placements { get; } =
        [CredentialPlacementLocation.Header, CredentialPlacementLocation.Body];

    public bool IsEditMode => Editing is not null;
    public string FormHeading => Editing is { } e ? $"Edit credential '{e.Name}'" : "Add a credential";
    public string SaveLabel => IsEditMode ? "Save changes" : "Add credential";

    public bool IsOAuth2 => KindGroup == CredentialKind.OAuth2;
    public bool IsApiKey => KindGroup == CredentialKind.ApiKey;
    public bool IsServiceLogin => KindGroup == CredentialKind.ClientCredentials;
    public bool IsServiceAccount => KindGroup == CredentialKind.ServiceAccount;
    public bool IsTokenExchange => KindGroup == CredentialKind.TokenExchange;
    /// <summary>
    /// Covers the three kinds that use a client ID and a token endpoint. It gates the preset,
    /// client and extra-parameter fields, and the extra-parameter check in Validate.
    /// </summary>
    private bool IsOAuthClient => KindGroup is CredentialKind.OAuth2 or CredentialKind.DeviceCode or CredentialKind.ClientCredentials;
    public bool ShowProviderPreset => IsOAuthClient;
    public bool ShowClientFields => IsOAuthClient;
    public bool ShowTokenEndpoint => IsOAuthClient;
    public bool ShowExtraParams => IsOAuthClient;
    public bool ShowDeviceEndpoint => KindGroup == CredentialKind.DeviceCode;
    public bool ShowScopes => IsOAuthClient || IsServiceAccount;
    public string ClientSecretLabel => IsServiceLogin ? "Client secret" : "Client secret (blank for a public client)";
    public string ExtraParamsLabel => IsOAuth2 ? "Extra parameters (authorization and token requests)" : "Extra parameters (token request)";

    /// <summary>A client with a secret may turn PKCE off; a public client always uses it.</summary>
    public bool IsConfidential => !string.IsNullOrEmpty(ClientSecret) || !string.IsNullOrEmpty(Editing?.ClientSecret);

    /// <summary>
    /// Exact string comparison against the constants; any other value makes both flags false.
    /// </summary>
    public bool IsExchangeApiKey => SelectedExchangeMode == ExchangeModeApiKey;
    public bool IsExchangeBody => SelectedExchangeMode == ExchangeModeBody;

    /// <summary>
    /// Built from the port in the current configuration. Reload raises a change for it because the
    /// port can change when the store is re-read.
    /// </summary>
    public string RedirectUri => CredentialTokenService.RedirectUri(_cache.Current.OAuthRedirectPort);
    public string RedirectUriHint =>
        "Register exactly this URI as a redirect URI of the OAuth client. MeldeDex listens there only while you authorize.";

    public string PlacementParameterLabel => SelectedPlacement == CredentialPlacementLocation.Header ? "Header name" : "Body field";
    public string DefaultPlacementSummary => FormPlacement().ToString();
    /// <summary>
    /// For example, Body placement with a blank test endpoint gives false, and Body with an
    /// endpoint gives true.
    /// </summary>
    public bool TestPlacementIsBody => SelectedPlacement == CredentialPlacementLocation.Body && !string.IsNullOrWhiteSpace(TestEndpoint);

    /// <summary>
    /// Only the name is trimmed. The prefix stays verbatim, so "Bearer " keeps its trailing space.
    /// </summary>
    private CredentialPlacement FormPlacement() => new()
    {
        Location = SelectedPlacement,
        Name = PlacementParameter.Trim(),
        ValuePrefix = ValuePrefix
    };

    partial void OnKindGroupChanged(CredentialKind value)
    {
        // Swap the placement default only while the user has not typed their own.
        var apiKeyDefault = PlacementParameter == "X-Api-Key" && ValuePrefix == "";
        // Example: switching from ApiKey to OAuth2 while the fields still hold "X-Api-Key" and ""
        // sets them to "Authorization" and "Bearer ". Once the user has edited either field,
        // neither condition holds and nothing changes.
        var bearerDefault = PlacementParameter == "Authorization" && ValuePrefix == "Bearer ";
        if (value == CredentialKind.ApiKey && bearerDefault) (PlacementParameter, ValuePrefix) = ("X-Api-Key", "");
        else if (value != CredentialKind.ApiKey && apiKeyDefault) (PlacementParameter, ValuePrefix) = ("Authorization", "Bearer ");
    }

    partial void OnSelectedPresetChanged(OAuthProviderPreset? value)
    {
        // A null preset or "custom" leaves the typed endpoints alone. Other presets blank any
        // endpoint they lack, but a null Scopes or ExtraParams keeps what was typed.
        if (value is null || value.Key == "custom") return;
        Authority = value.Authority ?? "";
        AuthorizationEndpoint = value.AuthorizationEndpoint ?? "";
        TokenEndpoint = value.TokenEndpoint ?? "";
        DeviceAuthorizationEndpoint = value.DeviceAuthorizationEndpoint ?? "";
        if (value.Scopes is not null) Scopes = value.Scopes;
        if (value.ExtraParams is not null) ExtraParams = value.ExtraParams;
    }

    // ------------------------------------------------------------------ list

    /// <summary>Re-reads the credentials of <see cref="ConfigStoreCache.Current"/>.</summary>
    public void Reload()
    {
        // Rows of records still held keep their last test, error and pending device code.
        var rows = Credentials.ToDictionary(c => c.Credential);
        Credentials.Clear();
        foreach (var record in _cache.Current.Credentials)
        {
            // Records that are new get a fresh row. Rows whose record left the store are simply
            // not re-added.
            var row = rows.TryGetValue(record, out var keep) ? keep : new CredentialItemViewModel(record, this);
            row.Refresh();
            Credentials.Add(row);
        }
        // If the edited record was deleted or the store was replaced, the form resets. Otherwise
        // Save would change a record that is no longer in the store.
        if (Editing is not null && !_cache.Current.Credentials.Contains(Editing)) ClearForm();
        OnPropertyChanged(nameof(RedirectUri));
    }

    /// <summary>
    /// Writes the whole store. On failure it keeps the in-memory change, logs the exception,
    /// reports both outcomes in Status and returns false.
    /// </summary>
    private async Task<bool> SaveStoreAsync(string done)
    {
        try
        {
            await _cache.SaveAsync();
            Status = done;
            return true;
        }
        catch (Exception e)
        {
            Status = $"{done} — but not saved to the vault: {e.Message}";
            ActivityLog.Error($"Credentials: saving failed: {e}");
            return false;
        }
    }

    // ------------------------------------------------------------------ add / edit

    [RelayCommand]
    private async Task Save()
    {
        // Validate returns the first problem it finds; nothing is changed while one remains.
        if (Validate() is { } problem)
        {
            Status = problem;
            return;
        }
        var store = _cache.Current;
        // An edit changes the existing record object in place; an add creates a new one that is
        // appended below.
        var record = Editing ?? new CredentialRecord();
        // Computed before the fields are overwritten, because these comparisons need the old
        // values.
        var kindChanged = Editing is not null && Editing.Kind != KindGroup;
        // Uses Trim on the form values, so a blank field equals a stored null. For example, stored
        // ClientId null and form "" count as unchanged.
        var endpointsChanged = Editing is not null && (Editing.ClientId != Trim(ClientId) || Editing.TokenEndpoint != Trim(TokenEndpoint)
            || Editing.Authority != Trim(Authority) || Editing.ExchangeEndpoint != Trim(ExchangeEndpoint));
        record.Name = Name.Trim();
        record.Kind = KindGroup;
        record.DefaultPlacement = FormPlacement();
        record.TestEndpoint = Trim(TestEndpoint);
        record.ProviderPreset = SelectedPreset?.Key;
        record.ClientId = Trim(ClientId);
        record.Authority = Trim(Authority);
        record.AuthorizationEndpoint = Trim(AuthorizationEndpoint);
        record.TokenEndpoint = Trim(TokenEndpoint);
        record.DeviceAuthorizationEndpoint = Trim(DeviceAuthorizationEndpoint);
        record.Scopes = Trim(Scopes);
        // PKCE is forced on when no secret is typed or stored. A public client with the box
        // unchecked still saves true.
        record.UsePkce = UsePkce || !IsConfidential;
        record.ExtraParams = Trim(ExtraParams);
        record.SecretInBody = SecretInBody;
        record.ServiceAccountSubject = Trim(ServiceAccountSubject);
        record.ExchangeEndpoint = Trim(ExchangeEndpoint);
        record.ExchangeMode = IsExchangeBody ? ExchangeMode.JsonBody : ExchangeMode.ApiKey;
        record.ExchangeHeaderName = Trim(ExchangeHeaderName);
        record.ExchangeValuePrefix = ExchangeValuePrefix;
        record.TokenPath = Trim(TokenPath);
        record.ExpiryPath = Trim(ExpiryPath);
        // Secrets: blank on edit keeps the stored one.
        if (!string.IsNullOrWhiteSpace(ApiKey)) record.ApiKey = ApiKey.Trim();
        // ClientSecret drops the tokens through the check below; the other new inputs clear them
        // right here, since the old tokens were minted from the old input.
        if (!string.IsNullOrWhiteSpace(ClientSecret)) record.ClientSecret = ClientSecret.Trim();
        if (ServiceAccountJson.Length > 0) { record.ServiceAccountJson = ServiceAccountJson.Trim(); record.ClearTokens(); }
        if (!string.IsNullOrWhiteSpace(ExchangeApiKey)) { record.ExchangeApiKey = ExchangeApiKey; record.ClearTokens(); }
        if (ExchangeBody.Length > 0) { record.ExchangeBody = ExchangeBody; record.ClearTokens(); }
        // A changed kind, client ID, token endpoint, authority or exchange endpoint also
        // invalidates the stored tokens.
        if (kindChanged || endpointsChanged || !string.IsNullOrWhiteSpace(ClientSecret)) record.ClearTokens();

        // Read before ClearForm sets Editing to null.
        var added = Editing is null;
        if (added) store.Credentials.Add(record);
        else if (Credentials.FirstOrDefault(i => i.Credential == record) is { } row) row.TestResult = row.Error = null;
        // The form is reset and the rows rebuilt before saving, so the list shows the change even
        // if the vault write fails.
        ClearForm();
        Reload();
        ActivityLog.Write($"Credential '{record.Name}' {(added ? "added" : "changed")}.");
        await SaveStoreAsync(added ? $"Added credential '{record.Name}'." : $"Saved credential '{record.Name}'.");
    }

    /// <summary>
    /// Maps blank to null and trims everything else, e.g. "  " gives null and " a " gives "a".
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Null when the form may be saved, else what to fix.</summary>
    private string? Validate()
    {
        // The name is required before any kind-specific check runs.
        if (string.IsNullOrWhiteSpace(Name)) return "Give the credential a name.";
        // Names must be unique ignoring case and surrounding spaces. The edited record is skipped
        // so it can keep its own name.
        if (_cache.Current.Credentials.Any(c => c != Editing && string.Equals(c.Name, Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return $"A credential named '{Name.Trim()}' already exists.";
        // An edit that keeps the kind may leave secret fields blank and keep the stored ones.
        // Switching kind requires the new kind's secret to be given.
        var keepsSecret = Editing is not null && Editing.Kind == KindGroup;
        // Cases are tried in order and the first match returns. For example, ClientCredentials
        // with a blank client ID stops at the client-ID case before the endpoint or secret checks.
        switch (KindGroup)
        {
            case CredentialKind.ApiKey when string.IsNullOrWhiteSpace(ApiKey) && !(keepsSecret && !string.IsNullOrEmpty(Editing!.ApiKey)):
                return "Paste the API key.";
            case CredentialKind.OAuth2 or CredentialKind.DeviceCode or CredentialKind.ClientCredentials when string.IsNullOrWhiteSpace(ClientId):
                return "Fill in the client ID.";
            // An authority means the endpoints come from OIDC discovery. Without one, both
            // endpoints must be typed.
            case CredentialKind.OAuth2 when string.IsNullOrWhiteSpace(Authority)
                                            && (string.IsNullOrWhiteSpace(AuthorizationEndpoint) || string.IsNullOrWhiteSpace(TokenEndpoint)):
                return "Give an authority (OIDC discovery), or both the authorization and the token endpoint.";
            case CredentialKind.DeviceCode when string.IsNullOrWhiteSpace(Authority)
                                                && (string.IsNullOrWhiteSpace(DeviceAuthorizationEndpoint) || string.IsNullOrWhiteSpace(TokenEndpoint)):
                return "Give the device authorization endpoint and the token endpoint.";
            case CredentialKind.ClientCredentials when string.IsNullOrWhiteSpace(Authority) && string.IsNullOrWhiteSpace(TokenEndpoint):
                return "Give the token endpoint.";
            case CredentialKind.ClientCredentials when string.IsNullOrWhiteSpace(ClientSecret) && !(keepsSecret && !string.IsNullOrEmpty(Editing!.ClientSecret)):
                return "Fill in the client secret.";
            // The JSON is parsed when a new one is pasted or none is stored; a parse
            // CredentialException becomes the message. A blank field with stored JSON skips the
            // parse.
            case CredentialKind.ServiceAccount when ServiceAccountJson.Length > 0 || !(keepsSecret && !string.IsNullOrEmpty(Editing!.ServiceAccountJson)):
                try { CredentialTokenService.ParseServiceAccount(ServiceAccountJson, null, null); }
                catch (CredentialException e) { return e.Message; }
                break;
            case CredentialKind.TokenExchange:
                // The endpoint must parse as an absolute URI once trimmed.
                if (!Uri.TryCreate(ExchangeEndpoint.Trim(), UriKind.Absolute, out _)) return "The exchange endpoint must be a full URL.";
                if (string.IsNullOrWhiteSpace(TokenPath)) return "Give the token path, e.g. access_token.";
                if (IsExchangeApiKey && string.IsNullOrWhiteSpace(ExchangeApiKey) && !(keepsSecret && !string.IsNullOrEmpty(Editing!.ExchangeApiKey)))
                    return "Paste the API key that is traded for the token.";
                if (IsExchangeApiKey && string.IsNullOrWhiteSpace(ExchangeHeaderName)) return "Give the header the API key is sent in.";
                // The body is checked only for JSON syntax, when a new body is typed or none is
                // stored. The parsed document is disposed at once.
                if (IsExchangeBody && (ExchangeBody.Length > 0 || !(keepsSecret && !string.IsNullOrEmpty(Editing!.ExchangeBody))))
                {
                    try { System.Text.Json.JsonDocument.Parse(ExchangeBody).Dispose(); }
                    catch (System.Text.Json.JsonException) { return "The request body is not valid JSON."; }
                }
                break;
        }
        // Extra parameters are parsed only for the kinds whose form shows them.
        if (IsOAuthClient)
        {
            try { CredentialTokenService.ParseExtraParams(ExtraParams); }
            catch (CredentialException e) { return e.Message; }
        }
        // The placement name cannot be blank; the message follows the chosen location.
        if (string.IsNullOrWhiteSpace(PlacementParameter))
            return SelectedPlacement == CredentialPlacementLocation.Header ? "Give the header name." : "Give the body field name.";
        // Whatever CheckTestEndpoint returns, a message or null, is the final answer.
        return CredentialTokenService.CheckTestEndpoint(TestEndpoint);
    }

    [RelayCommand]
    private void Edit(CredentialItemViewModel? item)
    {
        // A null row does nothing.
        if (item is null) return;
        var c = item.Credential;
        // Editing is set first so IsConfidential and the heading follow the record while the
        // fields fill.
        Editing = c;
        // The kind is set before the placement fields below, so any default swap by
        // OnKindGroupChanged is overwritten by the record's values.
        KindGroup = c.Kind;
        Name = c.Name;
        // An unknown or missing preset key falls back to the first preset. The preset is set
        // before the endpoints, so the values it copies in are replaced by the record's own.
        SelectedPreset = OAuthProviderPreset.All.FirstOrDefault(p => p.Key == c.ProviderPreset) ?? OAuthProviderPreset.All[0];
        ClientId = c.ClientId ?? "";
        Authority = c.Authority ?? "";
        AuthorizationEndpoint = c.AuthorizationEndpoint ?? "";
        TokenEndpoint = c.TokenEndpoint ?? "";
        DeviceAuthorizationEndpoint = c.DeviceAuthorizationEndpoint ?? "";
        Scopes = c.Scopes ?? "";
        UsePkce = c.UsePkce;
        ExtraParams = c.ExtraParams ?? "";
        SecretInBody = c.SecretInBody;
        ServiceAccountSubject = c.ServiceAccountSubject ?? "";
        ExchangeEndpoint = c.ExchangeEndpoint ?? "";
        // Any mode other than JsonBody shows as the API key mode.
        SelectedExchangeMode = c.ExchangeMode == ExchangeMode.JsonBody ? ExchangeModeBody : ExchangeModeApiKey;
        ExchangeHeaderName = c.ExchangeHeaderName ?? "";
        ExchangeValuePrefix = c.ExchangeValuePrefix ?? "";
        TokenPath = c.TokenPath ?? "";
        ExpiryPath = c.ExpiryPath ?? "";
        // The record's placement replaces whatever the kind change put in these fields.
        SelectedPlacement = c.DefaultPlacement.Location;
        PlacementParameter = c.DefaultPlacement.Name;
        ValuePrefix = c.DefaultPlacement.ValuePrefix;
        TestEndpoint = c.TestEndpoint ?? "";
        // Secrets are never shown again: blank keeps them.
        ApiKey = ClientSecret = ServiceAccountJson = ExchangeApiKey = ExchangeBody = "";
        // Shows the row's last test result, or blank when it has none.
        TestStatus = item.TestResult is { } t ? $"Last test: {t}" : "";
        Status = $"Editing '{c.Name}'. Leave a secret blank to keep it.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // ClearForm leaves KindGroup unchanged.
        ClearForm();
        Status = "Edit cancelled.";
    }

    /// <summary>
    /// Resets every field except the kind. The placement defaults are then picked for the current
    /// kind.
    /// </summary>
    private void ClearForm()
    {
        Editing = null;
        // Secrets are blanked too, so nothing typed stays in the form.
        Name = ClientId = ClientSecret = Authority = AuthorizationEndpoint = TokenEndpoint = DeviceAuthorizationEndpoint = "";
        Scopes = ExtraParams = ServiceAccountJson = ServiceAccountSubject = ExchangeEndpoint = ExchangeApiKey = "";
        ExchangeValuePrefix = ExchangeBody = ExpiryPath = ApiKey = TestEndpoint = TestStatus = "";
        ExchangeHeaderName = "X-Api-Key";
        TokenPath = "access_token";
        SelectedExchangeMode = ExchangeModeApiKey;
        SelectedPreset = OAuthProviderPreset.All[0];
        UsePkce = true;
        SecretInBody = false;
        SelectedPlacement = CredentialPlacementLocation.Header;
        (PlacementParameter, ValuePrefix) = KindGroup == CredentialKind.ApiKey ? ("X-Api-Key", "") : ("Authorization", "Bearer ");
    }

    [RelayCommand]
    private async Task Delete(CredentialItemViewModel? item)
    {
        // A null row does nothing.
        if (item is null) return;
        var store = _cache.Current;
        var id = item.Credential.Id;
        // Collects every route, embedding provider and decision model that refers to this
        // credential's Id.
        var users = store.Routes.Where(r => r.Credentials.Any(rc => rc.CredentialId == id)).Select(r => $"route '{r.Name}'")
            .Concat(store.EmbeddingProviders.Where(p => p.CredentialId == id).Select(p => $"embedding provider '{p.Name}'"))
            .Concat(store.DecisionModels.Where(d => d.CredentialId == id).Select(d => $"decision model '{d.Name}'"))
            .ToList();
        // Deletion is refused while any such user exists, and the message names them all.
        if (users.Count > 0)
        {
            Status = $"'{item.Credential.Name}' is still used by {string.Join(", ", users)} — detach it there first.";
            return;
        }
        // The record leaves the store before Reload, so its row disappears; the form resets if it
        // was being edited.
        store.Credentials.Remove(item.Credential);
        if (Editing == item.Credential) ClearForm();
        Reload();
        // The removed record object is still held by the row, so its name is still readable here.
        ActivityLog.Write($"Credential '{item.Credential.Name}' deleted.");
        await SaveStoreAsync($"Deleted credential '{item.Credential.Name}'.");
    }

    // ------------------------------------------------------------------ tokens

    /// <summary>Authorize: browser sign-in (user login) or device code; for a pending device code,
    /// opens the verification page again.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Connect(CredentialItemViewModel? item)
    {
        // A null row does nothing.
        if (item is null) return;
        var c = item.Credential;
        // Checked before Busy, since the row stays busy while a device code is polled. A second
        // click only reopens the verification page.
        if (item.PendingDevice is { } pending)
        {
            // The complete URI is preferred when given; otherwise the plain verification address
            // is used.
            await OpenSignInAsync(c, pending.VerificationUriComplete ?? pending.VerificationUri);
            return;
        }
        // Concurrent executions are allowed so other rows can authorize at the same time; this
        // check stops a second flow on the same row.
        if (item.Busy) return;
        await RunAsync(item, "Authorize", async ct =>
        {
            switch (c.Kind)
            {
                case CredentialKind.OAuth2:
                    Status = $"Sign in to '{c.Name}' in the browser that just opened…";
                    // SignInUrl is cleared however the sign-in ends.
                    try { await _tokens.AuthorizeInteractiveAsync(c, _cache.Current.OAuthRedirectPort, url => OpenSignInAsync(c, url), ct); }
                    finally { SignInUrl = ""; }
                    break;
                case CredentialKind.DeviceCode:
                    var start = await _tokens.StartDeviceCodeAsync(c, ct);
                    // Stays set while polling so a repeated Authorize reopens the page, and is
                    // cleared in the finally.
                    item.PendingDevice = start;
                    Status = $"Enter the code {start.UserCode} at {start.VerificationUri} — waiting for approval…";
                    try { await _tokens.PollDeviceCodeAsync(c, start, ct); }
                    finally { item.PendingDevice = null; SignInUrl = ""; }
                    break;
                default:
                    // Other kinds mint a token directly. An API key throws a CredentialException,
                    // whose message RunAsync shows on the row.
                    await MintAsync(c, ct);
                    break;
            }
            // The expiry, when known, is shown in local time.
            return $"'{c.Name}' connected" + (c.AccessTokenExpiresUtc is { } exp ? $"; the token expires {exp.ToLocalTime():yyyy-MM-dd HH:mm}." : ".");
        });
    }

    /// <summary>Opens the sign-in (or device verification) page; when no browser opens, says so and shows
    /// the address to open by hand while the sign-in is still awaited.</summary>
    private async Task OpenSignInAsync(CredentialRecord c, string url)
    {
        // A launcher failure is not rethrown. The address goes to SignInUrl for the user to open,
        // and the sign-in keeps waiting.
        try { await _launcher.OpenUrlAsync(url); }
        catch (Exception e)
        {
            ActivityLog.Error($"Credential '{c.Name}': the browser could not be opened: {e.Message}");
            SignInUrl = url;
            Status = $"No browser could be opened for '{c.Name}'. Open the address below in a browser yourself — MeldeDex keeps waiting for the sign-in.";
        }
    }

    /// <summary>
    /// Picks the token call by kind; anything else, such as an API key, throws.
    /// </summary>
    private Task MintAsync(CredentialRecord c, CancellationToken ct) => c.Kind switch
    {
        CredentialKind.ClientCredentials => _tokens.MintClientCredentialsAsync(c, ct),
        CredentialKind.ServiceAccount => _tokens.MintServiceAccountAsync(c, ct),
        CredentialKind.TokenExchange => _tokens.ExchangeAsync(c, ct),
        _ => throw new CredentialException("An API key has no token to get.")
    };

    /// <summary>Refresh: renews the token with the refresh token (user login, device code) or mints a new one (app logins).</summary>
    [RelayCommand]
    private Task Refresh(CredentialItemViewModel? item) => item is null || item.Busy ? Task.CompletedTask : RunAsync(item, "Refresh", async ct =>
    {
        // A null or busy row returns a completed task without doing anything.
        var c = item.Credential;
        // User-login kinds renew with their refresh token; app logins mint a fresh token.
        if (c.Kind is CredentialKind.OAuth2 or CredentialKind.DeviceCode) await _tokens.RefreshAsync(c, ct);
        else await MintAsync(c, ct);
        return $"'{c.Name}' renewed" + (c.AccessTokenExpiresUtc is { } exp ? $"; the token expires {exp.ToLocalTime():yyyy-MM-dd HH:mm}." : ".");
    });

    /// <summary>Disconnect: forgets the tokens.</summary>
    [RelayCommand]
    private async Task Disconnect(CredentialItemViewModel? item)
    {
        if (item is null) return;
        // Clears tokens, error and last test, refreshes the row, then saves the store.
        item.Credential.ClearTokens();
        item.Error = null;
        item.TestResult = null;
        item.Refresh();
        ActivityLog.Write($"Credential '{item.Credential.Name}' disconnected.");
        await SaveStoreAsync($"'{item.Credential.Name}' disconnected; its tokens are forgotten.");
    }

    /// <summary>Test: one GET to the test endpoint with the credential at its default placement.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Test(CredentialItemViewModel? item)
    {
        // A null or busy row does nothing.
        if (item is null || item.Busy) return;
        var c = item.Credential;
        // The old result is cleared so a failed test leaves no stale pass on the row.
        item.TestResult = null;
        // Snapshot taken before the test, to detect a token the test renewed.
        var before = (c.AccessToken, c.AccessTokenExpiresUtc);
        // A test alone does not write the store, so only the status is set on success.
        await RunAsync(item, "Test", async ct =>
        {
            var result = await _tokens.TestAsync(c, ct);
            item.TestResult = result.ToString();
            TestStatus = $"Test of '{c.Name}': {result}" + (result.Passed ? " — passed." : " — only 200 passes.");
            return TestStatus;
        }, save: false);
        // RunAsync puts any failure on item.Error, and the form then shows that failure.
        if (item.Error is { } error) TestStatus = $"Test of '{c.Name}' failed: {error}";
        // A token renewed for the test is kept.
        if (before != (c.AccessToken, c.AccessTokenExpiresUtc)) await SaveStoreAsync(Status);
    }

    /// <summary>
    /// The shared runner for token commands. It passes CancellationToken.None, so the actions
    /// cannot be cancelled from here.
    /// </summary>
    private async Task RunAsync(CredentialItemViewModel item, string what, Func<CancellationToken, Task<string>> action, bool save = true)
    {
        item.Busy = true;
        // The row's previous error is cleared before the new run.
        item.Error = null;
        try
        {
            // The action returns the success message that is logged and shown.
            var done = await action(CancellationToken.None);
            item.Refresh();
            ActivityLog.Write(done);
            // With save true the store is written; otherwise only Status is set.
            if (save) await SaveStoreAsync(done);
            else Status = done;
        }
        catch (Exception e)
        {
            // CredentialException messages are shown as they are; other exceptions are prefixed,
            // e.g. "Refresh failed: …".
            item.Error = e is CredentialException ? e.Message : $"{what} failed: {e.Message}";
            Status = $"'{item.Credential.Name}': {item.Error}";
            ActivityLog.Error($"Credential '{item.Credential.Name}': {what} failed: {e.Message}");
        }
        finally
        {
            // Busy is reset and the row refreshed whether the action succeeded or threw.
            item.Busy = false;
            item.Refresh();
        }
    }
}
