#!/usr/bin/env python3
"""Writes, for the UI compile check only, what WinUI's XAML compiler would generate on Windows: a
partial MainWindow with a field per x:Name and an empty InitializeComponent, and the
XamlMetaDataProvider that App.xaml.cs names; plus a .targets file that adds it to the build."""
import os, sys, xml.etree.ElementTree as ET

ui = sys.argv[1]
out = os.path.join(ui, "obj", "uicheck")
os.makedirs(out, exist_ok=True)
X = "{http://schemas.microsoft.com/winfx/2006/xaml}"
root = ET.parse(os.path.join(ui, "MainWindow.xaml")).getroot()
fields = [f"    internal {e.tag.split('}')[-1]} {e.get(X + 'Name')} = null!;"
          for e in root.iter() if e is not root and e.get(X + "Name")]
code = "\n".join([
    "using Microsoft.UI.Xaml.Controls;",
    "namespace SyncMirror.UI",
    "{",
    "public sealed partial class MainWindow",
    "{",
    *fields,
    "    private void InitializeComponent() { }",
    "}",
    "}",
    "namespace SyncMirror.UI.SyncMirror_UI_XamlTypeInfo",
    "{",
    "internal sealed class XamlMetaDataProvider",
    "{",
    "    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(System.Type type) => null!;",
    "    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => null!;",
    "    public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => [];",
    "}",
    "}",
])
with open(os.path.join(out, "MainWindow.check.cs"), "w") as f:
    f.write(code + "\n")
with open(os.path.join(out, "check.targets"), "w") as f:
    f.write('<Project><ItemGroup Condition="\'$(MSBuildProjectName)\' == \'SyncMirror.UI\'"><Compile Include="%s" /></ItemGroup></Project>\n'
            % os.path.join(os.path.abspath(out), "MainWindow.check.cs"))
