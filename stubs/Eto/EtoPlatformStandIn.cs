// Stand-in for Rhino's Eto platform: the Rhino 8 host, which brings the platform that Eto's forms need,
// can't be had here, and no Eto platform package is served. Every handler interface of Eto is answered
// by one proxy (EtoHandlerProxy).
using Eto;
using Eto.Forms;

namespace Rhino.UI;

public static class EtoPlatformStandIn
{
    private static readonly object gate = new();
    private static StandInPlatform platform;

    /// <summary>The windows shown and not yet closed.</summary>
    public static List<Window> OpenWindows { get; } = new();

    /// <summary>
    /// Makes the stand-in the Eto platform and creates the application once; later calls do nothing.
    /// </summary>
    public static void Initialize()
    {
        lock (gate)
        {
            if (platform != null) return;
            platform = new StandInPlatform();
            Platform.Initialize(platform);
            _ = new Application(platform);
        }
    }

    private sealed class StandInPlatform : Platform
    {
        public StandInPlatform()
        {
            // Every handler interface that Eto's widgets and drawing objects look up gets the proxy.
            foreach (Type type in typeof(Widget).Assembly.GetExportedTypes())
            {
                if (type.IsInterface && !type.IsGenericTypeDefinition && type.Name == "IHandler")
                    Add(type, () => EtoHandlerProxy.Create(type));
            }
        }

        public override string ID => "StandIn";
        public override bool IsDesktop => true;
        public override bool IsValid => true;
        public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;
    }
}
