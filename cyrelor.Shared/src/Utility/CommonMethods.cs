/*
 * Maps an application-module Guid to an AppModulesEnum member by comparing the Guid's uppercase
 * text against twelve fixed Guid strings. Any Guid not in the list falls back to InsuranceARD1
 * instead of raising an error.
 */
using cyrelor.Shared.Enums;

namespace cyrelor.Shared.Utility;

public static class CommonMethods
{
    public static AppModulesEnum GetAppModule(Guid appModuleId)
    {
        // Returned unchanged when no case matches, so unrecognised ids cannot be told apart from a
        // real InsuranceARD1 id.
        var appModule = AppModulesEnum.InsuranceARD1;

        // Guid.ToString() produces lowercase hyphenated text, so ToUpper is required for it to
        // equal these uppercase literals.
        switch (appModuleId.ToString().ToUpper())
        {
            // Several literals differ by only one or two characters, so a mistyped character
            // silently maps an id to another module or to the default.
            case "2665FD8E-59F3-4B56-B991-5510A85C64D8":
                appModule = AppModulesEnum.InsuranceARD1;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C69D9":
                appModule = AppModulesEnum.InsuranceARD2;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A85C64D8":
                appModule = AppModulesEnum.PaymentValidations;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A85C64D9":
                appModule = AppModulesEnum.Credentialing;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C64D9":
                appModule = AppModulesEnum.Enrollment;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C65D9":
                appModule = AppModulesEnum.PreAuthorization;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C66D9":
                appModule = AppModulesEnum.MedicalCoding;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C67D9":
                appModule = AppModulesEnum.ClaimProcessing;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C68D9":
                appModule = AppModulesEnum.PaymentPosting;
                break;
            case "3665FD8E-59F3-4B56-B991-5510A86C70D9":
                appModule = AppModulesEnum.PatientARManagement;
                break;
            case "46CF91E5-265B-4D0D-9894-86041655617F":
                appModule = AppModulesEnum.AppealsProcessing;
                break;
            case "C8B24B21-4116-48D7-AFA6-9E9E086A78B7":
                appModule = AppModulesEnum.MVAArbitrationAndLitigation;
                break;
        }
        return appModule;
    }
}
