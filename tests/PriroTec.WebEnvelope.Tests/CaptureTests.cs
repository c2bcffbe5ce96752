/*
 * Tests the background capture parts directly, without a server: the bounded queue, the write
 * worker, the retention worker, identity resolution and argument capture. Services() builds a
 * container with metrics, fake logging and a scoped ScopedStore that notes each call together with
 * the scoped CurrentContextUser current at that moment. That lets the tests check which user the
 * workers set. Seen and FailPrune are static and shared, so each test clears Seen under its lock,
 * and the prune test resets FailPrune in a finally block.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.Metrics.Testing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using PriroTec.IdentityService.AuthorizationEntity;
using PriroTec.WebEnvelope.Analytics;
using RedWood.Core.Abstractions.Entity;

namespace PriroTec.WebEnvelope.Tests;

public sealed class CaptureTests
{
    /// <summary>A store that fails for the tool "bad" or when told to, and notes who called it.</summary>
    private sealed class ScopedStore(CurrentContextUser user) : IMcpCallCaptureStore
    {
        /// <summary>
        /// Static, because the container creates a new store per scope and the test needs to read
        /// what every instance saw.
        /// </summary>
        public static readonly List<(string Tool, UserInfo? User)> Seen = [];
        public static bool FailPrune;

        public Task WriteAsync(McpCallRecord record, CancellationToken ct)
        {
            lock (Seen) Seen.Add((record.ToolName, user.User));
            // The tool name "bad" makes the write throw, which exercises the worker's failure
            // path.
            return record.ToolName == "bad" ? throw new InvalidOperationException("db") : Task.CompletedTask;
        }

        public Task<int> PruneAsync(int retentionDays, CancellationToken ct)
        {
            lock (Seen) Seen.Add(($"prune {retentionDays}", user.User));
            // Returns 3 pruned rows, or throws TimeoutException while FailPrune is set.
            return FailPrune ? throw new TimeoutException() : Task.FromResult(3);
        }
    }

    /// <summary>
    /// The queue and metrics are singletons, so the test and the worker share them. The store is
    /// scoped next to CurrentContextUser, so it sees the user set in its own scope.
    /// </summary>
    private static ServiceProvider Services() => new ServiceCollection()
        .AddMetrics().AddFakeLogging().AddSingleton<McpCallCaptureMetrics>().AddSingleton<McpCallCaptureQueue>()
        .AddScoped<CurrentContextUser>().AddScoped<IMcpCallCaptureStore, ScopedStore>()
        .BuildServiceProvider();

    /// <summary>
    /// Only the tool name varies; every other positional value is fixed.
    /// </summary>
    private static McpCallCaptureWorkItem Item(string tool) => new(tool, McpCallDimensions.None, DateTime.UtcNow, 1,
        null, null, null, null, false, ["{}"], null, null, null, null, [], [], 0, null);

    /// <summary>
    /// A MetricCollector records only measurements made after it is created, so each test builds
    /// one before acting.
    /// </summary>
    private static MetricCollector<long> Counter(IServiceProvider services, string name)
        => new(services.GetRequiredService<McpCallCaptureMetrics>().Meter, name);

    [Fact]
    public void Queue_drops_the_oldest_item_past_its_capacity_and_meters_each_drop()
    {
        using var services = Services();
        using var dropped = Counter(services, "prirotec.mcp_call_capture.items.dropped");
        var queue = services.GetRequiredService<McpCallCaptureQueue>();

        // The loop runs Capacity + 2 times, so two items overflow. TryEnqueue still returns true
        // and drops the oldest, which means t0 and t1 go and the first item read is t2.
        for (var i = 0; i <= McpCallCaptureQueue.Capacity + 1; i++)
            Assert.True(queue.TryEnqueue(Item($"t{i}")));

        Assert.Equal(2, dropped.GetMeasurementSnapshot().EvaluateAsCounter());
        var first = queue.ReadAllAsync(CancellationToken.None).GetAsyncEnumerator();
        Assert.True(first.MoveNextAsync().AsTask().Result);
        Assert.Equal("t2", first.Current.ToolName);
    }

    [Fact]
    public async Task Worker_writes_as_the_sentinel_and_meters_and_logs_a_failed_write_then_goes_on()
    {
        await using var services = Services();
        using var failed = Counter(services, "prirotec.mcp_call_capture.items.failed");
        // ActivatorUtilities builds the worker from the container's services without registering
        // it.
        var worker = ActivatorUtilities.CreateInstance<McpCallCaptureWorker>(services);
        var queue = services.GetRequiredService<McpCallCaptureQueue>();
        lock (ScopedStore.Seen) ScopedStore.Seen.Clear();

        // The worker starts before anything is enqueued.
        await worker.StartAsync(CancellationToken.None);
        queue.TryEnqueue(Item("bad"));
        queue.TryEnqueue(Item("good"));
        // Polls for up to 100 × 20 ms until both writes are seen, then stops the worker.
        for (var i = 0; i < 100 && ScopedStore.Seen.Count < 2; i++) await Task.Delay(20);
        await worker.StopAsync(CancellationToken.None);

        // The failed write of "bad" did not stop "good", and the order was kept.
        Assert.Equal(["bad", "good"], ScopedStore.Seen.Select(s => s.Tool));
        // Both writes ran with user id "-200" and name "hosted_service", which the worker set in
        // its scope.
        Assert.All(ScopedStore.Seen, s => Assert.Equal(("-200", "hosted_service"), (s.User!.UserId, s.User.UserName)));
        var measurement = Assert.Single(failed.GetMeasurementSnapshot());
        Assert.Equal("bad", measurement.Tags["tool"]);
        var log = services.GetFakeLogCollector().LatestRecord;
        Assert.Equal((LogLevel.Warning, "McpCallCaptureWorker item FAIL tool=bad"), (log.Level, log.Message));
    }

    [Fact]
    public async Task Retention_prunes_with_the_retention_days_as_the_sentinel_and_meters_a_failing_store()
    {
        await using var services = Services();
        using var failed = Counter(services, "prirotec.mcp_call_capture.retention.failed");
        var worker = ActivatorUtilities.CreateInstance<McpCallRetentionWorker>(services);
        lock (ScopedStore.Seen) ScopedStore.Seen.Clear();

        // An explicit value of 30 days is passed through unchanged; the default settings give 180,
        // as the assertion below shows.
        await worker.PruneOnceAsync(new AnalyticsRetentionSettings { RetentionDays = 30 }, CancellationToken.None);
        ScopedStore.FailPrune = true;
        // The TimeoutException does not reach the test, and it is metered with the full type name
        // as error.type.
        try { await worker.PruneOnceAsync(new AnalyticsRetentionSettings(), CancellationToken.None); }
        finally { ScopedStore.FailPrune = false; }

        Assert.Equal(["prune 30", "prune 180"], ScopedStore.Seen.Select(s => s.Tool));
        Assert.Equal(("-200", "hosted_service"), (ScopedStore.Seen[0].User!.UserId, ScopedStore.Seen[0].User!.UserName));
        Assert.Equal(typeof(TimeoutException).FullName, Assert.Single(failed.GetMeasurementSnapshot()).Tags["error.type"]);
    }

    [Fact]
    public void Identity_takes_the_request_context_before_claims_and_trims()
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity([
            new Claim(McpCallCaptureFilter.IdentityKeyClaim, "claim-key"), new Claim(McpCallCaptureFilter.ActorRoleClaim, " admin ")]));

        // Non-blank context values win after trimming. A blank context ActorRole falls back to the
        // claim, so " admin " becomes "admin".
        Assert.Equal(("ctx-key", "admin"), McpCallCaptureFilter.ResolveIdentity(new() { IdentityKey = " ctx-key ", ActorRole = " " }, user));
        Assert.Equal(("claim-key", "admin"), McpCallCaptureFilter.ResolveIdentity(null!, user));
        // Empty context values and a null principal give (null, null).
        Assert.Equal((null, null), McpCallCaptureFilter.ResolveIdentity(new PriroTecRequestContext(), null!));
    }

    [Fact]
    public void Argument_capture_copies_only_allowlisted_values()
    {
        var arguments = new Dictionary<string, JsonElement>
        {
            ["count"] = JsonDocument.Parse("5").RootElement, ["items"] = JsonDocument.Parse("[1]").RootElement,
        };

        // A null extractor gives None dimensions and no copied values, while ArgKeys still lists
        // every key in dictionary order.
        var none = McpCallCaptureFilter.CaptureArguments("probe", arguments, null!);
        Assert.Equal((McpCallDimensions.None, null), (none.Dimensions, none.AllowedArguments));
        Assert.Equal(["count", "items"], none.ArgKeys);
        // TestCapture allows only "count", so its value 5 is copied.
        Assert.Equal(5, McpCallCaptureFilter.CaptureArguments("probe", arguments, new TestCapture()).AllowedArguments!["count"].GetInt32());
        // An empty allowlist gives null rather than an empty map.
        Assert.Null(McpCallCaptureFilter.CaptureArguments("probe", arguments, new EmptyAllowlist()).AllowedArguments);
        // Null arguments give zero keys and zero request bytes.
        var nullArguments = McpCallCaptureFilter.CaptureArguments("probe", null!, null!);
        Assert.Equal((0, 0), (nullArguments.ArgKeys.Count, nullArguments.RequestBytes));
    }

    private sealed class EmptyAllowlist : IMcpCallCaptureExtractor
    {
        public McpCallDimensions Extract(string toolName, IDictionary<string, JsonElement> arguments) => McpCallDimensions.None;

        public IReadOnlySet<string> ArgumentValueAllowlist(string toolName) => new HashSet<string>();
    }
}
