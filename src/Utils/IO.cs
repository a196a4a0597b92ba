using System.Text.Json;

namespace Utils;

public static class IO
{
    /// <summary>
    /// Writes the object as JSON to the path, creating its folder; indented writes one property per line.
    /// </summary>
    public static void SaveSerialized(object value, string path, bool indented)
    {
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { WriteIndented = indented }));
    }
}
