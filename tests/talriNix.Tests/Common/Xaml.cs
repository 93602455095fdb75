using System.Xml.Linq;

namespace talriNix.Tests.Common;

/// <summary>A window's XAML from the source tree (WPF cannot load it here), for what the window offers the user.</summary>
public static class Xaml
{
    public static XDocument Load(string path)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "005_talriNix"))) dir = dir.Parent!;
        return XDocument.Load(Path.Combine(dir.FullName, path));
    }
}
