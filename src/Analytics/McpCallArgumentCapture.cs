using System.Text.Json;

namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Bir tool cagrisinin argumanlarindan cikarilan capture bilgisi.
/// </summary>
public sealed record McpCallArgumentCapture(
	McpCallDimensions Dimensions,
	IReadOnlyList<string> ArgKeys,
	IReadOnlyList<string> UnknownArgKeys,
	int RequestBytes,
	IReadOnlyDictionary<string, JsonElement> AllowedArguments);
