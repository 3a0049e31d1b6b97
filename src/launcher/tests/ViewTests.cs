/*
 * Checks that the built Launcher.exe embeds a UI.xaml view that satisfies every lookup written in
 * the Launcher.cs text beside it. Named elements and keyed root resources are indexed from the
 * XAML. Regexes then find each F<T>("Name") and (T)root.FindResource("Key") call, and the test
 * asserts the target exists with a matching element type. A few starting attribute values are also
 * pinned.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace QuataDor.Tests {
public class ViewTests {
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    // The start: LauncherWindow loads UI.xaml from Launcher.exe, then looks up every
    // F<T>("Name") and root.FindResource("Key") that Launcher.cs names.
    [Fact]
    public void BuiltLauncherCarriesAViewWithEveryLookup() {
        var exe = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Launcher.exe"));
        XElement root;
        using (var s = exe.GetManifestResourceStream("UI.xaml")) {
            Assert.NotNull(s);
            root = XElement.Load(s);
        }
        string code = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Launcher.cs"));

        // An element counts under x:Name or a plain Name attribute. ToDictionary throws on a
        // duplicate name, which fails the test.
        var named = root.DescendantsAndSelf()
            .Where(e => (e.Attribute(X + "Name") ?? e.Attribute("Name")) != null)
            .ToDictionary(e => (string)(e.Attribute(X + "Name") ?? e.Attribute("Name")));
        var lookups = Regex.Matches(code, @"F<([\w.]+)>\(""(\w+)""\)");
        Assert.NotEmpty(lookups);
        foreach (Match m in lookups) {
            // Only the last dotted segment of the type is kept, so F<Controls.Grid>("X") is
            // compared as "Grid".
            string type = m.Groups[1].Value.Split('.').Last(), name = m.Groups[2].Value;
            Assert.True(named.ContainsKey(name), name + " is not in UI.xaml");
            if (type != "FrameworkElement") Assert.Equal(type, named[name].Name.LocalName);
        }
        Assert.Equal(5, named["NewsGrid"].Descendants(root.Name.Namespace + "ColumnDefinition").Count());
        // it starts as ShowPage(false) leaves it, and OnlineBar grows from the left of its track
        Assert.Equal("Visible", (string)named["PageHome"].Attribute("Visibility") ?? "Visible");
        Assert.Equal("Collapsed", (string)named["PageSettings"].Attribute("Visibility"));
        Assert.Equal("on", (string)named["NavHome"].Attribute("Tag"));
        Assert.Null(named["NavSettings"].Attribute("Tag"));
        Assert.Equal("Left", (string)named["OnlineBar"].Attribute("HorizontalAlignment"));

        // Only keyed direct children of the root's own property element, such as Window.Resources,
        // are indexed.
        var keyed = root.Elements(root.Name + ".Resources").Elements()
            .Where(e => e.Attribute(X + "Key") != null).ToDictionary(e => (string)e.Attribute(X + "Key"));
        var resources = Regex.Matches(code, @"\((\w+)\)root\.FindResource\(""(\w+)""\)");
        Assert.NotEmpty(resources);
        foreach (Match m in resources) {
            Assert.True(keyed.ContainsKey(m.Groups[2].Value), m.Groups[2].Value + " is not in the root's resources");
            // A suffix match lets a cast to a base name pass. For example, (Brush) matches a
            // SolidColorBrush element.
            Assert.EndsWith(m.Groups[1].Value, keyed[m.Groups[2].Value].Name.LocalName);
        }
    }
}
}
