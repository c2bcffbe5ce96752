using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;

namespace PriroTec.WebEnvelope;

public static class McpUnknownArgumentFilterExtensions
{
    /// <summary>
    /// MCP sunucu builder'ına, tool çağrılarında çalışan
    /// <see cref="McpUnknownArgumentFilter.Observe"/> filtresini ekler.
    /// </summary>
    public static IMcpServerBuilder AddUnknownArgumentObserverFilter(this IMcpServerBuilder builder)
    {
        // Registers Observe as a call-tool filter, so it wraps every tool invocation the server
        // handles.
        builder.WithRequestFilters(rb => rb.AddCallToolFilter(McpUnknownArgumentFilter.Observe));
        return builder;
    }
}
