using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Ixtavex.Core;

namespace Ixtavex.Civil3d;

public partial class ScriptContext
{
    /// <summary>
    /// Prints a scene into the drawing: erases each of its deletes ({handle}) with what hangs on it, then makes
    /// each object in the order given, or, when it names the handle of one made before, edits that one in place
    /// or, where Edit refuses, erases it with what hangs on it, makes it again, then makes again, each from its
    /// kept brick and in the order they were made, what hung on it. Each delete and each object is a step of its own,
    /// so a failing one is reported and undone while the rest stand. Known ({id: handle}) names what the
    /// objects may refer to besides what this print makes.
    /// </summary>
    internal object Print(JsonObject scene)
    {
        JsonElement p = JsonSerializer.SerializeToElement(scene);
        if (p.TryGetProperty("known", out JsonElement known))
            foreach (JsonProperty k in known.EnumerateObject()) Known[k.Name] = ByHandle(k.Value.GetString()!);
        var made = new Dictionary<string, string>();
        var failed = new List<object>();
        var rebuilt = new List<string>();
        foreach (JsonElement d in Arr(p, "deletes"))
            Step(Str(d, "handle"), failed, step =>
            {
                foreach (ObjectId gone in step.Hung(ByHandle(Str(d, "handle")!), new HashSet<ObjectId>()))
                    if (!gone.IsErased) step.Erase(gone);
            });
        foreach (JsonElement given in Arr(p, "objects"))
        {
            // The handle says where the brick stands now, not what it is: the brick kept and compared goes without it.
            JsonElement o = JsonSerializer.SerializeToElement(
                given.EnumerateObject().Where(k => k.Name != "handle").ToDictionary(k => k.Name, k => k.Value));
            string id = Str(o, "id")!;
            var hanging = new List<(string handle, string? brick, string? named)>();
            Step(id, failed, step =>
            {
                string name = Str(o, "name") ?? id;
                bool again = false;
                var found = new List<(string handle, string? brick, string? named)>();
                ObjectId at;
                if (Str(given, "handle") is string handle)
                {
                    at = ByHandle(handle);
                    step.Before = step.Get(step.Transaction.GetObject(at, OpenMode.ForRead), BrickKey) is string before
                        ? JsonDocument.Parse(before).RootElement : default;
                    again = !step.Edit(at, o, name);
                    step.Before = default;
                    if (again)
                    {
                        // What hangs on it is read before it goes; one kept with no brick is reported unless a
                        // brick-made one among them takes it with it.
                        var covered = new HashSet<ObjectId>();
                        List<ObjectId> hung = step.Hung(at, covered);
                        foreach (ObjectId h in hung.Skip(1).OrderBy(h => Convert.ToInt64(h.Handle.ToString(), 16)))
                            if (step.Transaction.GetObject(h, OpenMode.ForRead) is var kept && (step.Get(kept, BrickKey) != null || !covered.Contains(h)))
                                found.Add((h.Handle.ToString(), step.Get(kept, BrickKey), step.Get(kept, Named)));
                        foreach (ObjectId gone in hung)
                            if (!gone.IsErased) step.Erase(gone);
                        at = step.Make(o, name);
                    }
                }
                else at = step.Make(o, name);
                step.Keep(at, o);
                Known[id] = at;
                made[id] = at.Handle.ToString();
                if (again) rebuilt.Add(id);
                hanging = found;
            });
            // Each that hung on the old object is made again in a step of its own, naming the new objects
            // where its brick named the old.
            var moved = new Dictionary<string, ObjectId>();
            if (hanging.Count > 0) moved[ByHandle(Str(given, "handle")!).Handle.ToString()] = Known[id];
            foreach (var (old, brick, named) in hanging)
            {
                JsonElement b = brick is null ? default : JsonDocument.Parse(brick).RootElement;
                string remade = brick is null ? old : Str(b, "id") ?? old;
                Step(remade, failed, step =>
                {
                    if (brick is null) throw new ArgumentException("it hung on a rebuilt object and keeps no brick to be made again from");
                    step.Known = JsonDocument.Parse(named ?? "{}").RootElement.EnumerateObject().ToDictionary(n => n.Name,
                        n => moved.TryGetValue(n.Value.GetString()!, out ObjectId now) ? now : ByHandle(n.Value.GetString()!));
                    ObjectId at = step.Make(b, Str(b, "name") ?? remade);
                    step.Keep(at, b);
                    moved[old] = at;
                    made[remade] = at.Handle.ToString();
                    rebuilt.Add(remade);
                });
            }
        }
        CommandDispatcher.Follow(Document, Transaction, made.Values.Select(ByHandle));
        return new { made, failed, rebuilt };
    }

    /// <summary>The object, then everything that hangs on it, to the end; covered gets what a brick-made one
    /// among them (the object aside) has hanging on it.</summary>
    private List<ObjectId> Hung(ObjectId id, HashSet<ObjectId> covered)
    {
        var hung = new List<ObjectId> { id };
        for (int i = 0; i < hung.Count; i++)
        {
            List<ObjectId> next = Dependents(hung[i]).ToList();
            if (i > 0 && Get(Transaction.GetObject(hung[i], OpenMode.ForRead), BrickKey) != null) covered.UnionWith(next);
            hung.AddRange(next.Where(n => !hung.Contains(n)).Distinct().ToList());
        }
        return hung;
    }

    /// <summary>Keeps on the object the brick it was made from, and, by id, the object each name in it stood for;
    /// a name this print does not know keeps what it stood for before.</summary>
    private void Keep(ObjectId at, JsonElement o)
    {
        DBObject kept = Transaction.GetObject(at, OpenMode.ForRead);
        Put(kept, BrickKey, o.GetRawText());
        var named = Get(kept, Named) is string before ? JsonSerializer.Deserialize<Dictionary<string, string>>(before)! : new Dictionary<string, string>();
        foreach (JsonProperty k in o.EnumerateObject())
            if (k.Name != "id" && k.Value.ValueKind == JsonValueKind.String && Known.TryGetValue(k.Value.GetString()!, out ObjectId stood))
                named[k.Value.GetString()!] = stood.Handle.ToString();
        Put(kept, Named, JsonSerializer.Serialize(named));
    }

    // One step of a print in a transaction of its own: committed when it runs through, else undone and reported.
    private void Step(string? id, List<object> failed, Action<ScriptContext> run)
    {
        ThrowIfCancelled();
        using Transaction tr = Database.TransactionManager.StartTransaction();
        ScriptContext step = Sub(tr);
        step.Known = Known;
        step.Cancellation = Cancellation;
        try
        {
            run(step);
            var commit = System.Diagnostics.Stopwatch.StartNew();
            tr.Commit();
            if (PluginLog.Timing.Value is { } timing) timing.CommitMs += commit.ElapsedMilliseconds;
        }
        // Disposed without Commit, the transaction takes the step back.
        catch (Exception e) when (e is not OperationCanceledException) { failed.Add(new { id, error = e.Message }); }
    }

    /// <summary>Every object a read of the drawing goes through, as a brick, by handle; empty values left out.</summary>
    internal object Drawings() =>
        Scanned().Distinct().ToDictionary(id => id.Handle.ToString(), id => Said(Transaction.GetObject(id, OpenMode.ForRead))
            .Where(kv => kv.Value is not null and not System.Collections.ICollection { Count: 0 })
            .ToDictionary(kv => kv.Key, kv => kv.Value));

    private ObjectId ByHandle(string handle) => Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
}
