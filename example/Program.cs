/*
 * Builds an ASP.NET Core host that serves MCP tools at /mcp and a plain GET route at /greet, both
 * answering in the WebEnvelope response shape. Tool arguments bind through JSON options whose
 * converters also accept arrays and nullable numbers sent as strings. Settings for unknown
 * arguments and analytics retention come from configuration and fall back to defaults. Every tool
 * call passes through the envelope/call-capture filter and the unknown-argument observer.
 * ExampleExtractor and ExampleStore decide what a captured call records and where it is kept, and
 * a middleware turns request headers into claims before the endpoints run.
 */
using System.ComponentModel;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ModelContextProtocol.Server;
using PriroTec.WebEnvelope;
using PriroTec.WebEnvelope.Analytics;
using PriroTec.WebEnvelope.Json;
using RedWood.Core.Abstractions.Api;
using RedWood.Core.Abstractions.Entity;
using RedWood.Core.Abstractions.Exceptions;

var builder = WebApplication.CreateBuilder(args);

// DefaultJsonTypeInfoResolver gives reflection-based metadata, and WhenWritingNull leaves null
// properties out of written tool JSON. The two factories let a string such as "[1,2]" bind to an
// array and " 360 " bind to an int?, as ConverterTests shows.
var toolJson = new JsonSerializerOptions
{
    TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = { new TolerantArrayConverterFactory(), new TolerantNullableNumberConverterFactory() },
};

// One settings instance is registered as a singleton, so changing its properties at runtime
// affects later calls; PipelineTests flips the same kind of instance between calls. A missing
// section yields a default-constructed instance.
builder.Services.AddSingleton(builder.Configuration.GetSection("McpUnknownArgument").Get<McpUnknownArgumentSettings>() ?? new());
var retention = builder.Configuration.GetSection("AnalyticsRetention").Get<AnalyticsRetentionSettings>() ?? new();
// ExampleExtractor picks the dimensions and the allowlisted argument values, and ExampleStore
// keeps the records; the retention settings read just above go in with them.
builder.Services.AddMcpCallCapture<ExampleExtractor, ExampleStore>(retention);
builder.Services.AddHttpContextAccessor();
// CaptureTests shows that the capture workers set this scoped user to a fixed service identity
// before writing.
builder.Services.AddScoped<CurrentContextUser>();

// toolJson is passed to the tool registration so that tool arguments bind with the tolerant
// converters; PipelineServer builds the same chain.
builder.Services.AddMcpServer()
    .WithHttpTransport()
    .AddServiceExceptionToEnvelopeFilterWithCallCapture()
    .AddUnknownArgumentObserverFilter()
    .WithToolsFromAssemblyObjectSchemas(typeof(ExampleTools).Assembly, toolJson);

var app = builder.Build();

// Sign-in stand-in, not a real sign-in: the request headers X-Identity-Key, X-Actor-Role and
// X-Machine-Id become the claims that McpCallCaptureFilter records.
app.Use((context, next) =>
{
    // Each tuple pairs a header name with the claim type it becomes; absent headers are skipped.
    // StringValues.ToString joins repeated header values with commas.
    var claims = new[] { ("X-Identity-Key", McpCallCaptureFilter.IdentityKeyClaim), ("X-Actor-Role", McpCallCaptureFilter.ActorRoleClaim), ("X-Machine-Id", McpCallCaptureFilter.MachineIdClaim) }
        .Where(h => context.Request.Headers.ContainsKey(h.Item1))
        .Select(h => new Claim(h.Item2, context.Request.Headers[h.Item1].ToString()));
    // A principal is set on every request, even one with no claims; giving an authentication type
    // makes the identity report IsAuthenticated as true.
    context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "header-stand-in"));
    return next(context);
});

app.MapMcp("/mcp");
// A null, empty or whitespace name gives a failed response with code example.name.blank. Otherwise
// ServiceResponse.Ok sets Succeeded true, Code "0" and Result "Merhaba x" for ?name=x.
app.MapGet("/greet", (string? name) => string.IsNullOrWhiteSpace(name)
    ? new ServiceResponse<string> { Succeeded = false, Code = "example.name.blank", Message = "name bos olamaz." }.AsResults()
    : ServiceResponse.Ok($"Merhaba {name}").AsResults());

app.Run();

/// <summary>
/// Length counts UTF-16 characters of Name, and Note stays null when no usable note was given.
/// </summary>
public sealed record ItemInfo(string Name, int Length, string? Note);

[McpServerToolType]
public sealed class ExampleTools
{
    [McpServerTool(Name = "tag_items"), Description("Ogeleri onekle isaretler.")]
    public string TagItems(string[] items, int? limit = null, long? offset = null, string prefix = "#")
    {
        // A null or whitespace-only item aborts the whole call with a validation error that
        // carries a recovery hint, before any tagging. PipelineTests shows how the envelope filter
        // renders such a ServiceException.
        if (items.Any(string.IsNullOrWhiteSpace))
        {
            throw ServiceException.ValidationException("example.items.blank", "Bos oge var.",
                [new ServiceValidationError { Field = "items", Error = "bos oge", Code = "BLANK", RecoveryHint = "Bos ogeleri cikarip tekrar deneyin." }]);
        }

        // Lifted comparisons with null are false, so a missing limit or offset never trips this
        // check; only limit 0 or below, or offset below 0, does.
        if (limit < 1 || offset < 0)
        {
            // When both are out of range, the exception names limit.
            throw new ArgumentOutOfRangeException(limit < 1 ? nameof(limit) : nameof(offset), "Aralik disi.");
        }

        // Example: items [a,b,c] with offset 1 and limit 1 gives ["#b"], and with neither given
        // all three items are prefixed.
        var tagged = items.Skip((int)(offset ?? 0)).Take(limit ?? items.Length).Select(i => prefix + i).ToArray();
        // The hint reports the total and the tagged count, e.g. "3 ogeden 1 isaretlendi." for the
        // example above.
        return ToolJsonHelper.OkJsonWithHints(new { items = tagged }, [$"{items.Length} ogeden {tagged.Length} isaretlendi."]);
    }

    /// <summary>
    /// A blank or whitespace note becomes null, which matches the hint sent with the result.
    /// </summary>
    [McpServerTool(Name = "describe_item", UseStructuredContent = true), Description("Bir ogeyi tanimlar.")]
    public McpEnvelope<McpResultWithHints<ItemInfo>> DescribeItem(string item, string? note = null)
        => McpEnvelope.OkWithHints(new ItemInfo(item, item.Length, string.IsNullOrWhiteSpace(note) ? null : note), "note verilmezse yazilmaz.");
}

/// <summary>
/// The resource key comes from an "item" argument only when that argument is a JSON string;
/// tag_items has no such argument, so it gets McpCallDimensions.None.
/// </summary>
public sealed class ExampleExtractor : IMcpCallCaptureExtractor
{
    /// <summary>
    /// The same one-name set is returned for every tool, so only the value of "prefix" is copied
    /// into a captured record; CaptureTests shows that the allowlist gates which argument values
    /// are kept.
    /// </summary>
    private static readonly IReadOnlySet<string> Allowlist = new HashSet<string> { "prefix" };

    public McpCallDimensions Extract(string toolName, IDictionary<string, JsonElement> arguments)
        => arguments?.TryGetValue("item", out var item) == true && item.ValueKind == JsonValueKind.String
            ? new McpCallDimensions(item.GetString())
            : McpCallDimensions.None;

    public IReadOnlySet<string> ArgumentValueAllowlist(string toolName) => Allowlist;
}

public sealed class ExampleStore(ILogger<ExampleStore> logger) : IMcpCallCaptureStore
{
    /// <summary>
    /// Static, so records persist across every store instance the container creates; the lock
    /// guards concurrent writes and prunes.
    /// </summary>
    private static readonly List<McpCallRecord> Records = [];

    public Task WriteAsync(McpCallRecord record, CancellationToken ct)
    {
        lock (Records) Records.Add(record);
        logger.LogInformation("capture {Record}", JsonSerializer.Serialize(record));
        return Task.CompletedTask;
    }

    public Task<int> PruneAsync(int retentionDays, CancellationToken ct)
    {
        // With retentionDays 180, records whose CalledAt is more than 180 days before now are
        // removed, and the count removed is returned. The comparison assumes CalledAt is in UTC.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        lock (Records) return Task.FromResult(Records.RemoveAll(r => r.CalledAt < cutoff));
    }
}
