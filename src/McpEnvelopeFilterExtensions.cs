using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.WebEnvelope;

public static class McpEnvelopeFilterExtensions
{
    /// <summary>
    /// CallTool handler pipeline'ina ServiceException yakalayici filter ekler.
    /// Service katmanindan firlatilan ServiceException, envelope.fail(code, message)
    /// formatina cevrilir.
    /// </summary>
    public static IMcpServerBuilder AddServiceExceptionToEnvelopeFilter(this IMcpServerBuilder builder)
    {
        return builder.WithRequestFilters(rb =>
        {
            // Every tool call runs through the filter, so tools can throw ServiceException instead
            // of building error results.
            rb.AddCallToolFilter(McpEnvelopeFilter.WrapServiceExceptions);
        });
    }
}
