// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Windows): not AutoCAD. A palette set keeps what
// is set on it; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows;

[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 1,
    ShowAutoHideButton = 2,
    ShowCloseButton = 4
}

[Flags]
public enum DockSides
{
    Left = 1,
    Right = 2
}

public class PaletteSet
{
    public PaletteSet(string name, Guid toolId) { }

    public PaletteSetStyles Style { get; set; }
    public Size MinimumSize { get; set; }
    public DockSides DockEnabled { get; set; }
    public bool Visible { get; set; }
    /// <summary>The palettes added, by name; AutoCAD takes a WPF visual for each.</summary>
    public Dictionary<string, object> Palettes { get; } = new();

    public void AddVisual(string name, object control) => Palettes[name] = control;

    public void Close() => Visible = false;
}
