// Stand-in for the PriroTec.Mcp.Logging package, which no registry serves: reads the MCP client's
// name, protocol version, channel and sandbox job id from the request headers. The channel and the
// sandbox job id come from the headers named by ChannelHeader and SandboxJobIdHeader.
using Microsoft.AspNetCore.Http;

namespace PriroTec.Mcp.Logging;

public static class McpClientHeaders
{
    public const string ProtocolVersionHeader = "Mcp-Protocol-Version";
    public const string ChannelHeader = "X-Mcp-Channel";
    public const string SandboxJobIdHeader = "X-Sandbox-Job-Id";

    public static string? ResolveClientName(string? clientInfoName, IHeaderDictionary? headers)
        => string.IsNullOrWhiteSpace(clientInfoName) ? Read(headers, "User-Agent") : clientInfoName.Trim();

    public static string? ReadProtocolVersion(IHeaderDictionary? headers) => Read(headers, ProtocolVersionHeader);

    public static string? ReadChannel(IHeaderDictionary? headers) => Read(headers, ChannelHeader);

    public static string? ReadSandboxJobId(IHeaderDictionary? headers) => Read(headers, SandboxJobIdHeader);

    private static string? Read(IHeaderDictionary? headers, string name)
    {
        var value = headers?[name].ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
