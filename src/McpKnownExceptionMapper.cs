using System.Text.Json;
using RedWood.Core.Abstractions.Exceptions;

namespace PriroTec.WebEnvelope;

/// <summary>
/// Standart .NET / ServiceException disindaki exception turlerinin MCP envelope'a
/// dusurulmesi. Filter pipeline'i bu mapper'i kullanir; boylece ServiceException
/// davranisi degismez ve yeni known exception turleri geldiginde sadece burada
/// degisiklik gerekir.
/// </summary>
public static class McpKnownExceptionMapper
{
    public const string JsonInvalidCode = "validation.json.invalid";
    public const string ArgInvalidCode = "validation.arg.invalid";

    public static ServiceException MapJsonException(JsonException ex)
    {
        // A blank parser message falls back to a fixed text, so the client never gets an empty
        // message.
        var message = string.IsNullOrWhiteSpace(ex.Message)
            ? "Gecersiz JSON: parse edilemedi."
            : $"Gecersiz JSON: {ex.Message}";
        return ServiceException.BadRequestException(JsonInvalidCode, message);
    }

    public static ServiceException MapArgumentException(ArgumentException ex)
    {
        var paramName = ex.ParamName;
        // With no parameter name the message is used alone; otherwise it is prefixed, e.g.
        // "Gecersiz parametre 'id': ...".
        var message = string.IsNullOrEmpty(paramName)
            ? ex.Message ?? "Gecersiz parametre."
            : $"Gecersiz parametre '{paramName}': {ex.Message}";
        // Both mappers yield bad-request exceptions with fixed codes, so clients can match on the
        // code.
        return ServiceException.BadRequestException(ArgInvalidCode, message);
    }
}
