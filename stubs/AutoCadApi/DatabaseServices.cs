// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): not AutoCAD. A drawing is held
// in memory as a block table of block table records holding entities. Drawing files are JSON text of
// this stand-in's own, not real DWG:
//   {"blocks":[{"name":"*Model_Space","origin":[0,0,0],"entities":[
//     {"handle":"1A","type":"LINE","layer":"0", ...the entity's own data, kept as read...},
//     {"handle":"1B","type":"INSERT","layer":"0","block":"Door","position":[0,0,0],"scale":[1,1,1],"rotation":0}]}]}
// A record may also carry "xref": true. Entity handles are hexadecimal, as AutoCAD shows them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Unlike AutoCAD, a default drawing here holds only the model-space and paper-space blocks, with
/// no layer or other symbol tables, and noDocument is ignored. Register gives each entity a handle
/// unused in its database. It keeps the handle read from the file where that one is free.
/// ReadDwgFile ties block references to their definitions only after every record is read, so a
/// reference may name a block listed later. Copying between databases brings referenced definitions
/// along by name.
/// </summary>
public enum OpenMode
{
    ForRead,
    ForWrite
}

public enum FileOpenMode
{
    OpenForReadAndReadShare
}

public enum DwgVersion
{
    Current
}

public enum DuplicateRecordCloning
{
    Replace
}

/// <summary>Refers to one object of one database; Null refers to none.</summary>
public readonly struct ObjectId
{
    internal ObjectId(DBObject obj) => Object = obj;
    internal DBObject? Object { get; }
    public static ObjectId Null => default;
}

public class ObjectIdCollection : List<ObjectId>
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
}

public abstract class DBObject
{
    internal Database? Database { get; set; }
    internal long Handle { get; set; }
    internal BlockTableRecord? Owner { get; set; }
    public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);

    /// <summary>Objects are always writable here.</summary>
    public void UpgradeOpen() { }
}

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
}

/// <summary>Any entity other than a block reference: its kind (LINE, CIRCLE, ...) and its data as read.</summary>
public class PlainEntity : Entity
{
    public PlainEntity(string kind, JsonObject data)
    {
        Kind = kind;
        Data = data;
    }

    public string Kind { get; }
    public JsonObject Data { get; }
}

public class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
    }

    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public string Name => (BlockTableRecord.Object as BlockTableRecord)?.Name ?? "";
    public Scale3d ScaleFactors { get; set; } = new(1, 1, 1);
    /// <summary>In radians.</summary>
    public double Rotation { get; set; }
}

public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
{
    public static readonly string ModelSpace = "*Model_Space";
    public static readonly string PaperSpace = "*Paper_Space";
    internal readonly List<Entity> Entities = new();

    public string Name { get; set; } = "";
    public Point3d Origin { get; set; }
    public bool IsFromExternalReference { get; set; }
    public bool IsLayout => Is(ModelSpace) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;
    /// <summary>Names of the form XREF|NAME come from an external reference.</summary>
    public bool IsDependent => Name.Contains('|');

    internal bool Is(string name) => Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    public ObjectId AppendEntity(Entity entity) => Append(entity, 0);

    /// <summary>Appends the entity under its own handle where that one is free.</summary>
    internal ObjectId Append(Entity entity, long handle)
    {
        Database!.Register(entity, handle);
        entity.Owner = this;
        Entities.Add(entity);
        return entity.ObjectId;
    }

    /// <summary>Moves the entities into this record; those it already owns stay as they are.</summary>
    public void AssumeOwnershipOf(ObjectIdCollection ids)
    {
        foreach (var entity in ids.Select(id => id.Object).OfType<Entity>())
        {
            if (entity.Owner == this) continue;
            entity.Owner?.Entities.Remove(entity);
            entity.Owner = this;
            Entities.Add(entity);
        }
    }

    public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Block names are compared without case.</summary>
public class BlockTable : DBObject, IEnumerable<ObjectId>
{
    internal readonly List<BlockTableRecord> Records = new();

    internal BlockTableRecord? Find(string name) => Records.Find(r => r.Is(name));

    public bool Has(string name) => Find(name) != null;

    /// <summary>
    /// A missing name throws KeyNotFoundException here, whereas AutoCAD throws its own
    /// Autodesk.AutoCAD.Runtime.Exception.
    /// </summary>
    public ObjectId this[string name] => (Find(name) ?? throw new KeyNotFoundException("No block named " + name)).ObjectId;

    public ObjectId Add(BlockTableRecord record)
    {
        // A duplicate name throws ArgumentException here, whereas AutoCAD throws its own
        // Autodesk.AutoCAD.Runtime.Exception for a duplicate record name.
        if (Has(record.Name)) throw new ArgumentException("Duplicate block name " + record.Name);
        Database!.Register(record);
        Records.Add(record);
        return record.ObjectId;
    }

    public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class TransactionManager
{
    public Transaction StartTransaction() => new();
}

/// <summary>Changes take effect at once; nothing is rolled back.</summary>
public class Transaction : IDisposable
{
    /// <summary>
    /// The open mode is ignored here, and every object can be changed. AutoCAD allows changes only
    /// to an object opened for write.
    /// </summary>
    public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object ?? throw new ArgumentException("Null object id");
    /// <summary>
    /// Does nothing here. In AutoCAD this adds the new object to the transaction, so that
    /// committing or aborting it closes the object.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
    public void Commit() { }
    public void Dispose() { }
}

public class Database : IDisposable
{
    private readonly BlockTable _blockTable = new();
    private readonly Dictionary<long, Entity> _entities = new();
    private long _lastHandle;

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        Register(_blockTable);
        if (!buildDefaultDrawing) return;
        _blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        _blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
    }

    public ObjectId BlockTableId => _blockTable.ObjectId;
    /// <summary>Model space: the host works in no other space.</summary>
    public ObjectId CurrentSpaceId => ModelSpace.ObjectId;
    public TransactionManager TransactionManager { get; } = new();

    private BlockTableRecord ModelSpace => _blockTable.Find(BlockTableRecord.ModelSpace)
        ?? throw new InvalidOperationException("The drawing has no model space");

    /// <summary>Gives an entity a handle of this database: its own where that one is free.</summary>
    internal void Register(DBObject obj, long handle = 0)
    {
        obj.Database = this;
        if (obj is not Entity entity) return;
        while (handle == 0 || _entities.ContainsKey(handle)) handle = ++_lastHandle;
        _lastHandle = Math.Max(_lastHandle, handle);
        entity.Handle = handle;
        _entities[handle] = entity;
    }

    internal Entity? FindEntity(string handle)
        => long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) && _entities.TryGetValue(h, out var e) ? e : null;

    /// <summary>
    /// The mode, allowCPConversion and password are ignored here. AutoCAD uses the password to open
    /// an encrypted drawing.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        var root = JsonNode.Parse(File.ReadAllText(fileName))!;
        _blockTable.Records.Clear();
        _entities.Clear();
        var references = new List<(BlockReference Reference, string Block)>();
        foreach (var block in root["blocks"]!.AsArray())
        {
            var record = new BlockTableRecord
            {
                Name = (string)block!["name"]!,
                Origin = ToPoint(block["origin"]),
                IsFromExternalReference = (bool?)block["xref"] ?? false
            };
            _blockTable.Add(record);
            foreach (var node in block["entities"]?.AsArray() ?? new JsonArray())
            {
                var data = (JsonObject)node!.DeepClone();
                string kind = (string)data["type"]!;
                string layer = (string?)data["layer"] ?? "0";
                long handle = long.Parse((string?)data["handle"] ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                foreach (var key in new[] { "handle", "type", "layer" }) data.Remove(key);
                Entity entity;
                if (kind == "INSERT")
                {
                    var reference = new BlockReference(ToPoint(data["position"]), ObjectId.Null)
                    {
                        ScaleFactors = data["scale"] is JsonArray s ? new Scale3d((double)s[0]!, (double)s[1]!, (double)s[2]!) : new Scale3d(1, 1, 1),
                        Rotation = (double?)data["rotation"] ?? 0
                    };
                    references.Add((reference, (string)data["block"]!));
                    entity = reference;
                }
                else entity = new PlainEntity(kind, data);
                entity.Layer = layer;
                record.Append(entity, handle);
            }
        }
        foreach (var (reference, block) in references) reference.BlockTableRecord = _blockTable[block];
    }

    /// <summary>
    /// The version is ignored here, whereas AutoCAD writes the drawing in the DWG format that it
    /// names.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version)
    {
        var blocks = new JsonArray();
        foreach (var record in _blockTable.Records)
        {
            var entities = new JsonArray();
            foreach (var entity in record.Entities)
            {
                var node = new JsonObject
                {
                    ["handle"] = entity.Handle.ToString("X"),
                    ["type"] = entity is PlainEntity p ? p.Kind : "INSERT",
                    ["layer"] = entity.Layer
                };
                if (entity is PlainEntity plain)
                    foreach (var (key, value) in plain.Data) node[key] = value?.DeepClone();
                if (entity is BlockReference r)
                {
                    node["block"] = r.Name;
                    node["position"] = new JsonArray(r.Position.X, r.Position.Y, r.Position.Z);
                    node["scale"] = new JsonArray(r.ScaleFactors.X, r.ScaleFactors.Y, r.ScaleFactors.Z);
                    node["rotation"] = r.Rotation;
                }
                entities.Add(node);
            }
            var block = new JsonObject
            {
                ["name"] = record.Name,
                ["origin"] = new JsonArray(record.Origin.X, record.Origin.Y, record.Origin.Z),
                ["entities"] = entities
            };
            if (record.IsFromExternalReference) block["xref"] = true;
            blocks.Add(block);
        }
        File.WriteAllText(fileName, new JsonObject { ["blocks"] = blocks }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Copies into this database's model space the entities of each block record in ids, from
    /// sourceDb.</summary>
    public void Wblock(Database sourceDb, ObjectIdCollection ids, Point3d basePoint, DuplicateRecordCloning cloning)
    {
        foreach (var record in ids.Select(id => id.Object).OfType<BlockTableRecord>())
            foreach (var entity in record.Entities)
                ModelSpace.AppendEntity(CopyOf(entity));
    }

    /// <summary>Adds a block definition called blockName holding sourceDb's model-space entities.</summary>
    public ObjectId Insert(string blockName, Database sourceDb, bool preserveSourceDatabase)
    {
        var record = new BlockTableRecord { Name = blockName };
        _blockTable.Add(record);
        foreach (var entity in sourceDb.ModelSpace.Entities) record.AppendEntity(CopyOf(entity));
        return record.ObjectId;
    }

    /// <summary>A copy of another database's entity for this one; a block reference brings the
    /// definition it points at, unless this database has a block of that name already.</summary>
    private Entity CopyOf(Entity entity)
    {
        Entity copy = entity switch
        {
            BlockReference r => new BlockReference(r.Position, CopyOf((BlockTableRecord)r.BlockTableRecord.Object!))
            {
                ScaleFactors = r.ScaleFactors,
                Rotation = r.Rotation
            },
            PlainEntity p => new PlainEntity(p.Kind, (JsonObject)p.Data.DeepClone()),
            _ => throw new NotSupportedException(entity.GetType().Name)
        };
        copy.Layer = entity.Layer;
        return copy;
    }

    private ObjectId CopyOf(BlockTableRecord source)
    {
        if (_blockTable.Find(source.Name) is { } existing) return existing.ObjectId;
        var record = new BlockTableRecord { Name = source.Name, Origin = source.Origin };
        _blockTable.Add(record);
        foreach (var entity in source.Entities) record.AppendEntity(CopyOf(entity));
        return record.ObjectId;
    }

    private static Point3d ToPoint(JsonNode? node)
        => node is JsonArray a ? new Point3d((double)a[0]!, (double)a[1]!, a.Count > 2 ? (double)a[2]! : 0) : Point3d.Origin;

    public void Dispose() { }
}
