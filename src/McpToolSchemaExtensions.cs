using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PriroTec.WebEnvelope;

/// <summary>
/// Registers tools from MCP server tool types, constructing instances through DI,
/// and adjusts the advertised input and output schemas.
/// </summary>
/// <remarks>
/// <para>
/// Each tool is created twice:
/// </para>
/// <list type="number">
/// <item>
/// <b>Binding options</b> (<see cref="ModelContextProtocol.Server.McpServerToolCreateOptions.SerializerOptions"/>)
/// remain exactly the options passed by the caller, so argument binding and result serialization
/// are unchanged.
/// </item>
/// <item>
/// <b>Schema options</b> are a copy of those options with all converters removed; they are used only
/// to derive the input and output schemas.
/// </item>
/// </list>
/// <para>
/// <see cref="AlignRequiredWithNullWriting"/> removes a result property from <c>required</c> when its
/// schema admits <c>null</c> and the property is skipped on write when it is null.
/// </para>
/// </remarks>
public static class McpToolSchemaExtensions
{
    private sealed record ToolPasses(
        McpServerToolCreateOptions Binding,
        McpServerToolCreateOptions Schema,
        JsonSerializerOptions SchemaOptions);

    /// <summary>
    /// Registers tools from the tool types of a single assembly while advertising
    /// optional parameters without a <c>default</c>.
    /// </summary>
    /// <param name="builder">The MCP server builder.</param>
    /// <param name="assembly">The assembly.</param>
    /// <param name="serializerOptions">The serializer options to use.</param>
    /// <param name="typeFilter">An optional function to filter which types are included.</param>
    /// <param name="toolSerializerOptions">Serializer options used for each tool's binding and schemas; falls back to <paramref name="serializerOptions"/> when null.</param>
    /// <returns>The updated <see cref="IMcpServerBuilder"/>.</returns>
    /// <remarks>
    /// Converters are excluded only while deriving a schema.
    /// </remarks>
    public static IMcpServerBuilder WithToolsFromAssemblyObjectSchemas(
        this IMcpServerBuilder builder,
        Assembly assembly,
        JsonSerializerOptions serializerOptions,
        Func<Type, bool>? typeFilter = null,
        Func<MethodInfo, JsonSerializerOptions?>? toolSerializerOptions = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentNullException.ThrowIfNull(serializerOptions);

        // Keyed by reference, so tools that resolve to the same options instance share one pair of
        // create options and one converter-free copy; two equal but distinct instances each get
        // their own pair.
        var passes = new Dictionary<JsonSerializerOptions, ToolPasses>(ReferenceEqualityComparer.Instance);
        ToolPasses PassesFor(JsonSerializerOptions options)
        {
            if (!passes.TryGetValue(options, out var toolPasses))
            {
                var schemaOptions = StripConvertersForSchemaGen(options);
                // Schemas are derived from a separate options instance so the binding options stay untouched.
                toolPasses = new ToolPasses(
                    CreateOptions(options),
                    CreateOptions(schemaOptions),
                    schemaOptions);

                passes.Add(options, toolPasses);
            }

            return toolPasses;
        }

        var tools = new List<McpServerTool>();

        var toolTypes = assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null);
        if (typeFilter != null)
        {
            toolTypes = toolTypes.Where(typeFilter);
        }

        foreach (var toolType in toolTypes)
        {
            var methods = toolType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

            foreach (var method in methods)
            {
                if (method.GetCustomAttribute<McpServerToolAttribute>() is null)
                {
                    continue;
                }

                // A null from the per-method selector falls back to the shared options rather than
                // to library defaults.
                var toolSerializerOptionsResolved = toolSerializerOptions?.Invoke(method) ?? serializerOptions;
                var toolPasses = PassesFor(toolSerializerOptionsResolved);

                McpServerTool CreatePass(McpServerToolCreateOptions options) => method.IsStatic
                    ? McpServerTool.Create(method, options: options)
                    : McpServerTool.Create(method, ctx => ActivatorUtilities.CreateInstance(ctx.Services!, toolType), options);

                // Both passes build the same method; only the first is registered, and the second
                // exists only to lend its schemas to it.
                var tool = CreatePass(toolPasses.Binding);
                var schema = CreatePass(toolPasses.Schema);

                // The schema pass's input schema replaces the binding pass's, so the advertised
                // schema never reflects caller converters while arguments still bind through them.
                tool.ProtocolTool.InputSchema = StripOptionalDefaults(schema.ProtocolTool.InputSchema);
                tool.ProtocolTool.OutputSchema = AlignRequiredWithNullWriting(
                    schema.ProtocolTool.OutputSchema, method, toolPasses.SchemaOptions);
                tools.Add(tool);
            }
        }

        return builder.WithTools(tools);
    }

    private static McpServerToolCreateOptions CreateOptions(JsonSerializerOptions options) => new()
    {
        SerializerOptions = options,
        SchemaCreateOptions = new AIJsonSchemaCreateOptions
        {
            TransformOptions = new AIJsonSchemaTransformOptions
            {
                ConvertBooleanSchemas = true
            }
        }
    };

    /// <summary>
    /// Removes the <c>default</c> keywords from properties that are not listed in <c>required</c>.
    /// </summary>
    private static JsonElement StripOptionalDefaults(JsonElement inputSchema)
    {
        var schemaNode = JsonNode.Parse(inputSchema.GetRawText());
        StripNode(schemaNode);

        return JsonSerializer.SerializeToElement(schemaNode);
    }

    private static void StripNode(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return;
        }

        if (obj["properties"] is JsonObject properties)
        {
            // A missing required array makes every property optional, so every default under this
            // properties object is removed.
            var required = obj["required"] is JsonArray requiredArray
                ? requiredArray.Select(n => n?.GetValue<string>()).ToHashSet(StringComparer.Ordinal)
                : [];

            foreach (var (name, value) in properties)
            {
                // Defaults stay on required properties; recursion still runs for every property so
                // nested optional defaults are also removed.
                if (!required.Contains(name) && value is JsonObject valueObj)
                {
                    valueObj.Remove("default");
                }

                StripNode(value);
            }
        }

        StripNode(obj["items"]);
        StripNode(obj["additionalProperties"]);

        // Only composition branches are visited; defaults under other keywords such as definitions
        // are left in place.
        foreach (var keyword in new[] { "anyOf", "oneOf", "allOf" })
        {
            if (obj[keyword] is JsonArray branches)
            {
                foreach (var branch in branches)
                {
                    StripNode(branch);
                }
            }
        }
    }

    /// <summary>
    /// Removes properties whose schema admits <c>null</c> and that are skipped on write when null
    /// from the advertised MCP <c>required</c> array.
    /// </summary>
    private static JsonElement? AlignRequiredWithNullWriting(
        JsonElement? outputSchema,
        MethodInfo method,
        JsonSerializerOptions schemaOptions)
    {
        // Methods returning void, Task or ValueTask have no result type to compare against, and a
        // tool without an output schema has nothing to align; both return the schema unchanged.
        if (outputSchema is not { } schemaElement || ResultType(method.ReturnType) is not { } resultType)
        {
            return outputSchema;
        }

        var schemaNode = JsonNode.Parse(schemaElement.GetRawText())!;
        AlignNode(schemaNode, resultType, schemaOptions);

        return JsonSerializer.SerializeToElement(schemaNode);
    }

    private static Type? ResultType(Type returnType)
    {
        if (returnType == typeof(void) || returnType == typeof(Task) || returnType == typeof(ValueTask))
        {
            return null;
        }

        if (returnType.IsGenericType)
        {
            var definition = returnType.GetGenericTypeDefinition();
            if (definition == typeof(Task<>) || definition == typeof(ValueTask<>))
            {
                return returnType.GetGenericArguments()[0];
            }
        }

        return returnType;
    }

    private static void AlignNode(JsonNode? node, Type type, JsonSerializerOptions options)
    {
        if (node is not JsonObject obj)
        {
            return;
        }

        // Nullable<T> is unwrapped so an int? result property is inspected as int; GetTypeInfo on
        // the nullable wrapper would not report the Object kind.
        var jsonType = options.GetTypeInfo(Nullable.GetUnderlyingType(type) ?? type);
        switch (jsonType.Kind)
        {
            case JsonTypeInfoKind.Object:
                if (obj["properties"] is JsonObject properties)
                {
                    var required = obj["required"] as JsonArray;
                    foreach (var property in jsonType.Properties)
                    {
                        // Properties are matched by their serialized name, so a naming policy or
                        // rename attribute in the schema options lines up with the schema keys.
                        if (properties[property.Name] is JsonObject propertySchema)
                        {
                            // A property leaves required only when both hold: its schema admits
                            // null, and the serializer would omit it when null. If only one holds,
                            // a present null value still satisfies the schema.
                            if (required is not null && DeclaresNull(propertySchema)
                                && SkipsNullOnWrite(property, options))
                            {
                                RemoveRequired(required, property.Name);
                            }

                            // Recursion uses the declared property type, so nested objects, lists
                            // and dictionaries are aligned against their own type info.
                            AlignNode(propertySchema, property.PropertyType, options);
                        }
                    }

                    // An empty required array is dropped rather than kept, so the output schema
                    // carries no required keyword once every entry is gone.
                    if (required is { Count: 0 })
                    {
                        obj.Remove("required");
                    }
                }
                break;

            case JsonTypeInfoKind.Enumerable when jsonType.ElementType is { } element:
                AlignNode(obj["items"], element, options);
                break;

            case JsonTypeInfoKind.Dictionary when jsonType.ElementType is { } value:
                AlignNode(obj["additionalProperties"], value, options);
                break;
        }
    }

    private static bool DeclaresNull(JsonObject propertySchema)
    {
        if (IsNullType(propertySchema["type"]))
        {
            return true;
        }

        // allOf is not checked, since one null branch there does not make the whole schema admit
        // null.
        foreach (var keyword in new[] { "anyOf", "oneOf" })
        {
            if (propertySchema[keyword] is JsonArray branches
                && branches.Any(b => b is JsonObject { } branch && IsNullType(branch["type"])))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether the result property is omitted from serialized output when it is <c>null</c>.
    /// Uses the property's own condition, then <see cref="JsonSerializerOptions.DefaultIgnoreCondition"/>.
    /// </summary>
    private static bool SkipsNullOnWrite(JsonPropertyInfo property, JsonSerializerOptions options)
    {
        var condition = property.AttributeProvider
            ?.GetCustomAttributes(typeof(JsonIgnoreAttribute), false)
            .OfType<JsonIgnoreAttribute>()
            .FirstOrDefault()?.Condition;

        // An attribute condition wins even when it is Never, which keeps the property written
        // despite a global WhenWritingNull.
        var effective = condition ?? options.DefaultIgnoreCondition;
        // WhenWritingDefault also counts, because the default of a nullable property is null, so a
        // null value is skipped under it too.
        return effective is JsonIgnoreCondition.WhenWritingNull or JsonIgnoreCondition.WhenWritingDefault;
    }

    private static void RemoveRequired(JsonArray required, string name)
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited; every duplicate
        // of the name is removed.
        for (int i = required.Count - 1; i >= 0; i--)
        {
            if (required[i] is JsonValue { } value && value.TryGetValue<string>(out var declared) && declared == name)
            {
                required.RemoveAt(i);
            }
        }
    }

    // The schema mirror deliberately excludes converters: explicit conversions can change the public
    // binding contract already specified by hand while runtime serialization still follows the caller.
    private static JsonSerializerOptions StripConvertersForSchemaGen(JsonSerializerOptions source)
    {
        // The copy keeps naming, ignore conditions and other settings, so the schema shape matches
        // the runtime output apart from converters.
        var options = new JsonSerializerOptions(source)
        {
            TypeInfoResolver = source.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver()
        };

        // Clearing affects only the copy; the caller's options keep their converters for binding.
        options.Converters.Clear();
        return options;
    }

    internal static bool IsNullType(JsonNode? type) => type switch
    {
        JsonValue { } value when value.TryGetValue<string>(out var name) => name == "null",
        JsonArray { } types => types.Any(t => t is JsonValue { } v && v.TryGetValue<string>(out var name) && name == "null"),
        _ => false
    };
}
