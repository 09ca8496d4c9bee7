// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// Object identity, handles, the DBObject base and transactions.
using System.Runtime.CompilerServices;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Names one database-resident object. It refers to the object itself, so it reaches the object
/// (and its database) without any transaction; two ids are equal when they name the same object.
/// </summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    private readonly DBObject _object;

    internal ObjectId(DBObject target) => _object = target;

    public static ObjectId Null => default;

    public bool IsNull => _object is null;

    internal DBObject Target => _object;

    public bool Equals(ObjectId other) => ReferenceEquals(_object, other._object);
    public override int GetHashCode() => _object is null ? 0 : RuntimeHelpers.GetHashCode(_object);
}

/// <summary>A database-unique object number; ToString gives it as uppercase hex, e.g. "1F".</summary>
public readonly struct Handle
{
    public Handle(long value) => Value = value;

    public long Value { get; }

    public override string ToString() => Value.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
}

public enum OpenMode
{
    ForRead,
    ForWrite,
}

/// <summary>
/// Base of every database object. An object joins a database when it is appended or added to a
/// container; it then has a handle and an ObjectId. Dispose releases nothing: an object that is in
/// a database stays there.
/// </summary>
public abstract class DBObject : IDisposable
{
    internal Database Owner { get; private set; }

    public ObjectId ObjectId => Owner is null ? ObjectId.Null : new ObjectId(this);

    public Handle Handle { get; private set; }

    public bool IsErased { get; private set; }

    /// <summary>Open modes are not tracked, so a read-opened object can already be written.</summary>
    public void UpgradeOpen() { }

    public void Erase()
    {
        if (Owner is null) throw new InvalidOperationException("Only a database-resident object can be erased.");
        IsErased = true;
    }

    public void Dispose() { }

    internal void Join(Database database, Handle handle)
    {
        if (Owner is not null) throw new InvalidOperationException("The object is already in a database.");
        Owner = database;
        Handle = handle;
    }
}

/// <summary>
/// Opens the live objects of a database. Changes are made on the objects at once, so Commit only
/// marks the transaction done and there is no rollback.
/// </summary>
public class Transaction : IDisposable
{
    internal Transaction() { }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        var target = id.Target ?? throw new ArgumentException("The object id is null.", nameof(id));
        if (target.IsErased && !openErased) throw new InvalidOperationException("The object " + target.Handle + " was erased.");
        return target;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (add && obj.ObjectId.IsNull) throw new InvalidOperationException("The object must be added to the database first.");
    }

    /// <summary>Nothing to write back: the objects were changed in place.</summary>
    public void Commit() { }

    public void Dispose() { }
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction() { }
}

public sealed class TransactionManager
{
    internal TransactionManager() { }

    public Transaction StartTransaction() => new();

    public OpenCloseTransaction StartOpenCloseTransaction() => new();
}
