// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.ApplicationServices): only the members this plug-in calls.
using System.Collections.Concurrent;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>An open drawing. Its name is "Drawing{n}.dwg", numbered from 1 in the order documents are made.</summary>
public sealed class Document
{
    private readonly DocumentCollection _collection;

    internal Document(DocumentCollection collection, string name, Database database)
    {
        _collection = collection;
        Name = name;
        Database = database;
        Editor = new Editor();
    }

    public string Name { get; }

    public Database Database { get; }

    public Editor Editor { get; }

    public DocumentLock LockDocument() => new();

    /// <summary>Closes the document without saving: it leaves the collection and its database is disposed.</summary>
    public void CloseAndDiscard()
    {
        _collection.Remove(this);
        Database.Dispose();
    }
}

/// <summary>Holds the document locked for this caller until disposed.</summary>
public sealed class DocumentLock : IDisposable
{
    internal DocumentLock() { }

    public void Dispose() { }
}

/// <summary>
/// The open documents. Commands run one at a time on one long-lived background thread, which
/// stands for AutoCAD's main thread.
/// </summary>
public sealed class DocumentCollection
{
    private readonly object _gate = new();
    private readonly List<Document> _documents = [];
    private readonly BlockingCollection<Action> _commands = [];
    private Document _active;
    private int _drawingCount;

    internal DocumentCollection()
    {
        var thread = new Thread(() =>
        {
            foreach (var command in _commands.GetConsumingEnumerable()) command();
        })
        {
            IsBackground = true,
            Name = "AutoCAD command context",
        };
        thread.Start();
    }

    /// <summary>The active document; only a document of this collection (or null) can be made active.</summary>
    public Document MdiActiveDocument
    {
        get
        {
            lock (_gate) return _active;
        }
        set
        {
            lock (_gate)
            {
                if (value is not null && !_documents.Contains(value)) throw new ArgumentException("The document is not open.", nameof(value));
                _active = value;
            }
        }
    }

    /// <summary>Opens a new drawing from the template, which must be the metric acadiso.dwt, and makes it active.</summary>
    public Document Add(string templateFileName)
    {
        if (!string.Equals(Path.GetFileName(templateFileName ?? ""), "acadiso.dwt", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("The drawing template was not found.", templateFileName);
        lock (_gate)
        {
            var database = new Database(true, false) { BelongsToDocument = true };
            var document = new Document(this, "Drawing" + ++_drawingCount + ".dwg", database);
            _documents.Add(document);
            _active = document;
            return document;
        }
    }

    /// <summary>
    /// Queues the callback for the command thread. The returned task completes when the task the
    /// callback returns completes, and faults when the callback throws; the next command starts
    /// only then.
    /// </summary>
    public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
    {
        ArgumentNullException.ThrowIfNull(callback);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _commands.Add(() =>
        {
            try
            {
                var task = callback(data) ?? throw new InvalidOperationException("The command returned no task.");
                ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
                if (task.IsCanceled) completion.SetCanceled();
                else if (task.IsFaulted) completion.SetException(task.Exception!.InnerExceptions);
                else completion.SetResult();
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return completion.Task;
    }

    internal void Remove(Document document)
    {
        lock (_gate)
        {
            if (!_documents.Remove(document)) throw new InvalidOperationException("The document is already closed.");
            if (ReferenceEquals(_active, document)) _active = _documents.LastOrDefault();
        }
    }
}
