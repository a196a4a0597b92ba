// Stand-in for the maker's licensing library (PluginUtils): it stands for a licence server that
// can't be had here, so its check always refuses.
using System.Text.Json;

namespace PluginUtils;

public static class Utilities
{
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static void EnsureAppDataFolderExistence(string name) => Directory.CreateDirectory(Path.Combine(AppData, name));

    public static string GetLicensePath(string product) => Path.Combine(AppData, product, "license.json");

    public static string GetChonkSettingsPath() => Path.Combine(AppData, "Chonk", "settings.json");
}

public class CheckResult
{
    public bool LicenseExists { get; init; }

    public bool Ok { get; init; }

    public string FeedBack { get; init; }
}

public class Check
{
    private readonly string product;

    public Check(string product)
    {
        this.product = product;
    }

    /// <summary>
    /// Looks for the saved licence; with no licence server to verify it, the check never passes.
    /// </summary>
    public CheckResult CheckLicense(int days) => new()
    {
        LicenseExists = File.Exists(Utilities.GetLicensePath(product)),
        Ok = false,
        FeedBack = $"The {product} licence could not be verified, as no licence server can be reached.",
    };

    public static void SaveLicense(string path, SharedLicensing.Input input)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(input, new JsonSerializerOptions { WriteIndented = true }));
    }
}
