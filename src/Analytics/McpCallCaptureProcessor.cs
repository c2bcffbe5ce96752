using System;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Pure work-item → row mapping, isolated from the hosted service so it is unit-testable without
/// spinning Kestrel or BackgroundService plumbing. Does NOT write — the caller performs the
/// store write.
/// </summary>
public static class McpCallCaptureProcessor
{
    /// <summary>Builds the row for one captured call.</summary>
    public static McpCallRecord BuildRecord(McpCallCaptureWorkItem item)
    {
        // item.IsError and the PARSED error body describe the SAME call — read them from one
        // parsed envelope so outcome and error_message can never disagree.
        McpEnvelopeReading reading = McpCallEnvelopeReader.Read(item.ThrownOutcome, item.IsError, item.ContentTexts);

        // Serialise the top-level arguments to a plain-object JSON text; null when there are none.
        string? allowedArgumentsJson = null;
        // An empty dictionary is treated like null, so the record stores no JSON rather than "{}".
        if (item.AllowedArguments is { Count: > 0 })
        {
            allowedArgumentsJson = JsonSerializer.Serialize(item.AllowedArguments);
        }

        // RawResponse keeps only the first text block. Any later blocks reach the record only
        // through the envelope reading.
        return new McpCallRecord(
            ToolName: item.ToolName,
            ResourceKey: item.Dimensions.ResourceKey,
            Dimensions: item.Dimensions,
            CalledAt: item.CalledAt,
            DurationMs: item.DurationMs,
            Instance: item.Instance,
            ServerVersion: item.ServerVersion,
            CorrelationId: item.CorrelationId,
            Outcome: reading.Outcome,
            ErrorCode: reading.ErrorCode,
            ErrorDetailsJson: reading.ErrorDetailsJson,
            RecoveryHint: reading.RecoveryHint,
            ErrorMessage: reading.ErrorMessage,
            IdentityKey: item.IdentityKey,
            ActorRole: item.ActorRole,
            MachineId: item.MachineId,
            ClientName: item.ClientName,
            ArgKeys: item.ArgKeys,
            UnknownArgKeys: item.UnknownArgKeys,
            RequestBytes: item.RequestBytes,
            AllowedArgumentsJson: allowedArgumentsJson,
            ResponseBytes: reading.ResponseBytes,
            ResultCount: reading.ResultCount,
            WarningCount: reading.WarningCount,
            RawResponse: item.ContentTexts is { Count: > 0 } ? item.ContentTexts[0] : null,   // full-text capture
            ProtocolVersion: item.ProtocolVersion,
            Channel: item.Channel,
            SandboxJobId: item.SandboxJobId);
    }
}

/// <summary>
/// Background drain of the capture queue: sets the trusted-identity sentinel on a per-item scope,
/// resolves the capture store from that scope, builds the row, and performs exactly one store
/// write. Isolated: an item failure is metered (McpCallCaptureMetrics) and logged, never propagated.
/// </summary>
public sealed class McpCallCaptureWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly IServiceProvider serviceProvider;
    private readonly McpCallCaptureMetrics metrics;
    private readonly Microsoft.Extensions.Logging.ILogger<McpCallCaptureWorker> logger;

    /// <summary>
    /// The synthetic trusted-identity sentinel this consumer runs under: service-authored
    /// writer actor, `User.Id = -200` + `User.Name = "hosted_service"`.
    /// </summary>
    internal const string SentinelUserId = "-200";
    internal const string SentinelUserName = "hosted_service";

    public McpCallCaptureWorker(IServiceProvider serviceProvider, McpCallCaptureMetrics metrics,
        Microsoft.Extensions.Logging.ILogger<McpCallCaptureWorker> logger)
    {
        this.serviceProvider = serviceProvider;
        this.metrics = metrics;
        this.logger = logger;
    }

    /// <summary>
    /// The queue is resolved once and drained for the worker's lifetime. The loop ends when
    /// stoppingToken fires, at which point items still queued are not written.
    /// </summary>
    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        McpCallCaptureQueue queue = serviceProvider.GetRequiredService<McpCallCaptureQueue>();

        await foreach (McpCallCaptureWorkItem item in queue.ReadAllAsync(stoppingToken))
        {
            // Every failure is caught per item, so one bad row never stops the loop and later
            // items are still written.
            try
            {
                // Trusted host-identity context on a per-item scope, set BEFORE the write so the
                // writer resolves as the service-authored sentinel, never null.
                await using AsyncServiceScope scope = serviceProvider.CreateAsyncScope();
                // A fresh scope per item means the context user set here never leaks into another
                // item or into a request scope. It must be assigned before the store is resolved
                // and written, so the write is attributed to the sentinel.
                RedWood.Core.Abstractions.Entity.CurrentContextUser sentinelContext =
                    scope.ServiceProvider.GetRequiredService<RedWood.Core.Abstractions.Entity.CurrentContextUser>();
                // Absolute assignment: the sentinel is the ONLY user this writer runs as.
                sentinelContext.User = new RedWood.Core.Abstractions.Entity.UserInfo
                {
                    UserId = SentinelUserId,
                    UserName = SentinelUserName
                };

                // The store comes from the same scope as the sentinel context, so it sees that
                // user.
                IMcpCallCaptureStore store = scope.ServiceProvider
                    .GetRequiredService<IMcpCallCaptureStore>();
                await store.WriteAsync(McpCallCaptureProcessor.BuildRecord(item), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation counts as shutdown only when the stopping token itself fired. A
                // cancellation from anywhere else falls through to the general handler and is
                // metered as a failed item.
                return;                                 // stopping — not a failure
            }
            catch (Exception ex)
            {
                // A DB/schema failure must not kill the worker and must not be visible to the caller.
                metrics.ItemFailed(item.ToolName, ex);
                // The item is not retried. After it is metered and logged it is lost, and the loop
                // moves on to the next one.
                logger.LogWarning(ex, "McpCallCaptureWorker item FAIL tool={Tool}", item.ToolName);
            }
        }
    }
}
