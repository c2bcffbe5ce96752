/*
 * Tests of McpUnknownArgumentFilter. Inspect compares a call's argument keys against the known
 * parameter names mapped for its tool, and BuildParameterMap builds that map by reflection over an
 * assembly. The classes after the tests are fixtures that the map scan reads.
 */
using System.Text.Json;
using ModelContextProtocol.Server;

namespace PriroTec.WebEnvelope.Tests;

public sealed class UnknownArgumentRuleTests
{
    /// <summary>
    /// The two keys differ only in case, so one can match a known name while the other does not.
    /// </summary>
    private static readonly Dictionary<string, JsonElement> Arguments = new()
    {
        ["items"] = JsonDocument.Parse("[1]").RootElement, ["Items"] = JsonDocument.Parse("42").RootElement,
    };

    [Fact]
    public void Inspect_judges_only_mapped_tools_and_matches_keys_case_sensitively()
    {
        var map = new Dictionary<string, IReadOnlySet<string>> { ["probe"] = new HashSet<string> { "mode", "items" } };

        // A blank or unmapped tool name gives null instead of an observation.
        Assert.Null(McpUnknownArgumentFilter.Inspect(" ", Arguments, map));
        Assert.Null(McpUnknownArgumentFilter.Inspect("other", Arguments, map));
        var observation = McpUnknownArgumentFilter.Inspect("probe", Arguments, map)!;
        Assert.Equal(["Items"], observation.UnknownKeys);
        // KnownKeys holds the tool's mapped names, so it includes "mode" even though the call does
        // not send it.
        Assert.Equal(["items", "mode"], observation.KnownKeys);
        // The 15 equals 5+3+5+2, the characters of both keys plus their raw JSON values.
        Assert.Equal(15, observation.PayloadBytes);
        Assert.Equal(0, McpUnknownArgumentFilter.EstimatePayloadBytes(null));
    }

    [Fact]
    public void Parameter_map_holds_only_named_tools_of_tool_types()
    {
        var map = McpUnknownArgumentFilter.BuildParameterMap([typeof(TestTools).Assembly]);

        // NotAToolType's "hidden" and NamelessTools' unnamed tool are not in the map.
        Assert.Equal(["echo", "probe", "shape"], map.Keys.Order());
        Assert.Equal(["text"], map["echo"]);
        Assert.Equal(["count", "items", "mode", "total"], map["probe"].Order());
    }
}

/// <summary>
/// A tool method whose class lacks McpServerToolType, expected to be skipped.
/// </summary>
public sealed class NotAToolType
{
    [McpServerTool(Name = "hidden")]
    public string Hidden(string text) => text;
}

[McpServerToolType]
public sealed class NamelessTools
{
    /// <summary>
    /// A tool without a Name, expected to be left out of the map.
    /// </summary>
    [McpServerTool]
    public string Nameless(string text) => text;
}

[McpServerToolType]
public static class StaticTools
{
    /// <summary>
    /// A static method on a static class still counts, which gives "echo" its single parameter
    /// "text".
    /// </summary>
    [McpServerTool(Name = "echo")]
    public static string Echo(string text) => text;
}
