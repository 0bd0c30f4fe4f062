// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): not AutoCAD. Only what src/ calls.
using System;

namespace Autodesk.AutoCAD.Runtime;

/// <summary>Called by the host once when the plug-in is loaded and once when it is unloaded.</summary>
public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[Flags]
public enum CommandFlags
{
    Modal = 0
}

/// <summary>Marks a method that the host runs when its name is typed.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) => GlobalName = globalName;
    public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { }

    public string GlobalName { get; }
}
