/*
 * Runs end-to-end checks through the SDK client against the shared PipelineServer:
 * exception-to-envelope mapping, unknown-argument modes, listed schemas, binding of strings to
 * arrays and numbers, REST bodies and call capture. Call sends a tool call, Envelope parses a text
 * block as JSON, and Fail calls probe in a given mode and asserts IsError. One server serves every
 * test in the class, so a test that changes settings restores them in a finally block, and the
 * capture test filters the shared static records by a marker value.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PriroTec.WebEnvelope.Analytics;

namespace PriroTec.WebEnvelope.Tests;

/// <summary>Jobs 1-4, 6 and 7 through the loopback server and the SDK's client.</summary>
public sealed class PipelineTests(PipelineServer server) : IClassFixture<PipelineServer>
{
    private async Task<CallToolResult> Call(string tool, Dictionary<string, object?> arguments)
        => await server.Client.CallToolAsync(tool, arguments);

    /// <summary>
    /// The cast throws if the block is not a TextContentBlock.
    /// </summary>
    private static JsonElement Envelope(CallToolResult result, int block = 0)
        => JsonDocument.Parse(((TextContentBlock)result.Content[block]).Text).RootElement;

    private async Task<JsonElement> Fail(string mode)
    {
        var result = await Call("probe", new() { ["items"] = new[] { "a" }, ["mode"] = mode });
        Assert.True(result.IsError);
        return Envelope(result);
    }

    [Fact]
    public async Task Envelope_filter_turns_thrown_exceptions_into_fail_json_and_rethrows_cancellation()
    {
        // The ServiceException comes back with code, message and a snake_case validation list that
        // includes recovery_hint.
        var service = await Fail("service");
        Assert.Equal("probe.invalid", service.GetProperty("code").GetString());
        Assert.Equal("gecersiz", service.GetProperty("message").GetString());
        Assert.Equal("duzelt", service.GetProperty("validation_error_list")[0].GetProperty("recovery_hint").GetString());

        // A JsonException and an ArgumentException map to known codes, and the argument message
        // begins with the parameter name. Any other exception gives internal_error with its
        // message.
        Assert.Equal(McpKnownExceptionMapper.JsonInvalidCode, (await Fail("json")).GetProperty("code").GetString());
        var argument = await Fail("arg");
        Assert.Equal(McpKnownExceptionMapper.ArgInvalidCode, argument.GetProperty("code").GetString());
        Assert.StartsWith("Gecersiz parametre 'items':", argument.GetProperty("message").GetString());
        var unknown = await Fail("boom");
        Assert.Equal("internal_error", unknown.GetProperty("code").GetString());
        Assert.Equal("patladi", unknown.GetProperty("message").GetString());

        // The SDK, not the envelope filter, answers a cancelled call.
        var cancelled = await Call("probe", new() { ["items"] = new[] { "a" }, ["mode"] = "cancel" });
        Assert.DoesNotContain("internal_error", ((TextContentBlock)cancelled.Content[0]).Text);
    }

    [Fact]
    public async Task Unknown_arguments_are_left_alone_when_off_warned_about_or_rejected()
    {
        // "Items" differs from "items" only in case and still counts as unknown, like "extra".
        var arguments = new Dictionary<string, object?> { ["items"] = new[] { "a" }, ["Items"] = 1, ["extra"] = 2 };
        try
        {
            server.Unknown.Enabled = false;
            // With the observer off, the reply has a single content block and no warning.
            var untouched = await Call("probe", arguments);
            Assert.Single(untouched.Content);

            server.Unknown.Enabled = true;
            // In warn mode the call succeeds, and a second block lists the unknown names
            // comma-joined in argument order; the log line ends with "Mod=warn.".
            var warned = await Call("probe", arguments);
            Assert.True(Envelope(warned).GetProperty("succeeded").GetBoolean());
            Assert.StartsWith("[uyari] Tanimsiz parametre(ler) yok sayildi: Items,extra.", ((TextContentBlock)warned.Content[1]).Text);
            Assert.Contains(server.Logs.GetSnapshot(), log => log.Message.StartsWith("MCP tool 'probe' tanimsiz arguman aldi: Items,extra.")
                && log.Message.EndsWith("Mod=warn."));

            server.Unknown.RejectUnknownArguments = true;
            arguments["mode"] = "boom"; // the tool would answer internal_error if it ran
            var rejected = Envelope(await Call("probe", arguments));
            Assert.Equal("mcp.arguments.unknown", rejected.GetProperty("code").GetString());
            // Reject mode returns one validation entry per unknown name, in argument order.
            Assert.Equal(["Items", "extra"], rejected.GetProperty("validation_error_list").EnumerateArray()
                .Select(e => e.GetProperty("field").GetString()));
        }
        finally
        {
            server.Unknown.Enabled = true;
            server.Unknown.RejectUnknownArguments = false;
        }
    }

    [Fact]
    public async Task Tools_are_listed_without_optional_defaults_and_with_required_aligned_to_null_writing()
    {
        var tools = await server.Client.ListToolsAsync();
        var probe = tools.Single(t => t.Name == "probe").ProtocolTool;
        var shape = tools.Single(t => t.Name == "shape").ProtocolTool;

        // Optional parameters with defaults still list no "default" in their input schemas.
        Assert.DoesNotContain("\"default\"", probe.InputSchema.GetRawText());
        Assert.DoesNotContain("\"default\"", shape.InputSchema.GetRawText());
        // The path goes through the envelope's Result and then McpResultWithHints' Result to reach
        // Shape's schema.
        var result = shape.OutputSchema!.Value.GetProperty("properties").GetProperty("Result")
            .GetProperty("properties").GetProperty("Result");
        Assert.Equal(["Name", "Kept"], result.GetProperty("required").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task Arrays_and_nullable_numbers_sent_as_strings_bind()
    {
        // Every value is sent as a string; 9000000000 is beyond int range and binds to the long
        // parameter.
        var result = await Call("probe", new() { ["items"] = "[\"a\",\"b\"]", ["count"] = "2", ["total"] = "9000000000" });

        Assert.NotEqual(true, result.IsError);
        Assert.Equal("""{"items":["a","b"],"count":2,"total":9000000000}""",
            Envelope(result).GetProperty("result").GetRawText());
    }

    [Fact]
    public async Task Rest_replies_carry_the_response_json_with_default_or_caller_options()
    {
        // Default options write camelCase names, put result first and keep a null
        // validationErrorList. The caller's snake_case options rename the fields, and a plain
        // ServiceResponse has no result.
        Assert.Equal("""{"result":{"callCount":1},"succeeded":true,"code":"0","message":"","validationErrorList":null}""",
            await server.Http.GetStringAsync(server.BaseUrl + "/rest"));
        Assert.Equal("""{"succeeded":false,"code":"x.fail","message":"olmadi","validation_error_list":null}""",
            await server.Http.GetStringAsync(server.BaseUrl + "/rest-snake"));
    }

    [Fact]
    public async Task Every_tool_call_is_captured_as_one_record()
    {
        // count 77 marks this test's records among the shared ones; the allowlist keeps only
        // count, which makes AllowedArgumentsJson {"count":77}. The first call's unknown "extra"
        // produces UnknownArgKeys and the warning block that is counted.
        await Call("probe", new() { ["items"] = new[] { "a" }, ["count"] = 77, ["extra"] = true });
        await Call("probe", new() { ["items"] = new[] { "a" }, ["count"] = 77, ["mode"] = "service" });
        await Call("probe", new() { ["items"] = new[] { "a" }, ["count"] = 77, ["mode"] = "cancel" });

        McpCallRecord[] records = [];
        // Records reach the store in the background, so the test polls for up to 100 × 50 ms.
        for (var i = 0; i < 100 && records.Length < 3; i++, await Task.Delay(50))
            records = TestCapture.Records.Where(r => r.AllowedArgumentsJson == """{"count":77}""").ToArray();

        // The cancelled call is still captured, as "cancelled", even though the SDK answered it.
        Assert.Equal(["success", "validation_error", "cancelled"], records.Select(r => r.Outcome));
        Assert.All(records, r => Assert.Equal(("probe", "probe", "ik-1", "m-1", "test-channel"),
            (r.ToolName, r.ResourceKey, r.IdentityKey, r.MachineId, r.Channel)));
        Assert.Equal(["items", "count", "extra"], records[0].ArgKeys);
        Assert.Equal(["extra"], records[0].UnknownArgKeys);
        Assert.Equal(1, records[0].WarningCount);
        // The error code and recovery hint come from the envelope of the validation failure.
        Assert.Equal(("probe.invalid", "duzelt"), (records[1].ErrorCode, records[1].RecoveryHint));
    }
}
