/*
 * Reading produced by McpCallEnvelopeReader. ResponseBytes is null only when the call threw.
 */
namespace PriroTec.WebEnvelope.Analytics;

public sealed record McpEnvelopeReading(
    string Outcome,
    string? ErrorCode,
    string? ErrorDetailsJson,
    string? RecoveryHint,
    string? ErrorMessage,
    int? ResultCount,
    int WarningCount,
    int? ResponseBytes);
