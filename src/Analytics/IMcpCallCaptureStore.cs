/*
 * Contract for writing call records and pruning those older than a retention window in days.
 */
namespace PriroTec.WebEnvelope.Analytics;

public interface IMcpCallCaptureStore
{
    Task WriteAsync(McpCallRecord record, CancellationToken ct);

    Task<int> PruneAsync(int retentionDays, CancellationToken ct);
}
