namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Extractor'in bir tool cagrisindan sectigi domain boyutlari; extractor yoksa <see cref="None"/>.
/// </summary>
public sealed record McpCallDimensions(string? ResourceKey)
{
    public static McpCallDimensions None { get; } = new((string?)null);
}
