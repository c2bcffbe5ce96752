/*
 * Pairs a tool result with hint strings for success envelopes.
 */
using System.Text.Json.Serialization;

namespace PriroTec.WebEnvelope;

public sealed record McpResultWithHints<T>(T Result, string[] Hints)
    where T : class;
