// Checks the joins that every path through Setup.cs goes through: the resources Res opens by name,
// and the elements Get<T> finds in Setup.xaml, both read from Setup.cs itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class SetupTests
{
    static string Here(string file) => Path.Combine(AppContext.BaseDirectory, file);

    [Fact]
    public void EveryResourceAndElementThatSetupOpensIsThere()
    {
        string code = File.ReadAllText(Here("Setup.cs"));

        // Resources: each Res("name") must be embedded in Setup.exe under exactly that name.
        using (var pe = new PEReader(File.OpenRead(Here("Setup.exe"))))
        {
            MetadataReader md = pe.GetMetadataReader();
            var embedded = md.ManifestResources.Select(h => md.GetString(md.GetManifestResource(h).Name)).ToList();
            var opened = Regex.Matches(code, @"Res\(""([^""]+)""\)").Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Contains("app.exe", opened);
            Assert.Empty(opened.Except(embedded));
        }

        // Elements: name -> the type Setup.cs casts it to.
        var wanted = new List<(string Name, string Type)>();
        foreach (Match m in Regex.Matches(code, @"Get<(\w+)>\(""(\w+)""\)"))
            wanted.Add((m.Groups[2].Value, m.Groups[1].Value));
        // SetStep's loop builds dot/num/lbl 1..N, and line only while i < its guard.
        int last = int.Parse(Regex.Match(code, @"for \(int i = 1; i <= (\d+); i\+\+\)").Groups[1].Value);
        foreach (Match m in Regex.Matches(code, @"(?:if \(i < (\d+)\) )?Get<(\w+)>\(""(\w+)"" \+ i\)"))
        {
            int upTo = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : last;
            for (int i = 1; i <= upTo; i++) wanted.Add((m.Groups[3].Value + i, m.Groups[2].Value));
        }
        // Show fetches every page in its pages array as a UIElement.
        foreach (Match m in Regex.Matches(Regex.Match(code, @"string\[\] pages = \{([^}]*)\}").Groups[1].Value, @"""(\w+)"""))
            wanted.Add((m.Groups[1].Value, "UIElement"));
        Assert.True(wanted.Count > 40, "Setup.cs was not read: " + wanted.Count + " names");

        // Throws if Setup.xaml is not well-formed XML.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var named = XDocument.Load(Here("Setup.xaml")).Descendants()
            .Select(e => (Name: (string)e.Attribute(x + "Name") ?? (string)e.Attribute("Name"), Type: e.Name.LocalName))
            .Where(e => e.Name != null).ToList();
        Assert.Equal(named.Count, named.Select(e => e.Name).Distinct().Count());
        foreach (var w in wanted)
        {
            var found = named.FirstOrDefault(e => e.Name == w.Name);
            Assert.True(found.Name != null, "Setup.xaml has no element named " + w.Name);
            Assert.True(w.Type == "UIElement" || w.Type == found.Type, w.Name + " is a " + found.Type + ", Setup.cs wants a " + w.Type);
        }
    }
}
