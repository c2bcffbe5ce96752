/*
 * Tests McpCallEnvelopeReader, which turns the thrown outcome, the isError flag and the text
 * blocks of a tool reply into one McpEnvelopeReading. That reading holds the outcome, error code,
 * details, hint and message, the result count and the warning count. The Read helper passes no
 * thrown outcome.
 */
using PriroTec.WebEnvelope.Analytics;

namespace PriroTec.WebEnvelope.Tests;

public sealed class EnvelopeReaderTests
{
    private static McpEnvelopeReading Read(bool? isError, params string[] texts) => McpCallEnvelopeReader.Read(null, isError, texts);

    [Fact]
    public void Thrown_outcome_wins_and_empty_content_falls_back_on_is_error()
    {
        // A thrown outcome is returned as is, with every other field empty, even though the
        // content says the call failed.
        Assert.Equal(new McpEnvelopeReading("cancelled", null, null, null, null, null, 0, null),
            McpCallEnvelopeReader.Read("cancelled", true, ["""{"succeeded":false}"""]));
        // With no content, isError decides the outcome. A blank block gives no_result, and
        // non-JSON text counts as success unless isError is set.
        Assert.Equal("validation_error", Read(true).Outcome);
        Assert.Equal("no_result", Read(null, " ").Outcome);
        Assert.Equal("success", Read(null, "duz metin").Outcome);
        Assert.Equal("validation_error", Read(true, "duz metin").Outcome);
    }

    /// <summary>
    /// Counts come from an array's length, from total over items, or from items' length. Up to
    /// three nested result levels are followed, and a fourth level or a string result gives null. A
    /// null result counts 0, and a count of 0 turns the outcome into no_result.
    /// </summary>
    [Theory]
    [InlineData("""{"result":[1,2]}""", 2)]
    [InlineData("""{"result":{"total":7,"items":[1]}}""", 7)]
    [InlineData("""{"result":{"items":[]}}""", 0)]
    [InlineData("""{"result":{"result":{"result":{"items":[1]}}}}""", 1)]
    [InlineData("""{"result":{"result":{"result":{"result":{"items":[1]}}}}}""", null)]
    [InlineData("""{"result":null}""", 0)]
    [InlineData("""{"result":"metin"}""", null)]
    public void Result_count_follows_arrays_totals_items_and_nested_results(string envelope, int? count)
    {
        var reading = Read(false, envelope);

        Assert.Equal(count, reading.ResultCount);
        Assert.Equal(count == 0 ? "no_result" : "success", reading.Outcome);
        Assert.Equal(count, McpCallEnvelopeReader.CountResult(envelope));
    }

    [Fact]
    public void Count_result_of_blank_or_unparsable_text_is_null()
    {
        Assert.Null(McpCallEnvelopeReader.CountResult(" "));
        Assert.Null(McpCallEnvelopeReader.CountResult("{bozuk"));
    }

    [Fact]
    public void Failures_are_bucketed_by_code_with_details_and_distinct_hints()
    {
        // The code internal_error makes the outcome "exception", and the message is kept.
        var exception = Read(false, """{"succeeded":false,"code":"internal_error","message":"patladi"}""");
        Assert.Equal(("exception", "internal_error", "patladi"), (exception.Outcome, exception.ErrorCode, exception.ErrorMessage));

        // For a validation error, the message is dropped. Details keep only field and code per
        // object, and the entry 3 is skipped. Hints are read under both key spellings and
        // de-duplicated, so h1, h2, h1 becomes "h1\nh2".
        var validation = Read(true, """
            {"code":"v","message":"gizli","validation_error_list":[
              {"field":"a","code":"X","recovery_hint":"h1"},{"field":"b","recoveryHint":"h2"},{"recovery_hint":"h1"},3]}
            """);
        Assert.Equal(("validation_error", "v", null), (validation.Outcome, validation.ErrorCode, validation.ErrorMessage));
        Assert.Equal("""[{"field":"a","code":"X"},{"field":"b","code":null},{"field":null,"code":null}]""", validation.ErrorDetailsJson);
        Assert.Equal("h1\nh2", validation.RecoveryHint);

        // The camelCase list name is read too.
        var camel = Read(true, """{"validationErrorList":[{"field":"c","recoveryHint":"h3"}]}""");
        Assert.Equal(("validation_error", null, "h3"), (camel.Outcome, camel.ErrorCode, camel.RecoveryHint));
    }

    [Fact]
    public void Long_messages_and_hints_are_truncated()
    {
        // A 600-character message and a 2100-character hint are both cut to their max-length
        // constants.
        var reading = Read(true, $$"""
            {"code":"internal_error","message":"{{new string('m', 600)}}","validation_error_list":[{"recovery_hint":"{{new string('h', 2100)}}"}]}
            """);

        Assert.Equal(McpCallEnvelopeReader.ErrorMessageMaxLength, reading.ErrorMessage!.Length);
        Assert.Equal(McpCallEnvelopeReader.RecoveryHintMaxLength, reading.RecoveryHint!.Length);
    }

    [Fact]
    public void Warnings_count_blocks_after_the_first_and_warnings_arrays()
    {
        // Two warnings in result.warnings, plus the two later blocks that start with "[uyari]",
        // make 4; "not" does not count, and neither does a first block with the prefix.
        var reading = Read(null, """{"result":{"warnings":["w1","w2"],"items":[1]}}""", "[uyari] bir", "not", "[uyari] iki");

        Assert.Equal(4, reading.WarningCount);
        Assert.Equal(0, Read(null, "[uyari] ilk blok").WarningCount);
    }
}
