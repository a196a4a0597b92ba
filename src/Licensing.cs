/*
 * Checks the Chonk license through the licensing helper library. If no license exists, a sign-up
 * form is offered and, after a successful sign-up, the check runs again; any result that is not Ok
 * prints its feedback and returns Failure.
 */
using PluginUtils;
using Rhino;
using Rhino.Commands;

namespace ChonkRhino8;

internal static class Licensing
{
    internal static Result CheckLicense(RhinoDoc doc, out CheckResult licenseResult)
    {
        Utilities.EnsureAppDataFolderExistence("Chonk");

        var license = new Check("Chonk");
        licenseResult = license.CheckLicense(5);
        if (!licenseResult.LicenseExists)
        {
            if (!SignUp(doc)) return Result.Failure;

            licenseResult = license.CheckLicense(5);
        }

        if (licenseResult.Ok) return Result.Success;

        RhinoApp.WriteLine(licenseResult.FeedBack);
        return Result.Failure;
    }

    private static bool SignUp(RhinoDoc doc)
    {
        var _ = new UI.LicensingForm(doc);
        return _.sucessfulSignUp;
    }
}
