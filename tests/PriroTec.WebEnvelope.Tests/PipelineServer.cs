/*
 * An xUnit fixture that starts a real server on a loopback port, wired as example/Program.cs wires
 * its own, and connects an MCP SDK client to it over HTTP. InitializeAsync builds the host, adds a
 * middleware that sets fixed claims, maps /mcp and two REST routes, starts the server, and only
 * then reads the bound URL and creates the client. DisposeAsync closes the client before the app.
 * The Unknown settings object is the registered singleton, so tests can switch modes between
 * calls. TestTools supplies the tools and TestCapture collects the captured records.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using ModelContextProtocol.Client;
using ModelContextProtocol.Server;
using PriroTec.WebEnvelope.Analytics;
using PriroTec.WebEnvelope.Json;
using RedWood.Core.Abstractions.Api;
using RedWood.Core.Abstractions.Entity;
using RedWood.Core.Abstractions.Exceptions;

namespace PriroTec.WebEnvelope.Tests;

/// <summary>A loopback MCP server joined as the example joins it, with an SDK client.</summary>
public sealed class PipelineServer : IAsyncLifetime
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, before any fixture. It points
    /// McpUnknownArgumentFilter.ResolveAssemblies at the assembly that holds TestTools.
    /// </summary>
    [ModuleInitializer]
    internal static void MapTestTools() => McpUnknownArgumentFilter.ResolveAssemblies = () => [typeof(TestTools).Assembly];

    private WebApplication app = null!;

    /// <summary>
    /// This same instance is registered below, so a change made by a test applies to that test's
    /// next call.
    /// </summary>
    public McpUnknownArgumentSettings Unknown { get; } = new() { Enabled = true };
    public McpClient Client { get; private set; } = null!;
    public HttpClient Http { get; } = new();
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Reads from the app's services, so it is usable only after InitializeAsync.
    /// </summary>
    public FakeLogCollector Logs => app.Services.GetFakeLogCollector();

    public async Task InitializeAsync()
    {
        var toolJson = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new TolerantArrayConverterFactory(), new TolerantNullableNumberConverterFactory() },
        };
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port, and the actual URL is read after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Fake logging lets tests read the unknown-argument log lines.
        builder.Logging.AddFakeLogging();
        builder.Services.AddSingleton(Unknown);
        // TestCapture acts as both extractor and store, and retention is turned off here.
        builder.Services.AddMcpCallCapture<TestCapture, TestCapture>(new AnalyticsRetentionSettings { Enabled = false });
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<CurrentContextUser>();
        builder.Services.AddMcpServer().WithHttpTransport()
            .AddServiceExceptionToEnvelopeFilterWithCallCapture()
            .AddUnknownArgumentObserverFilter()
            .WithToolsFromAssemblyObjectSchemas(typeof(TestTools).Assembly, toolJson);
        app = builder.Build();
        // The identity key is padded and no actor role is given; the captured records show "ik-1",
        // so the value was trimmed.
        app.Use((context, next) =>
        {
            context.User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(McpCallCaptureFilter.IdentityKeyClaim, " ik-1 "), new Claim(McpCallCaptureFilter.MachineIdClaim, "m-1")], "test"));
            return next(context);
        });
        app.MapMcp("/mcp");
        // Default options give camelCase names, while /rest-snake passes snake_case options;
        // PipelineTests checks both bodies.
        app.MapGet("/rest", () => ServiceResponse.Ok(new { CallCount = 1 }).AsResults());
        app.MapGet("/rest-snake", () => new ServiceResponse { Code = "x.fail", Message = "olmadi" }
            .AsResults(new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }));
        await app.StartAsync();
        BaseUrl = app.Urls.First();
        // The extra header rides on every request, and records show it as Channel "test-channel".
        Client = await McpClient.CreateAsync(new HttpClientTransport(new()
        {
            Endpoint = new Uri(BaseUrl + "/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["X-Mcp-Channel"] = "test-channel" },
        }));
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await app.DisposeAsync();
    }
}

/// <summary>
/// Size has a default of 3, but PipelineTests checks that no "default" appears in the listed input
/// schema.
/// </summary>
public sealed record ShapeRequest(int Size = 3);

/// <summary>
/// Under WhenWritingNull, Skipped and Count may be omitted. Kept is always written because of
/// JsonIgnore Never, so PipelineTests expects only Name and Kept as required.
/// </summary>
public sealed record Shape(
    string Name,
    string? Skipped,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Kept,
    int? Count);

[McpServerToolType]
public sealed class TestTools
{
    /// <summary>
    /// mode picks which exception is thrown, and any other value echoes the bound arguments.
    /// </summary>
    [McpServerTool(Name = "probe")]
    public string Probe(string[] items, int? count = null, long? total = null, string mode = "ok") => mode switch
    {
        "service" => throw ServiceException.ValidationException("probe.invalid", "gecersiz",
            [new() { Field = "items", Code = "BAD", RecoveryHint = "duzelt" }]),
        "json" => throw new JsonException("bozuk"),
        "arg" => throw new ArgumentException("kotu", nameof(items)),
        "boom" => throw new InvalidOperationException("patladi"),
        "cancel" => throw new OperationCanceledException(),
        _ => ToolJsonHelper.OkJson(new { items, count, total }),
    };

    [McpServerTool(Name = "shape", UseStructuredContent = true)]
    public McpEnvelope<McpResultWithHints<Shape>> MakeShape(ShapeRequest? request = null)
        => McpEnvelope.OkWithHints(new Shape("kare", null, null, request?.Size), "ipucu");
}

/// <summary>The caller-supplied extractor and store, recording what the worker writes.</summary>
public sealed class TestCapture : IMcpCallCaptureExtractor, IMcpCallCaptureStore
{
    /// <summary>
    /// Static, so records written through any instance reach the tests. It is a ConcurrentQueue
    /// because writes arrive in the background while tests read.
    /// </summary>
    public static readonly ConcurrentQueue<McpCallRecord> Records = new();

    /// <summary>
    /// The resource key is the tool name, so probe calls record "probe".
    /// </summary>
    public McpCallDimensions Extract(string toolName, IDictionary<string, JsonElement> arguments) => new(toolName);

    /// <summary>
    /// Only the value of count is copied into AllowedArgumentsJson.
    /// </summary>
    public IReadOnlySet<string> ArgumentValueAllowlist(string toolName) => new HashSet<string> { "count" };

    public Task WriteAsync(McpCallRecord record, CancellationToken ct)
    {
        Records.Enqueue(record);
        return Task.CompletedTask;
    }

    public Task<int> PruneAsync(int retentionDays, CancellationToken ct) => Task.FromResult(0);
}
