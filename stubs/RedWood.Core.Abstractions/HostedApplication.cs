// Stand-in for the RedWood.Core.Abstractions package (namespace RedWood.Core.Abstractions.HostedApplication),
// which no registry serves: the settings marker that PriroTec.WebEnvelope's settings classes implement.
namespace RedWood.Core.Abstractions.HostedApplication;

public interface IAppSettings
{
}
