/*
 * Builds success envelopes with the flag set, code "0" and an empty message. OkWithHints wraps the
 * result together with its hints before enveloping it.
 */
namespace PriroTec.WebEnvelope
{
    public sealed record McpEnvelope<T>(bool Succeeded, string Code, string Message, T Result) where T : class;

    public static class McpEnvelope
    {
        public static McpEnvelope<T> Ok<T>(T result) where T : class
        {
            return new McpEnvelope<T>(true, "0", string.Empty, result);
        }

        public static McpEnvelope<McpResultWithHints<T>> OkWithHints<T>(T result, params string[] hints)
            where T : class
        {
            // A null hints array becomes empty, so Hints is never null here.
            return Ok(new McpResultWithHints<T>(result, hints ?? Array.Empty<string>()));
        }
    }
}
