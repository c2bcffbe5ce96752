/*
 * Classifies a tool call's outcome from three inputs: whether it threw, its error flag and its
 * text content blocks. The result is a McpEnvelopeReading. Read measures the UTF-8 size of all
 * blocks and counts warning blocks after the first, then parses the first block as the JSON
 * envelope. Failed envelopes go to ReadFailure, which reduces validation errors to field/code
 * pairs plus deduplicated recovery hints. Successful ones get a result count from CountResult and
 * extra warnings from CountWarnings. A first block that is not JSON counts as success unless the
 * error flag is set.
 */
using System.Text.Json;

namespace PriroTec.WebEnvelope.Analytics;

public static class McpCallEnvelopeReader
{
    public const string InternalErrorCode = "internal_error";
    public const string WarningBlockPrefix = "[uyari]";
    /// <summary>
    /// Both maximums are in UTF-16 characters, applied through Truncate.
    /// </summary>
    public const int ErrorMessageMaxLength = 500;
    public const int RecoveryHintMaxLength = 2000;
    /// <summary>
    /// Bounds how many nested "result" layers are followed. CountResult inspects up to 3 levels and
    /// CountWarnings up to 4, because its loop uses &lt;=.
    /// </summary>
    private const int MaxResultDepth = 3;
    /// <summary>
    /// Snake-case naming makes each ErrorDetail serialize as {"field":...,"code":...}.
    /// </summary>
    private static readonly JsonSerializerOptions DetailsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
    };

    public static McpEnvelopeReading Read(string? thrownOutcome, bool? isError,
        IReadOnlyList<string> contentTexts)
    {
        // A thrown call short-circuits everything else: warnings are 0 and ResponseBytes stays
        // null, which happens only on this path.
        if (thrownOutcome is not null)
        {
            return new McpEnvelopeReading(thrownOutcome, null, null, null, null, null, 0, null);
        }

        contentTexts ??= [];
        // Bytes are summed over every block, not just the envelope, and null blocks count as zero.
        int responseBytes = contentTexts.Sum(t => System.Text.Encoding.UTF8.GetByteCount(t ?? string.Empty));
        // The first block is the envelope itself, so only later blocks can be warning blocks. The
        // prefix match is ordinal and case-sensitive.
        int warningBlocks = contentTexts.Skip(1).Count(
            t => t is not null && t.StartsWith(WarningBlockPrefix, StringComparison.Ordinal));

        // With no usable envelope the error flag decides the outcome: "validation_error" when it
        // is true, "no_result" otherwise.
        if (contentTexts.Count == 0 || string.IsNullOrWhiteSpace(contentTexts[0]))
        {
            return new McpEnvelopeReading(isError == true ? "validation_error" : "no_result",
                null, null, null, null, null, warningBlocks, responseBytes);
        }

        try
        {
            using var document = JsonDocument.Parse(contentTexts[0]);
            var root = document.RootElement;

            // A missing or true "succeeded" does not mark a failure; only an explicit JSON false
            // or the error flag does.
            if (isError == true
                || (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("succeeded", out var s)
                    && s.ValueKind == JsonValueKind.False))
            {
                return ReadFailure(root, warningBlocks, responseBytes);
            }

            int? resultCount = CountResult(root);
            int warnings = warningBlocks + CountWarnings(root);
            // Only a known count of 0 gives "no_result"; an unknown (null) count still reads as
            // "success". For example, {"result":[]} counts 0 and gives "no_result".
            return new McpEnvelopeReading(
                resultCount == 0 ? "no_result" : "success",
                null, null, null, null, resultCount, warnings, responseBytes);
        }
        catch (JsonException)
        {
            return new McpEnvelopeReading(isError == true ? "validation_error" : "success",
                null, null, null, null, null, warningBlocks, responseBytes);
        }
    }

    /// <summary>
    /// Returns null for blank input or text that is not valid JSON.
    /// </summary>
    public static int? CountResult(string? envelopeJson)
    {
        if (string.IsNullOrWhiteSpace(envelopeJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(envelopeJson);
            return CountResult(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts at the root's "result" if present, otherwise at the root, then descends through
    /// nested "result" objects. Example: {"result":{"result":{"items":[1,2]}}} moves to the inner
    /// object at depth 0 and returns 2 from "items" at depth 1.
    /// </summary>
    public static int? CountResult(JsonElement root)
    {
        var current = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var result)
            ? result
            : root;

        for (int depth = 0; depth < MaxResultDepth; depth++)
        {
            switch (current.ValueKind)
            {
                case JsonValueKind.Array:
                    return current.GetArrayLength();
                case JsonValueKind.Object:
                    // "total" wins over "items", but only when it is a number that fits in Int32;
                    // otherwise "items" is tried.
                    if (current.TryGetProperty("total", out var total)
                        && total.ValueKind == JsonValueKind.Number && total.TryGetInt32(out var totalCount))
                    {
                        return totalCount;
                    }
                    if (current.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        return items.GetArrayLength();
                    }
                    // An object with none of total, items or result gives an unknown count (null),
                    // not zero.
                    if (!current.TryGetProperty("result", out var nested)) return null;
                    current = nested;
                    break;
                // A JSON null result counts as zero results, which Read turns into "no_result".
                case JsonValueKind.Null:
                    return 0;
                default:
                    return null;
            }
        }
        // Reached only when nesting is deeper than MaxResultDepth.
        return null;
    }

    /// <summary>
    /// Only the exact code "internal_error" maps to the "exception" bucket. Any other code, or none
    /// at all, maps to "validation_error".
    /// </summary>
    private static McpEnvelopeReading ReadFailure(JsonElement root, int warningBlocks, int responseBytes)
    {
        string? code = ReadString(root, "code");
        string bucket = string.Equals(code, InternalErrorCode, StringComparison.Ordinal)
            ? "exception"
            : "validation_error";

        string? details = null;
        string? recoveryHint = null;

        // The error list is accepted under either the snake_case or the camelCase name, and only
        // when it is a JSON array.
        if (root.ValueKind == JsonValueKind.Object
            && (root.TryGetProperty("validation_error_list", out var list)
                || root.TryGetProperty("validationErrorList", out list))
            && list.ValueKind == JsonValueKind.Array)
        {
            var reduced = new List<ErrorDetail>();
            var hints = new List<string>();
            foreach (var item in list.EnumerateArray())
            {
                // Entries that are not objects are skipped entirely and contribute neither details
                // nor hints.
                if (item.ValueKind != JsonValueKind.Object) continue;
                reduced.Add(new ErrorDetail(ReadString(item, "field"), ReadString(item, "code")));

                string? hint = ReadString(item, "recovery_hint") ?? ReadString(item, "recoveryHint");
                // Hints are deduplicated ordinally and keep first-seen order.
                if (hint is not null && !hints.Contains(hint, StringComparer.Ordinal)) hints.Add(hint);
            }

            // Details stay null when the list had no object entries.
            if (reduced.Count > 0)
                details = JsonSerializer.Serialize(reduced, DetailsJson);
            if (hints.Count > 0)
                recoveryHint = Truncate(string.Join("\n", hints), RecoveryHintMaxLength);
        }

        // The message is kept only for the exception bucket and is capped at 500 characters.
        string? message = bucket == "exception"
            ? Truncate(ReadString(root, "message"), ErrorMessageMaxLength)
            : null;
        return new McpEnvelopeReading(bucket, code, details, recoveryHint, message, null, warningBlocks, responseBytes);
    }

    /// <summary>
    /// Unlike CountResult, this starts at the root itself and returns the length of the first
    /// "warnings" array it finds. It walks down through "result" and gives 0 as soon as a level is
    /// not an object.
    /// </summary>
    private static int CountWarnings(JsonElement root)
    {
        var current = root;
        for (int depth = 0; depth <= MaxResultDepth; depth++)
        {
            if (current.ValueKind != JsonValueKind.Object) return 0;
            if (current.TryGetProperty("warnings", out var warnings) && warnings.ValueKind == JsonValueKind.Array)
            {
                return warnings.GetArrayLength();
            }
            if (!current.TryGetProperty("result", out var nested)) return 0;
            current = nested;
        }
        return 0;
    }

    /// <summary>
    /// Returns null unless the element is an object holding a string property that is not just
    /// whitespace.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        string? result = value.GetString();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Keeps the first max characters. Null passes through unchanged.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;

    private sealed record ErrorDetail(string? Field, string? Code);
}
