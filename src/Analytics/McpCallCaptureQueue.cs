using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;

namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// A captured MCP tool call — the envelope-level record the background worker turns into an
/// McpCallRecord. Built by <see cref="McpCallCaptureFilter"/> (which observed the
/// result/exception).
/// </summary>
public sealed record McpCallCaptureWorkItem(
    string ToolName,
    McpCallDimensions Dimensions,
    DateTime CalledAt,
    int DurationMs,
    string? Instance,
    string? ServerVersion,
    string? CorrelationId,
    string? ThrownOutcome,                               // set only when the call threw
    bool? IsError,                                       // the result's IsError, when a result was produced
    IReadOnlyList<string>? ContentTexts,                 // raw text block(s) of the result, reserialized by the processor
    string? IdentityKey,
    string? ActorRole,
    string? MachineId,
    string? ClientName,
    IReadOnlyList<string>? ArgKeys,
    IReadOnlyList<string>? UnknownArgKeys,
    int RequestBytes,
    // Top-level tool arguments; the processor serialises these into the record's
    // allowed-arguments JSON when present.
    IReadOnlyDictionary<string, JsonElement>? AllowedArguments,
    string? ProtocolVersion = null,
    string? Channel = null,
    string? SandboxJobId = null);

/// <summary>
/// Bounded in-memory queue between <see cref="McpCallCaptureFilter"/> (producer, in the request
/// path) and <see cref="McpCallCaptureWorker"/> (consumer, a BackgroundService). Drop-OLDEST on
/// overflow: the enqueue never blocks the caller, and a dropped item is counted by the metrics —
/// never a user-facing error.
/// </summary>
public sealed class McpCallCaptureQueue
{
    /// <summary>
    /// Upper bound on queued calls. Once 2048 items are waiting, each new write evicts the oldest
    /// unread item, so a stalled worker loses the earliest calls rather than the newest.
    /// </summary>
    internal const int Capacity = 2048;

    private readonly Channel<McpCallCaptureWorkItem> channel;

    public McpCallCaptureQueue(McpCallCaptureMetrics metrics)
    {
        // DropOldest makes TryWrite succeed even when the queue is full; the eviction is only
        // visible through the callback, which meters every evicted item. SingleReader matches the
        // one worker draining it, while any number of concurrent requests may write.
        channel = Channel.CreateBounded<McpCallCaptureWorkItem>(new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        }, _ => metrics.ItemDropped());
    }

    /// <summary>Producer side — never blocks.</summary>
    public bool TryEnqueue(McpCallCaptureWorkItem item) => channel.Writer.TryWrite(item);

    /// <summary>Consumer side — drains until the channel is completed.</summary>
    public IAsyncEnumerable<McpCallCaptureWorkItem> ReadAllAsync(CancellationToken ct)
        => channel.Reader.ReadAllAsync(ct);
}
