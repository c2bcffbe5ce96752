using RedWood.Core.Abstractions.HostedApplication;

namespace PriroTec.WebEnvelope;

/// <summary>
/// MCP tool çağrılarında tanımsız argüman denetimi ayarları. Filtre bu ayarları DI üzerinden okur.
/// </summary>
public sealed class McpUnknownArgumentSettings : IAppSettings
{
    /// <summary>
    /// Etkinleştirir/devre dışı bırakır. Verilmediyse filtre/gözlemleme davranışı yok;
    /// orijinal mantığı korur.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// <c>true</c>: tanımsız argüman içeren çağrıları kodlu hatayla reddeder.
    /// <c>false</c> (varsayılan): çağrı işlenir, sonuca uyarı eklenir.
    /// </summary>
    public bool RejectUnknownArguments { get; set; }

    /// <summary>Tanımsız arguman olmasa da her çağrının anahtarları ve payload boyutu loglanır.</summary>
    public bool ObserveAllCalls { get; set; } = true;
}
