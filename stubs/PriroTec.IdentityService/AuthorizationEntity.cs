// Stand-in for the PriroTec.IdentityService package (namespace PriroTec.IdentityService.AuthorizationEntity),
// which no registry serves: the request identity that McpCallCaptureFilter reads before claims.
namespace PriroTec.IdentityService.AuthorizationEntity;

public class PriroTecRequestContext
{
    public string? IdentityKey { get; set; }
    public string? ActorRole { get; set; }
}
