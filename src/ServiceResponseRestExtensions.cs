using Microsoft.AspNetCore.Http;
using RedWood.Core.Abstractions.Api;
using System.Text.Json;

namespace PriroTec.WebEnvelope
{
    /// <summary>
    /// Both overloads keep the envelope's own status; passing a null status code leaves the HTTP
    /// status at the framework default.
    /// </summary>
    public static class ServiceResponseRestExtensions
    {
        /// <summary>
        /// Route'dan dönen ServiceResponse nesnesini JSON <see cref="IResult"/> olarak döndürür.
        /// <paramref name="jsonOptions"/> verilmezse varsayılan serializer ayarları kullanılır.
        /// </summary>
        /// <param name="response">Dönüştürülmesi istenilen <see cref="ServiceResponse"/></param>
        /// <param name="jsonOptions">JsonSerializerOptions</param>
        public static IResult AsResults<T>(this ServiceResponse<T> response, JsonSerializerOptions? jsonOptions = null)
        {
            if (jsonOptions is not null)
            {
                // Caller options take precedence over the defaults, e.g. to use a naming policy
                // different from the host's.
                return Results.Json(response, jsonOptions, statusCode: null);
            }

            // The cast selects the options overload explicitly, so null means the framework's
            // default serializer settings.
            return Results.Json(response, (JsonSerializerOptions?)null, statusCode: null);
        }

        /// <summary>
        /// Route'dan dönen ServiceResponse nesnesini JSON <see cref="IResult"/> olarak döndürür.
        /// <paramref name="jsonOptions"/> verilmezse varsayılan serializer ayarları kullanılır.
        /// </summary>
        /// <param name="response">Dönüştürülmesi istenilen <see cref="ServiceResponse"/></param>
        /// <param name="jsonOptions">JsonSerializerOptions</param>
        public static IResult AsResults(this ServiceResponse response, JsonSerializerOptions? jsonOptions = null)
        {
            if (jsonOptions is not null)
            {
                return Results.Json(response, jsonOptions, statusCode: null);
            }

            return Results.Json(response, (JsonSerializerOptions?)null, statusCode: null);
        }
    }
}
