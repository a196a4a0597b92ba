// Stand-in for the handlers of Rhino's Eto platform: the Rhino 8 host can't be had here. One proxy
// answers every Eto handler interface: it keeps what is set and gives it back; a shown window writes
// its title, closing it raises Closed; a file dialog reads the file name as a typed line.
using System.Reflection;
using Eto;
using Eto.Forms;
using Rhino.Input;

namespace Rhino.UI;

internal class EtoHandlerProxy : DispatchProxy
{
    private readonly Dictionary<string, object> values = new();

    internal static object Create(Type handlerType) => Create(handlerType, typeof(EtoHandlerProxy));

    protected override object Invoke(MethodInfo method, object[] args)
    {
        string name = method.Name;
        if (name.StartsWith("set_") && args.Length == 1)
        {
            values[name[4..]] = args[0];
            return null;
        }

        if (name.StartsWith("get_") && args.Length == 0)
        {
            if (values.TryGetValue(name[4..], out object value)) return value;
            if (name == "get_Filenames" && values.TryGetValue("FileName", out value)) return new[] { (string)value };
            return DefaultOf(method.ReturnType);
        }

        var window = values.GetValueOrDefault("Widget") as Window;
        switch (name)
        {
            case "Show" or "ShowModal" when window != null:
                Console.Out.WriteLine($"[Window] {window.Title}");
                if (!EtoPlatformStandIn.OpenWindows.Contains(window)) EtoPlatformStandIn.OpenWindows.Add(window);
                break;
            case "Close" when window != null:
                if (EtoPlatformStandIn.OpenWindows.Remove(window))
                    ((Window.ICallback)((ICallbackSource)window).Callback).OnClosed(window, EventArgs.Empty);
                break;
            case "ShowDialog" when values.GetValueOrDefault("Widget") is FileDialog:
                string title = values.GetValueOrDefault("Title") as string;
                string line = TypedInput.ReadLine(string.IsNullOrEmpty(title) ? "File name" : title);
                if (string.IsNullOrEmpty(line)) return DialogResult.Cancel;
                values["FileName"] = line;
                return DialogResult.Ok;
        }

        return DefaultOf(method.ReturnType);
    }

    /// <summary>Defaults: empty strings and collections, the default value otherwise.</summary>
    private static object DefaultOf(Type type)
    {
        if (type == typeof(void)) return null;
        if (type == typeof(string)) return string.Empty;
        if (type.IsValueType) return Activator.CreateInstance(type);
        if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
        if (!type.IsGenericType || !type.IsInterface) return null;
        Type list = typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]);
        return type.IsAssignableFrom(list) ? Activator.CreateInstance(list) : null;
    }
}
