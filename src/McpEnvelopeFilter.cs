/*
 * Wraps an MCP tool-call handler so thrown exceptions return as error results holding failure
 * JSON. Service exceptions keep their code, message and validation errors. JSON and argument
 * exceptions are first mapped to bad-request service exceptions, and cancellation is rethrown. Any
 * other exception is logged when a logger factory is available and reported as internal_error.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RedWood.Core.Abstractions.Exceptions;

namespace PriroTec.WebEnvelope;

public static class McpEnvelopeFilter
{
    /// <summary>
    /// Service katmani ServiceException firlattiginda, tool envelope format'inda JSON
    /// icerige sahip bir error CallToolResult olarak dondurur.
    /// </summary>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> WrapServiceExceptions(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next)
    {
        return async (context, cancellationToken) =>
        {
            try
            {
                // Awaiting inside the try means faults from the asynchronous handler are caught
                // below too.
                return await next(context, cancellationToken);
            }
            catch (ServiceException serviceException)
            {
                return BuildErrorResult(serviceException);
            }
            catch (JsonException jsonException)
            {
                var mapped = McpKnownExceptionMapper.MapJsonException(jsonException);
                return BuildErrorResult(mapped);
            }
            catch (ArgumentException argumentException)
            {
                var mapped = McpKnownExceptionMapper.MapArgumentException(argumentException);
                return BuildErrorResult(mapped);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller rather than becoming an error
                // result. This catch must stay above the general Exception catch.
                throw;
            }
            catch (Exception unknownException)
            {
                // Services or the logger factory may be absent, and the chain then skips logging
                // instead of throwing inside the catch.
                var logger = context.Services?.GetService<ILoggerFactory>()?.CreateLogger("McpEnvelopeFilter");
                logger?.LogError(unknownException, "MCP tool '{Tool}' unhandled exception", context.Params?.Name);
                return BuildErrorResult("internal_error", unknownException.Message);
            }
        };
    }

    /// <summary>
    /// Forwards the exception's validation error list to the failure JSON.
    /// </summary>
    private static CallToolResult BuildErrorResult(ServiceException ex)
    {
        return new CallToolResult
        {
            IsError = true,
            Content =
            [
                new TextContentBlock
                {
                    Text = ToolJsonHelper.FailJson(ex.Code, ex.Message, ex.ValidationErrorList)
                }
            ]
        };
    }

    /// <summary>
    /// Used when there is no ServiceException, so no validation list is passed.
    /// </summary>
    private static CallToolResult BuildErrorResult(string code, string message)
    {
        return new CallToolResult
        {
            IsError = true,
            Content =
            [
                new TextContentBlock
                {
                    Text = ToolJsonHelper.FailJson(code, message)
                }
            ]
        };
    }
}
