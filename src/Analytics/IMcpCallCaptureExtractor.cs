/*
 * Contract that turns a tool name and its JSON arguments into call dimensions and a per-tool set
 * of allowed argument names.
 */
using System.Text.Json;

namespace PriroTec.WebEnvelope.Analytics;

public interface IMcpCallCaptureExtractor
{
    McpCallDimensions Extract(string toolName, IDictionary<string, JsonElement> arguments);

    IReadOnlySet<string> ArgumentValueAllowlist(string toolName);
}
