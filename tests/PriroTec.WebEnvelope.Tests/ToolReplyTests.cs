/*
 * Tests that pin the exact JSON text written by ToolJsonHelper and the shape of envelopes built by
 * McpEnvelope.OkWithHints. The expected strings fix the property order and the snake_case names.
 * They also fix the success defaults of code "0" and an empty message, and a null
 * validation_error_list when none is passed.
 */
using System.Text.Json;
using RedWood.Core.Abstractions.Api;

namespace PriroTec.WebEnvelope.Tests;

public sealed class ToolReplyTests
{
    [Fact]
    public void Tool_json_forms_are_snake_case_envelopes()
    {
        Assert.Equal("""{"result":{"line_count":3},"succeeded":true,"code":"0","message":"","validation_error_list":null}""",
            ToolJsonHelper.OkJson(new { LineCount = 3 }));
        // Null hints still produce an empty "hints" array, nested inside "result" beside the
        // value.
        Assert.Equal("""{"result":{"result":1,"hints":[]},"succeeded":true,"code":"0","message":"","validation_error_list":null}""",
            ToolJsonHelper.OkJsonWithHints(1, null));
        Assert.Equal("""{"succeeded":true,"code":"0","message":"","validation_error_list":null}""", ToolJsonHelper.OkJson());
        // A blank code comes out as "error" and a null message comes out as "".
        Assert.Equal("""{"succeeded":false,"code":"error","message":"","validation_error_list":null}""",
            ToolJsonHelper.FailJson(" ", null!));
        Assert.Equal("""{"succeeded":false,"code":"c","message":"m","validation_error_list":[{"field":"f","error":null,"code":null,"constraint":null,"limit":null,"actual":null,"recovery_hint":"h"}]}""",
            ToolJsonHelper.FailJson("c", "m", [new ServiceValidationError { Field = "f", RecoveryHint = "h" }]));
        // The generic form writes a null "result" key, which the non-generic failure forms leave
        // out.
        Assert.Equal("""{"result":null,"succeeded":false,"code":"c","message":"m","validation_error_list":null}""",
            ToolJsonHelper.FailJson<string>("c", "m"));
        // With plain JsonSerializerOptions the snake_case naming is gone, so the same envelope
        // uses PascalCase names.
        Assert.Equal("""{"Succeeded":true,"Code":"0","Message":"","ValidationErrorList":null}""",
            ToolJsonHelper.OkJson(new JsonSerializerOptions()));
    }

    [Fact]
    public void Envelope_ok_with_hints_puts_hints_beside_the_result()
    {
        var envelope = McpEnvelope.OkWithHints("sonuc", null!);

        Assert.Equal((true, "0", "", "sonuc"), (envelope.Succeeded, envelope.Code, envelope.Message, envelope.Result.Result));
        Assert.Empty(envelope.Result.Hints);
        Assert.Equal(["a", "b"], McpEnvelope.OkWithHints("sonuc", "a", "b").Result.Hints);
    }
}
