// Stand-in for the RedWood.Core.Abstractions package (namespace RedWood.Core.Abstractions.Api),
// which no registry serves: only the members that PriroTec.WebEnvelope calls.
namespace RedWood.Core.Abstractions.Api;

public class ServiceResponse
{
    public bool Succeeded { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<ServiceValidationError>? ValidationErrorList { get; set; }

    public static ServiceResponse Ok() => new() { Succeeded = true, Code = "0" };

    public static ServiceResponse<T> Ok<T>(T result) => new() { Succeeded = true, Code = "0", Result = result };
}

public class ServiceResponse<T> : ServiceResponse
{
    public T? Result { get; set; }
}

public class ServiceValidationError
{
    public string? Field { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
    public string? Constraint { get; set; }
    public string? Limit { get; set; }
    public string? Actual { get; set; }
    public string? RecoveryHint { get; set; }
}
