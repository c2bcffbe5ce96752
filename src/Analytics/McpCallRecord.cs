namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Store'a yazilan tek tool cagrisi kaydi; <see cref="McpCallCaptureProcessor.BuildRecord"/> uretir.
/// </summary>
public sealed record McpCallRecord(
    string ToolName,
    string? ResourceKey,
    McpCallDimensions Dimensions,
    DateTime CalledAt,
    int DurationMs,
    string? Instance,
    string? ServerVersion,
    string? CorrelationId,
    string Outcome,
    string? ErrorCode,
    string? ErrorDetailsJson,
    string? RecoveryHint,
    string? ErrorMessage,
    string? IdentityKey,
    string? ActorRole,
    string? MachineId,
    string? ClientName,
    IReadOnlyList<string>? ArgKeys,
    IReadOnlyList<string>? UnknownArgKeys,
    int RequestBytes,
    string? AllowedArgumentsJson,
    int? ResponseBytes,
    int? ResultCount,
    int WarningCount,
    string? RawResponse,
    string? ProtocolVersion,
    string? Channel,
    string? SandboxJobId);
