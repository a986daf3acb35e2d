// STAND-IN, not a real service: one small program that plays, on this machine only, the outside
// servers MeldeDex talks to — an OAuth 2 provider, an embeddings API, a decision API and an MCP
// server — so that every job can be tried and tested without them. Start it with
//   dotnet run --project stubs -- --urls http://127.0.0.1:5600
// and point the records' base URLs (credential endpoints, model base URLs, MCP source URLs) at it.
using MeldeDex.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5600");
builder.Services.AddMcpStandIn();

var app = builder.Build();
app.MapOAuthStandIn();
app.MapEmbeddingsStandIn();
app.MapDecisionStandIn();
app.MapMcpStandIn();
app.Run();

/// <summary>Lets tests host the stand-ins in-process.</summary>
public partial class Program;
