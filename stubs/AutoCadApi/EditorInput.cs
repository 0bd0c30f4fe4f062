// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): not AutoCAD. The editor writes to
// standard output and reads each prompt's answer as a line of standard input: an empty line takes the
// default where UseDefaultValue is set and otherwise gives None; the end of input gives Cancel.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// Every prompt goes through Ask, which turns one input line into a status and text. GetDouble and
/// GetPoint give Error for text they cannot parse or for a refused negative or zero, where AutoCAD
/// would prompt again. GetEntity and GetSelection look handles up in the database the editor was
/// made with.
/// </summary>
public enum PromptStatus
{
    OK,
    None,
    Cancel,
    Error
}

public class PromptOptions
{
    public PromptOptions(string message) => Message = message;
    public string Message { get; set; }
}

public class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }
    /// <summary>
    /// AllowSpaces is ignored: an answer may always hold spaces, whereas AutoCAD without it ends
    /// the answer at the first space.
    /// </summary>
    public bool AllowSpaces { get; set; }
    public string DefaultValue { get; set; } = "";
    public bool UseDefaultValue { get; set; }
}

public class PromptDoubleOptions : PromptOptions
{
    public PromptDoubleOptions(string message) : base(message) { }
    public double DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
    public bool AllowNegative { get; set; } = true;
    public bool AllowZero { get; set; } = true;
}

public class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
}

public class PromptEntityOptions : PromptOptions
{
    public PromptEntityOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
}

public class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "";
    public string MessageForRemoval { get; set; } = "";
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult = "")
    {
        Status = status;
        StringResult = stringResult;
    }

    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, double value = 0) : base(status) => Value = value;
    public double Value { get; }
}

public class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) => Value = value;
    public Point3d Value { get; }
}

public class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId objectId = default) : base(status) => ObjectId = objectId;
    public ObjectId ObjectId { get; }
}

public class SelectionSet
{
    private readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) => _ids = ids;
    public int Count => _ids.Length;
    public ObjectId[] GetObjectIds() => _ids;
}

public class PromptSelectionResult : PromptResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value = null) : base(status)
        => Value = value ?? new SelectionSet(Array.Empty<ObjectId>());
    public SelectionSet Value { get; }
}

public class Editor
{
    private readonly Database _database;

    internal Editor(Database database) => _database = database;

    public void WriteMessage(string message) => Console.Write(message);

    /// <summary>Shows the prompt and reads its answer: Cancel at the end of input, and for an empty
    /// line OK with "" where a default may be taken, else None.</summary>
    private static (PromptStatus Status, string Text) Ask(string message, bool useDefault)
    {
        Console.Write(message);
        string? line = Console.ReadLine();
        if (line == null) return (PromptStatus.Cancel, "");
        line = line.Trim();
        if (line.Length == 0) return (useDefault ? PromptStatus.OK : PromptStatus.None, "");
        return (PromptStatus.OK, line);
    }

    private static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    public PromptResult GetString(PromptStringOptions options)
    {
        var (status, text) = Ask(options.Message, options.UseDefaultValue);
        return new PromptResult(status, status == PromptStatus.OK && text.Length == 0 ? options.DefaultValue : text);
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        var (status, text) = Ask(options.Message, options.UseDefaultValue);
        if (status != PromptStatus.OK) return new PromptDoubleResult(status);
        if (text.Length == 0) return new PromptDoubleResult(status, options.DefaultValue);
        if (!TryNumber(text, out double value) || (value < 0 && !options.AllowNegative) || (value == 0 && !options.AllowZero))
            return new PromptDoubleResult(PromptStatus.Error);
        return new PromptDoubleResult(status, value);
    }

    /// <summary>A point is typed as "x,y" or "x,y,z".</summary>
    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        var (status, text) = Ask(options.Message, false);
        if (status != PromptStatus.OK) return new PromptPointResult(status);
        var parts = text.Split(',');
        var xyz = new double[3];
        if (parts.Length is < 2 or > 3) return new PromptPointResult(PromptStatus.Error);
        for (int i = 0; i < parts.Length; i++)
            if (!TryNumber(parts[i].Trim(), out xyz[i])) return new PromptPointResult(PromptStatus.Error);
        return new PromptPointResult(status, new Point3d(xyz[0], xyz[1], xyz[2]));
    }

    /// <summary>An entity is picked by typing its handle.</summary>
    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        var (status, text) = Ask(options.Message, false);
        if (status != PromptStatus.OK) return new PromptEntityResult(status);
        var entity = _database.FindEntity(text);
        return entity == null ? new PromptEntityResult(PromptStatus.Error) : new PromptEntityResult(status, entity.ObjectId);
    }

    /// <summary>Entities are selected by typing their handles separated by spaces; unknown handles are
    /// left out.</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options)
    {
        var (status, text) = Ask(options.MessageForAdding, false);
        if (status != PromptStatus.OK) return new PromptSelectionResult(status);
        var ids = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(_database.FindEntity).OfType<Entity>().Select(e => e.ObjectId).ToArray();
        return new PromptSelectionResult(status, new SelectionSet(ids));
    }
}
