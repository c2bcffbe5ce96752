namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Capture yapilandirmasi.
/// </summary>
/// <param name="ServerVersion">
/// Binary versiyonu. Verilmezse <see cref="McpCallCaptureFilter"/>'in EntryAssemblyVersion'ini kullanir.
/// </param>
public sealed record McpCallCaptureOptions(string ServerVersion);
