using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;
using MeldeDex.Core.Models;
using MeldeDex.Core.Storage;
using MeldeDex.UI.Services;
using MeldeDex.UI.ViewModels;

namespace MeldeDex.Tests.Credentials;

/// <summary>A tiny HTTP server on 127.0.0.1 and a random port, answering with <c>handle</c>.</summary>
public sealed class TinyServer : IDisposable
{
    public sealed record Reply(int Status, object? Json = null, string? Location = null);

    private readonly HttpListener listener = new();
    public string Base { get; }

    public TinyServer(Func<HttpListenerRequest, NameValueCollection, Reply> handle)
    {
        // The probe listener is stopped before this, so HttpListener can bind the port it found.
        Base = $"http://127.0.0.1:{FreePort()}";
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        // The loop is not awaited. Closing the listener makes GetContextAsync throw, which ends
        // the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Every request body is read as form fields; a GET gives an empty collection.
                var form = HttpUtility.ParseQueryString(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                var reply = handle(ctx.Request, form);
                ctx.Response.StatusCode = reply.Status;
                if (reply.Location is not null) ctx.Response.RedirectLocation = reply.Location;
                // A reply without Json still sends an empty body labelled application/json.
                var bytes = Encoding.UTF8.GetBytes(reply.Json is null ? "" : JsonSerializer.Serialize(reply.Json));
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}

/// <summary>A browser that follows the authorization redirect to the loopback callback, as a user's would.</summary>
public sealed class BrowserLauncher : IPlatformLauncher
{
    public readonly List<string> Opened = [];
    public bool NoBrowser;
    public Task OpenPathAsync(string path) => throw new NotSupportedException();

    public Task OpenUrlAsync(string url)
    {
        if (NoBrowser) throw new System.ComponentModel.Win32Exception(2); // as when no browser is installed
        Opened.Add(url);
        // HttpClient follows redirects, so the authorization 302 reaches the loopback callback.
        // The request is not awaited, so OpenUrlAsync returns before sign-in completes, as with a
        // real browser.
        _ = Task.Run(() => new HttpClient().GetAsync(url));
        return Task.CompletedTask;
    }
}

/// <summary>The Credentials tab as the composition root joins it, saving to a vault kept as JSON.</summary>
public sealed class CredentialsKit : IConfigVault
{
    public string Json = "";
    public readonly ConfigStoreCache Cache = new();
    public readonly BrowserLauncher Launcher = new();
    public readonly CredentialsViewModel Vm;

    public CredentialsKit()
    {
        // DataFolder is static, so every kit in the process points the activity log at its own
        // folder.
        ActivityLog.DataFolder = Directory.CreateTempSubdirectory("meldedex-credentials-").FullName;
        // A free port is chosen for the OAuth redirect so the loopback callback can bind it during
        // the test.
        Cache.Attach(new ConfigStore { OAuthRedirectPort = TinyServer.FreePort() }, this);
        Vm = new CredentialsViewModel(Cache, Launcher);
    }

    public Task WriteAsync(ConfigStore store, CancellationToken cancellationToken = default)
    {
        Json = JsonSerializer.Serialize(store);
        return Task.CompletedTask;
    }

    /// <summary>The tab on what the vault holds, as after a restart.</summary>
    public CredentialsViewModel Restart()
    {
        var cache = new ConfigStoreCache();
        cache.Attach(JsonSerializer.Deserialize<ConfigStore>(Json)!, this);
        return new CredentialsViewModel(cache, Launcher);
    }

    /// <summary>Fills the form and saves; returns the new row (null when refused).</summary>
    public async Task<CredentialItemViewModel?> Add(CredentialKind kind, string name, Action<CredentialsViewModel> fill)
    {
        Vm.KindGroup = kind;
        Vm.Name = name;
        fill(Vm);
        await Vm.SaveCommand.ExecuteAsync(null);
        // The row is found by name, so a refused save returns null only when no row of that name
        // already exists.
        return Vm.Credentials.FirstOrDefault(c => c.Credential.Name == name);
    }
}
