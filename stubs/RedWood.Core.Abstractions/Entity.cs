// Stand-in for the RedWood.Core.Abstractions package (namespace RedWood.Core.Abstractions.Entity),
// which no registry serves: the scoped current user that the hosted workers set.
namespace RedWood.Core.Abstractions.Entity;

public class CurrentContextUser
{
    public UserInfo? User { get; set; }
}

public class UserInfo
{
    public string? UserId { get; set; }
    public string? UserName { get; set; }
}
