// Stand-in for the RedWood.Core.Abstractions package (namespace RedWood.Core.Abstractions.Exceptions),
// which no registry serves: only the members that PriroTec.WebEnvelope calls.
using RedWood.Core.Abstractions.Api;

namespace RedWood.Core.Abstractions.Exceptions;

public class ServiceException : Exception
{
    public ServiceException(string code, string message, List<ServiceValidationError>? validationErrorList = null)
        : base(message)
    {
        Code = code;
        ValidationErrorList = validationErrorList;
    }

    public string Code { get; }
    public List<ServiceValidationError>? ValidationErrorList { get; }

    public static ServiceException BadRequestException(string code, string message) => new(code, message);

    public static ServiceException ValidationException(string code, string message, List<ServiceValidationError> errors)
        => new(code, message, errors);
}
