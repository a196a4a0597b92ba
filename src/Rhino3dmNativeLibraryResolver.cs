using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Geometry;

namespace ChonkRhino8;

internal static class Rhino3dmNativeLibraryResolver
{
    private const string LibraryName = "librhino3dm_native";
    /// <summary>
    /// Set after the first call even when registration threw, so later calls return at once.
    /// </summary>
    private static bool registered;

    public static void Register()
    {
        if (registered) return;

        var assembly = typeof(Point3d).Assembly;
        try
        {
            // SetDllImportResolver throws InvalidOperationException when the assembly already has
            // a resolver, because only one is allowed per assembly.
            NativeLibrary.SetDllImportResolver(assembly, Resolve);
        }
        catch (InvalidOperationException)
        {
            // A resolver may already be registered for this assembly. The first registration wins.
        }

        registered = true;
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!IsRhino3dmNativeLibrary(libraryName)) return IntPtr.Zero;

        var runtimeIdentifier = RuntimeIdentifier();
        var fileName = NativeLibraryFileName();
        if (runtimeIdentifier == null || fileName == null) return IntPtr.Zero;

        foreach (var baseDirectory in NativeLibraryBaseDirectories(assembly))
        {
            // Example: a 64-bit Windows process with base folder D probes
            // D/runtimes/win-x64/native/librhino3dm_native.dll.
            var path = Path.Combine(baseDirectory, "runtimes", runtimeIdentifier, "native", fileName);
            if (File.Exists(path)) return NativeLibrary.Load(path);
        }

        return IntPtr.Zero;
    }

    private static bool IsRhino3dmNativeLibrary(string libraryName)
    {
        return string.Equals(Path.GetFileNameWithoutExtension(libraryName), LibraryName,
            StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> NativeLibraryBaseDirectories(Assembly rhino3dmAssembly)
    {
        var directories = new[]
        {
            Path.GetDirectoryName(rhino3dmAssembly.Location),
            Path.GetDirectoryName(typeof(Rhino3dmNativeLibraryResolver).Assembly.Location)
        };

        // Skips null or empty folders, and drops the second folder when it matches the first
        // ignoring case, so no path is probed twice.
        var uniqueDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories)
            if (!string.IsNullOrEmpty(directory) && uniqueDirectories.Add(directory))
                yield return directory;
    }

    /// <summary>
    /// Non-Arm64 Windows picks x64 or x86 by process bitness, while on macOS and Linux every
    /// non-Arm64 architecture maps to x64; any other system yields null, and Resolve then declines.
    /// </summary>
    private static string? RuntimeIdentifier()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64"
                : Environment.Is64BitProcess ? "win-x64" : "win-x86";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";

        return null;
    }

    private static string? NativeLibraryFileName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "librhino3dm_native.dll";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "librhino3dm_native.dylib";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "librhino3dm_native.so";

        return null;
    }
}
