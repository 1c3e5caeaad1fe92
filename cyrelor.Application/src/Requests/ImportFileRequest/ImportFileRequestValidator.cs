/*
 * Attaches a custom message to the AppModuleId check. File and PayerTypeIdList get no rules here.
 */
using FluentValidation;

namespace cyrelor.Application.Requests.ImportFileRequest;

public class ImportFileRequestValidator : AbstractValidator<ImportFileRequest>
{
    public ImportFileRequestValidator()
    {
        RuleFor(req => req.AppModuleId)
            .NotNull().WithMessage("App moduleid is required to import a file.");
    }
}
