/*
 * Turns a choice on the Setup screen into a VaultConnection that VaultService puts in use. The
 * choice can be a listed vault, a picked file, a new vault or single use, and passwords come from
 * an injected dialog callback. Every command runs through Busy, which ignores new work while one
 * runs and turns I/O, data, operation and access errors into Status. Before connecting, GoOnAsync
 * checks the connection's listen port. If the port is taken, the connection waits in _pending
 * behind the port card until UsePort finishes it or another choice locks it. When the vault
 * closes, the screen is marked disconnected and the vault lists are rebuilt.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeldeDex.Core.Session;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;

namespace MeldeDex.UI.ViewModels;

/// <summary>What the password dialog is asked: a title, a message, and whether the password is entered twice (a new vault).</summary>
public sealed record PasswordRequest(string Title, string Message, bool Confirm);

/// <summary>What the password dialog answers; <see cref="Repeat"/> is the second entry of a new password.</summary>
public sealed record PasswordEntry(string Password, string? Repeat)
{
    /// <summary>Why the entry is refused, or null.</summary>
    public string? Problem(bool confirm) =>
        string.IsNullOrWhiteSpace(Password) ? "Enter a password; it cannot be empty."
        : confirm && Password != Repeat ? "The two passwords do not match."
        : null;
}

/// <summary>The Setup screen: which vault to open (or a new one, or single use), the listen-port check
/// when connecting, and the old store.dat card.</summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly VaultService _vault;
    private readonly Func<PasswordRequest, Task<PasswordEntry?>> _askPassword;
    private readonly Func<Task<string?>> _pickVaultFile;
    /// <summary>
    /// A connection whose listen port was taken, held while the port card shows; GoOnAsync sets it,
    /// and Finish or DropPendingAsync clears it.
    /// </summary>
    private VaultConnection? _pending;

    [ObservableProperty] private string _chosenPort = "";
    /// <summary>
    /// PortInUse is also UsePort's CanExecute, so every change re-queries that command and
    /// ShowChoice.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowChoice))] [NotifyCanExecuteChangedFor(nameof(UsePortCommand))]
    private bool _portInUse;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _disconnected;
    [ObservableProperty] private bool _showCorruptStore;
    [ObservableProperty] private string _status = "";

    /// <param name="askPassword">Asks for a password (the composition root wires the password dialog); null = cancelled.</param>
    /// <param name="pickVaultFile">Asks for a vault file to open; null = cancelled.</param>
    public SetupViewModel(VaultService vault, Func<PasswordRequest, Task<PasswordEntry?>> askPassword, Func<Task<string?>> pickVaultFile)
    {
        _vault = vault;
        _askPassword = askPassword;
        _pickVaultFile = pickVaultFile;
        // Only a close matters here: the screen switches to its disconnected state and re-reads
        // the known vaults.
        _vault.OpenChanged += (_, _) =>
        {
            if (_vault.IsOpen) return;
            Disconnected = true;
            Recheck();
        };
        // Lets VaultService ask again after an idle lock; a cancel or an empty password yields
        // null, and AskAsync has already put the reason in Status.
        _vault.AskUnlockPassword = async name => (await AskAsync(new PasswordRequest($"Unlock vault '{name}'",
            "The vault was locked after being idle. Enter its password to save again.", Confirm: false)))?.Password;
        // The program's start: the old store.dat goes; the card shows only when it could not.
        if (File.Exists(OldStorePath))
            EraseOldStore();
        // Recheck also writes Status, so the erase message from EraseOldStore is replaced by the
        // vault count.
        Recheck();
    }

    /// <summary>The vault groups: current, recent, found in the data folder, and a new vault.</summary>
    public ObservableCollection<VaultChoiceGroupViewModel> Choices { get; } = [];

    /// <summary>Choices outside the groups: "Open file…".</summary>
    public ObservableCollection<VaultChoiceViewModel> Actions { get; } =
        [new(new VaultChoice(VaultChoiceType.OpenFile, null, null, null), "Open file…")];

    public bool ShowChoice => !PortInUse;

    public string VaultLocation => $"an encrypted file under {Path.Combine(_vault.DataFolder, "vaults")}";

    public string OldStorePath => Path.Combine(_vault.DataFolder, "store.dat");

    [RelayCommand]
    private void Recheck()
    {
        var known = _vault.Known.List();
        // Each button is labelled by the choice's Id, or by the file name of its Path when it has
        // no Id.
        VaultChoiceGroupViewModel Group(string title, params VaultChoiceType[] types) =>
            new(title, known.Where(c => types.Contains(c.Type)).Select(c => new VaultChoiceViewModel(c, c.Id?.Value ?? Path.GetFileName(c.Path!))));
        Choices.Clear();
        Choices.Add(Group("The current vault", VaultChoiceType.CurrentFile, VaultChoiceType.CurrentFull));
        Choices.Add(Group("Recent vaults", VaultChoiceType.RecentCacheFile, VaultChoiceType.RecentCache));
        Choices.Add(Group("Vaults found in the data folder", VaultChoiceType.SuggestedCacheFile, VaultChoiceType.SuggestedCache));
        // This group has no buttons, only a Fallback, so the view shows one button that reaches
        // Select through UseGroup.
        Choices.Add(new VaultChoiceGroupViewModel("a new vault", [], new VaultChoice(VaultChoiceType.New, null, null, null)));
        ShowCorruptStore = File.Exists(OldStorePath);
        Status = known.Count == 0 ? "No vault found yet." : $"{known.Count} vault(s) found.";
    }

    /// <summary>
    /// Uses the group's first listed vault; an empty group uses its Fallback, and a group with
    /// neither does nothing.
    /// </summary>
    [RelayCommand]
    private Task UseGroup(VaultChoiceGroupViewModel group) =>
        group.Choices.FirstOrDefault()?.Choice is { } first ? Select(first)
        : group.Fallback is { } fallback ? Select(fallback)
        : Task.CompletedTask;

    [RelayCommand]
    private Task SelectChoice(VaultChoiceViewModel choice) => Select(choice.Choice);

    [RelayCommand]
    private Task StartSingleUse() => Busy(async () =>
    {
        // A vault left unlocked by the port card is locked before single use starts.
        await DropPendingAsync();
        await GoOnAsync(_vault.SingleUse());
    });

    [RelayCommand(CanExecute = nameof(PortInUse))]
    private Task UsePort() => Busy(async () =>
    {
        if (_pending is null)
            return;
        // Surrounding spaces are trimmed, so " 8081 " passes; 0 and 65536 fail the range check.
        if (!int.TryParse(ChosenPort.Trim(), out int port) || port is < 1 or > 65535)
        {
            Status = "Enter a port number from 1 to 65535.";
            return;
        }
        if (!IsPortFree(port))
        {
            Status = $"Port {port} is in use too; pick another.";
            return;
        }
        // The port is written into the pending connection's store before Finish connects it; a
        // sync follows only if the service then reports a connection.
        _pending.Store.ListenPort = port;
        Finish(_pending);
        if (_vault.IsConnected)
            await _vault.SyncAsync();
    });

    [RelayCommand]
    private void EraseOldStore()
    {
        try
        {
            File.Delete(OldStorePath);
            ActivityLog.Write($"The old {OldStorePath} was erased.");
            Status = "The old store.dat was erased.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Status = $"Could not erase {OldStorePath}: {e.Message}";
        }
        // The card is read from the disk again, so it stays when the delete failed.
        ShowCorruptStore = File.Exists(OldStorePath);
    }

    /// <summary>True when nothing listens on the loopback <paramref name="port"/>.</summary>
    public static bool IsPortFree(int port)
    {
        try
        {
            // Binding and releasing a loopback listener is the test; any SocketException counts as
            // taken.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private Task Select(VaultChoice choice) => Busy(async () =>
    {
        // Any new choice first locks a vault still waiting on the port card.
        await DropPendingAsync();
        switch (choice.Type)
        {
            case VaultChoiceType.New:
                var entry = await AskAsync(new PasswordRequest("New vault",
                    "Choose the vault's password and enter it twice. It cannot be recovered if you forget it.", Confirm: true));
                // A null entry covers both a cancel and a refused password; AskAsync has set
                // Status either way.
                if (entry is not null)
                    await GoOnAsync(await _vault.CreateVaultAsync(entry.Password));
                break;
            case VaultChoiceType.OpenFile:
                // A cancelled pick or an empty path does nothing.
                if (await _pickVaultFile() is { Length: > 0 } picked)
                    await OpenAsync(picked);
                break;
            default:
                // Listed vaults open by their stored path.
                await OpenAsync(choice.Path!);
                break;
        }
    });

    private async Task OpenAsync(string path)
    {
        var entry = await AskAsync(new PasswordRequest($"Open vault '{Path.GetFileNameWithoutExtension(path)}'", "Enter the vault's password.", Confirm: false));
        if (entry is null)
            return;
        // A wrong password surfaces as CryptographicException, which Busy does not catch, so it
        // becomes a status message here.
        try
        {
            await GoOnAsync(await _vault.OpenVaultAsync(path, entry.Password));
        }
        catch (CryptographicException)
        {
            Status = "Wrong password: the vault was not opened.";
        }
    }

    private async Task<PasswordEntry?> AskAsync(PasswordRequest request)
    {
        var entry = await _askPassword(request);
        if (entry is null)
        {
            Status = "Cancelled.";
            return null;
        }
        // An empty or blank password is refused first; only a confirmed request also compares
        // Repeat.
        if (entry.Problem(request.Confirm) is { } problem)
        {
            Status = problem;
            return null;
        }
        return entry;
    }

    /// <summary>Checks the listen port, then puts the configuration in use, or shows the port card.</summary>
    private Task GoOnAsync(VaultConnection connection)
    {
        int port = connection.Store.ListenPort;
        if (IsPortFree(port))
        {
            Finish(connection);
            return Task.CompletedTask;
        }
        _pending = connection;
        // Suggests the first free port among the next 200 above the taken one that does not exceed
        // 65535, e.g. 8080 taken and 8081 free gives "8081". When none is found, FirstOrDefault
        // yields 0, which UsePort's range check refuses.
        ChosenPort = Enumerable.Range(port + 1, 200).FirstOrDefault(p => p <= 65535 && IsPortFree(p)).ToString();
        PortInUse = true;
        Status = $"Port {port} is already in use.";
        return Task.CompletedTask;
    }

    /// <summary>Another choice leaves the port card: the vault it held unlocked is locked again.</summary>
    private async Task DropPendingAsync()
    {
        // Only a connection that carries a Vault is locked; one without a Vault is simply dropped.
        if (_pending?.Vault is { } unlocked)
            await unlocked.LockAsync();
        _pending = null;
        PortInUse = false;
    }

    private void Finish(VaultConnection connection)
    {
        // The port card and the disconnected flag are cleared before Connect, and Status is
        // emptied after it.
        _pending = null;
        PortInUse = false;
        Disconnected = false;
        _vault.Connect(connection);
        Status = "";
    }

    private async Task Busy(Func<Task> work)
    {
        // A second command while one runs is ignored, not queued, e.g. a double click.
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            // Only I/O, data format, invalid operation and access errors become Status and a log
            // line; any other exception leaves the command.
            await work();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            ActivityLog.Error($"Setup: {e.Message}");
            Status = e.Message;
        }
        finally
        {
            // Reset in finally, so a failed command still leaves the screen usable.
            IsBusy = false;
        }
    }
}
