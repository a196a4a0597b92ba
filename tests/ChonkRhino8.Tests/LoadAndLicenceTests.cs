using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ChonkRhino8.Commands;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using PluginUtils;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;
using Command = Rhino.Commands.Command;
using Point = Rhino.Geometry.Point;

namespace ChonkRhino8.Tests;

public class LoadAndLicenceTests
{
    private static readonly string[] CommandNames =
    {
        "SelSame", "SelSameLength", "SelUnique", "BlockReplace", "AutoBlock", "GrowSelectSimilar",
        "MergeDuplicateBlockDefinitions", "SamenessMap", "Diff",
    };

    /// <summary>Loads the commands as the host does: one instance of each command class.</summary>
    private static List<Command> LoadCommands() => typeof(ChonkRhinoPlugin8).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
        .Select(t => (Command)Activator.CreateInstance(t)).ToList();

    private static string Refusal => new Check("Chonk").CheckLicense(5).FeedBack;

    private static void SaveLicence() => Check.SaveLicense(Utilities.GetLicensePath("Chonk"),
        new SharedLicensing.Input("ann@example.com", "print", DateTime.Now, DateTime.Now, "Ann", false, false, "Chonk", 0));

    [Fact]
    public void HostLoadCreatesPlugInAndCommandsFoundByName()
    {
        TestHost.NewDoc();
        var commands = LoadCommands();

        Assert.NotNull(ChonkRhinoPlugin8.Instance);
        Assert.Equal(CommandNames.Order(), commands.Select(c => c.EnglishName).Order());
        // The native library resolver is registered for Rhino3dm: a second registration is refused.
        Assert.Throws<InvalidOperationException>(() =>
            NativeLibrary.SetDllImportResolver(typeof(Point3d).Assembly, (_, _, _) => IntPtr.Zero));

        // Found by its English name and run; as every command, it ends at the licence.
        int windows = EtoPlatformStandIn.OpenWindows.Count;
        string output = TestHost.Run("", () => RhinoApp.RunScript("SelSame", true));
        Assert.Equal(windows + 1, EtoPlatformStandIn.OpenWindows.Count);
        Assert.Contains(EtoPlatformStandIn.OpenWindows[^1].Title, output);
    }

    [Fact]
    public void LicenceGateStopsTheCommandBeforeItsLogic()
    {
        var doc = TestHost.NewDoc();
        LoadCommands();
        Guid picked = doc.Objects.Add(new Point(new Point3d(0, 0, 0)), null);
        doc.Objects.Add(new Point(new Point3d(5, 0, 0)), null);
        doc.Objects.Select(picked);
        int windows = EtoPlatformStandIn.OpenWindows.Count;
        string unread = null;

        // No licence file: the sign-up window opens and the command's logic never runs: it
        // reads no line and leaves the selection (the copy at 5,0,0 would be added) as it was.
        string output = TestHost.Run("x\n", () =>
        {
            RhinoApp.RunScript("SelSame", true);
            unread = Console.In.ReadLine();
        });
        Assert.Equal("x", unread);
        Assert.Equal(windows + 1, EtoPlatformStandIn.OpenWindows.Count);
        Assert.Equal("Chonk", EtoPlatformStandIn.OpenWindows[^1].Title);
        Assert.DoesNotContain("Select", output);
        Assert.Equal(new[] { picked }, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

        // A licence file present: the check refuses and says so; no window opens.
        SaveLicence();
        output = TestHost.Run("x\n", () =>
        {
            RhinoApp.RunScript("SelSame", true);
            unread = Console.In.ReadLine();
        });
        Assert.Equal("x", unread);
        Assert.Contains(Refusal, output);
        Assert.Equal(windows + 1, EtoPlatformStandIn.OpenWindows.Count);
        Assert.Equal(new[] { picked }, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
    }

    private static string Submit(Control button) => TestHost.Run("", () =>
        ((Control.ICallback)((ICallbackSource)button).Callback)
            .OnMouseUp(button, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty)));

    [Fact]
    public void SignUpAsksForAValidEmailThenWritesTheLicenceAndIsRefused()
    {
        var doc = TestHost.NewDoc();
        UI.LicensingForm signUp = null;
        TestHost.Run("", () => signUp = new UI.LicensingForm(doc));
        var window = (Form)EtoPlatformStandIn.OpenWindows[^1];
        var email = (TextBox)typeof(UI.LicensingForm)
            .GetField("txtEmail", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(signUp);
        Control button = window.Children.OfType<UI.ButtonWithRoundedCorners>().Single();

        // Empty email: asked again, nothing written, the form stays open.
        Assert.Contains("Please enter a valid email address", Submit(button));
        Assert.False(File.Exists(Utilities.GetLicensePath("Chonk")));
        Assert.Contains(window, EtoPlatformStandIn.OpenWindows);

        // A good email (trailing line break trimmed): the licence is written, checked again and refused.
        email.Text = "ann@example.com \r\n";
        string output = Submit(button);

        var saved = JsonDocument.Parse(File.ReadAllText(Utilities.GetLicensePath("Chonk"))).RootElement;
        Assert.Equal("ann@example.com", saved.GetProperty("Email").GetString());
        Assert.Contains(Refusal, output);
        Assert.False(signUp.sucessfulSignUp);
        Assert.Contains(window, EtoPlatformStandIn.OpenWindows);
    }

    [Fact]
    public void SettingsSaveWritesTheTolerance()
    {
        TestHost.NewDoc();
        Chonk.Globals.absoluteTolerance = 0.25;

        // The end of every command run behind the licence.
        typeof(ChonkBaseCommand).GetMethod("SaveChonkSettings", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, null);

        var saved = JsonSerializer.Deserialize<ChonkSettings>(File.ReadAllText(Utilities.GetChonkSettingsPath()));
        Assert.Equal(0.25, saved.Tolerance);
    }
}
