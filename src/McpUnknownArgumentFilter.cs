using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RedWood.Core.Abstractions.Api;
using RedWood.Core.Abstractions.Exceptions;

namespace PriroTec.WebEnvelope;

/// <summary>
/// MCP sunucusunda <b>gelen</b> tool argumentlarını denetler; tool imzasında tanımsız
/// (yazım hatası / sessizce yoksayılacak) parametreleri loglar. <see cref="McpUnknownArgumentSettings.RejectUnknownArguments"/>
/// açıksa çağrı <c>mcp.arguments.unknown</c> hata kodlu bir doğrulama istisnasıyla reddedilir;
/// kapalıysa çağrı işlenir ve sonuca bir uyarı eklenir.
/// </summary>
public static class McpUnknownArgumentFilter
{
    private const string LoggerCategory = "McpUnknownArgumentFilter";

    /// <summary>McpRequestHandler filtresine sarar.</summary>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Observe(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next)
    {
        return async (context, cancellationToken) =>
        {
            // A null service provider or an unregistered settings object disables the filter
            // entirely, so the call passes through untouched.
            var settings = context.Services?.GetService<McpUnknownArgumentSettings>();
            if (settings is null || !settings.Enabled)
            {
                return await next(context, cancellationToken);
            }

            // Observation runs before the handler so that reject mode can stop the call before the
            // tool ever sees the unknown keys.
            var observation = TryObserve(context, settings);

            // Reddetme açıksa tanımsız argüman tool'a verilmiyor,
            // MCP protokolunda doğrulama hatası olarak döner.
            if (settings.RejectUnknownArguments && observation is not null && observation.UnknownKeys.Count > 0)
            {
                // Throwing here means the handler never runs; the exception carries one validation
                // error per unknown key.
                throw BuildUnknownArgumentException(observation);
            }

            var result = await next(context, cancellationToken);

            // Sadece gözlem modu: handler ServiceResponse'a sarsa bile
            // (çoğu tool böyle yapıyor) uyarı dönüş içeriğine eklenir.
            if (observation is not null && observation.UnknownKeys.Count > 0)
            {
                // Reached only in warn mode, because reject mode has already thrown when unknown
                // keys exist.
                TryAppendWarning(result, observation);
            }

            return result;
        };
    }

    /// <summary>
    /// Tanımsız parametreler için her biri ayrı bir doğrulama hatası içeren
    /// <c>mcp.arguments.unknown</c> kodlu istisna üretir.
    /// </summary>
    public static ServiceException BuildUnknownArgumentException(UnknownArgumentObservation observation)
    {
        // Every error repeats the full sorted list of valid names joined with "|", e.g.
        // "path|query".
        var known = string.Join("|", observation.KnownKeys);
        var errors = observation.UnknownKeys
            .Select(k => new ServiceValidationError
            {
                Field = k,
                Error = $"'{k}' '{observation.ToolName}' imzasinda yok ve islenmedi.",
                Code = "UNKNOWN_ARGUMENT",
                Constraint = "schema",
                Limit = known,
                Actual = k
            })
            .ToList();

        return ServiceException.ValidationException(
            "mcp.arguments.unknown",
            $"MCP tool '{observation.ToolName}' tanimsiz parametre aldi: " +
                $"{string.Join(",", observation.UnknownKeys)}. Gecerli parametreler: " +
                $"{string.Join(",", observation.KnownKeys)}.",
            errors);
    }

    /// <summary>
    /// Returns null for a missing tool name, a tool absent from the map, or any exception, and null
    /// disables both reject and warn for that call.
    /// </summary>
    private static UnknownArgumentObservation? TryObserve(
        RequestContext<CallToolRequestParams> context,
        McpUnknownArgumentSettings settings)
    {
        try
        {
            var toolName = context.Params?.Name;
            if (string.IsNullOrWhiteSpace(toolName))
                return null;

            var observation = Inspect(toolName, context.Params?.Arguments, KnownParamsByToolName.Value);
            if (observation is null)
                return null;

            LogObservation(context, settings, observation);
            return observation;
        }
        catch
        {
            // Gözlem filtresi tool çağrısı yanıtına hata çıkmasını kesinlikle istemez.
            return null;
        }
    }

    private static void LogObservation(
        RequestContext<CallToolRequestParams> context,
        McpUnknownArgumentSettings settings,
        UnknownArgumentObservation observation)
    {
        // A clean call is logged only when ObserveAllCalls is on; a call with unknown keys is
        // always logged when a logger exists.
        if (observation.UnknownKeys.Count == 0 && !settings.ObserveAllCalls)
            return;

        var logger = context.Services?.GetService<ILoggerFactory>()?.CreateLogger(LoggerCategory);
        if (logger is null)
            return;

        if (observation.UnknownKeys.Count > 0)
        {
            logger.LogWarning(
                "MCP tool '{Tool}' tanimsiz arguman aldi: {UnknownArgs}. Alinan anahtarlar: " +
                "{ReceivedArgs}. PayloadBytes={PayloadBytes}. Mod={Mode}.",
                observation.ToolName,
                string.Join(",", observation.UnknownKeys),
                string.Join(",", observation.ReceivedKeys),
                observation.PayloadBytes,
                settings.RejectUnknownArguments ? "reject" : "warn");
        }
        else
        {
            logger.LogInformation(
                "MCP tool '{Tool}' cagrisi. Alinan anahtarlar: {ReceivedArgs}. PayloadBytes={PayloadBytes}.",
                observation.ToolName,
                string.Join(",", observation.ReceivedKeys),
                observation.PayloadBytes);
        }
    }

    private static void TryAppendWarning(CallToolResult result, UnknownArgumentObservation observation)
    {
        try
        {
            // Mutates the handler's result in place, adding a text block after whatever content
            // the tool returned.
            result.Content.Add(new TextContentBlock
            {
                Text =
                    $"[uyari] Tanimsiz parametre(ler) yok sayildi: {string.Join(",", observation.UnknownKeys)}. " +
                    $"Gecerli parametreler: {string.Join(",", observation.KnownKeys)}. (mcp.arguments.unknown; reddetme flag'i kapali)"
            });
        }
        catch
        {
            // Appending is best effort. Content herhangi bir nedenden dolayı değiştirilemezse yut.
        }
    }

    /// <summary>
    /// Testlerde de kullanılabilen saf denetleme (no IO, no DI).
    /// <paramref name="toolName"/> ile isim eşleşir; <paramref name="arguments"/> gelen tam
    /// parametre sözlüğüdür. Tool haritada yoksa <c>null</c> döner.
    /// </summary>
    /// <param name="toolName">MCP tool sunucu adı (eşleme anahtarı)</param>
    /// <param name="arguments">Gönderilen argüman anahtar set'i</param>
    /// <param name="knownParamsByToolName">Tool adı → bilinen parametre adları haritası</param>
    public static UnknownArgumentObservation? Inspect(
        string toolName,
        IDictionary<string, JsonElement>? arguments,
        IReadOnlyDictionary<string, IReadOnlySet<string>> knownParamsByToolName)
    {
        // Blank names and tools outside the map yield null rather than an empty observation, so
        // such calls are never judged.
        if (string.IsNullOrWhiteSpace(toolName))
            return null;

        if (!knownParamsByToolName.TryGetValue(toolName, out var knownParams))
            // Bilinmeyen bir tool için gözlem yapılmaz, sessiz geçiş yapıyoruz.
            return null;

        var received = arguments is null ? Array.Empty<string>() : [.. arguments.Keys];
        // Matching is ordinal and case-sensitive, so "Path" is unknown when the parameter is
        // "path".
        var unknown = received.Where(k => !knownParams.Contains(k)).ToArray();

        return new UnknownArgumentObservation(
            toolName,
            received,
            unknown,
            EstimatePayloadBytes(arguments),
            [.. knownParams.OrderBy(k => k, StringComparer.Ordinal)]);
    }

    /// <summary>Kolay testlerde dışarıya sadelikle tanımsız anahtarları expose edin.</summary>
    public static IReadOnlyList<string> UnknownKeysOf(string toolName, IDictionary<string, JsonElement>? arguments)
    {
        try
        {
            // Any failure, including one while the map is built, reports no unknown keys instead
            // of throwing.
            return Inspect(toolName, arguments, KnownParamsByToolName.Value)?.UnknownKeys ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Ayrılmış arguman objelerini logging için boyut metriği.</summary>
    public static int EstimatePayloadBytes(IDictionary<string, JsonElement>? arguments)
    {
        // A rough size in characters, not UTF-8 bytes: key length plus raw JSON length, e.g. key
        // "id" with value 42 counts 2 + 2 = 4.
        if (arguments is null || arguments.Count == 0)
            return 0;

        var size = 0;
        foreach (var pair in arguments)
        {
            size += pair.Key.Length;
            try { size += pair.Value.GetRawText().Length; }
            catch { /* okunamayan değer — boyut değerlendirmesi için best effort */ }
        }

        return size;
    }

    /// <summary>
    /// Verilen assembly'lerdeki <c>[McpServerToolType]</c> sınıflarının <c>[McpServerTool]</c> metodlarından
    /// yansıtma ile tool adı → parametre adları haritası oluşturur.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> BuildParameterMap(IEnumerable<Assembly> assemblies)
    {
        var map = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);

        foreach (var assembly in assemblies)
        {
            if (assembly is null)
                continue;

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // Keeps the types that did load, so one unloadable type does not drop the whole
                // assembly from the map.
                types = rtle.Types.Where(t => t is not null).Cast<Type>().ToArray();
            }

            foreach (var type in types)
            {
                // A static class is abstract and sealed; it still holds tools.
                if (!type.IsClass || (type.IsAbstract && !type.IsSealed))
                    continue;
                if (type.GetCustomAttribute<ModelContextProtocol.Server.McpServerToolTypeAttribute>() is null)
                    continue;

                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    var toolAttr = method.GetCustomAttribute<ModelContextProtocol.Server.McpServerToolAttribute>();
                    // Only methods with an explicit tool name are mapped; a nameless attribute
                    // leaves that tool unobserved.
                    if (toolAttr is null || string.IsNullOrWhiteSpace(toolAttr.Name))
                        continue;

                    var parameters = method.GetParameters()
                        .Select(p => p.Name)
                        .Where(n => !string.IsNullOrWhiteSpace(n));
                    // A later method with the same trimmed name overwrites the earlier entry.
                    // Every parameter counts as known, including injected ones such as a
                    // cancellation token.
                    map[toolAttr.Name.Trim()] = parameters.Cast<string>().ToHashSet(StringComparer.Ordinal);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Parametre haritasının oluşturulacağı assembly'ler. Varsayılan olarak giriş assembly'si kullanılır.
    /// Program.cs içinde <c>McpUnknownArgumentFilter.ResolveAssemblies = () => [...]</c>
    /// ile değiştirilebilir; harita ilk kullanımda bir kez oluşturulduğu için atama ondan önce yapılmalıdır.
    /// </summary>
    public static Func<IEnumerable<Assembly>> ResolveAssemblies { get; set; } =
        static () => [
            Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly(),
        ];

    /// <summary>
    /// Built once, thread-safely, on first use; later changes to ResolveAssemblies have no effect
    /// after that.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlySet<string>>> KnownParamsByToolName =
        new(() => BuildParameterMap(ResolveAssemblies()), true);

    /// <summary>Tek bir tool çağrısının argüman gözlem kaydı.</summary>
    public sealed record UnknownArgumentObservation(
        string ToolName,
        IReadOnlyList<string> ReceivedKeys,
        IReadOnlyList<string> UnknownKeys,
        int PayloadBytes,
        IReadOnlyList<string> KnownKeys);
}
