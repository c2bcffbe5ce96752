/*
 * Builds the JSON strings that MCP tools return by wrapping a result, or an error code and
 * message, in a ServiceResponse envelope. Each method serializes with the caller's options when
 * given, and otherwise with the shared snake_case DefaultToolJson, so every tool reply uses the
 * same property naming. The failure helpers substitute the code "error" when the given code is
 * null or blank, and an empty message when the message is null.
 */
using System.Text.Json;
using RedWood.Core.Abstractions.Api;

namespace PriroTec.WebEnvelope
{
    /// <summary>
    /// MCP tool yanıtları için JSON helper.
    /// Response body ve error dönüştürme kullanılıyor.
    /// </summary>
    public static class ToolJsonHelper
    {
        public static string OkJson<T>(T result, JsonSerializerOptions? jsonOptions = null)
        {
            // ServiceResponse.Ok builds the success envelope around the result.
            var response = ServiceResponse.Ok(result);
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }


        /// <summary>
        /// Başarılı yanıtı, sonucun yanına ek ipucu satırları (<c>hints</c>) koyarak serileştirir.
        /// </summary>
        /// <param name="result">Asıl sonuç.</param>
        /// <param name="hints">Opsiyonel ipucu satırları; null ise boş liste yazılır.</param>
        /// <param name="jsonOptions">Flexible JsonSerializerOptions</param>
        public static string OkJsonWithHints<T>(T result, IEnumerable<string>? hints, JsonSerializerOptions? jsonOptions = null)
        {
            // The hints are enumerated once into an array; a null sequence becomes an empty array,
            // so "hints":[] is still written.
            var safeHints = hints?.ToArray() ?? [];
            // The result and the hints become two properties of one anonymous object carried as
            // the payload; their names are already lowercase, so snake_case leaves them as
            // "result" and "hints".
            var response = ServiceResponse.Ok(new { result, hints = safeHints });
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }

        public static string OkJson(JsonSerializerOptions? jsonOptions = null)
        {
            // Success envelope with no payload, for tools that only report completion.
            var response = ServiceResponse.Ok();
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }

        public static string FailJson(string code, string message, JsonSerializerOptions? jsonOptions = null)
        {
            // The envelope is built directly rather than through a factory so that the code and
            // message can be normalised first; e.g. code "   " is written as "error".
            var response = new ServiceResponse
            {
                Succeeded = false,
                Code = string.IsNullOrWhiteSpace(code) ? "error" : code,
                Message = message ?? string.Empty
            };
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }

        public static string FailJson(string code, string message, List<ServiceValidationError>? validationErrors, JsonSerializerOptions? jsonOptions = null)
        {
            // The validation list is passed through unchanged, so a null list stays null in the
            // envelope.
            var response = new ServiceResponse
            {
                Succeeded = false,
                Code = string.IsNullOrWhiteSpace(code) ? "error" : code,
                Message = message ?? string.Empty,
                ValidationErrorList = validationErrors
            };
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }


        public static string FailJson<T>(string code, string message, JsonSerializerOptions? jsonOptions = null)
        {
            // Same failure fields, but on the typed envelope, for callers whose success path
            // returns ServiceResponse<T> and want both outcomes to share one shape.
            var response = new ServiceResponse<T>
            {
                Succeeded = false,
                Code = string.IsNullOrWhiteSpace(code) ? "error" : code,
                Message = message ?? string.Empty
            };
            return JsonSerializer.Serialize(response, jsonOptions ?? ToolJsonHelper.DefaultToolJson);
        }

        /// <summary>
        /// Tüm MCP araçlarının dönüşünü tutarlı tutmak için varsayılan serializer ayarları (snake_case).
        /// Farklı bir ayar gerekiyorsa metodlara <c>jsonOptions</c> argümanını geçirin.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultToolJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = false
        };
    }
}
