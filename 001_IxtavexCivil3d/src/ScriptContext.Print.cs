using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ixtavex.Civil3d;

public partial class ScriptContext
{
    /// <summary>
    /// Prints a scene into the drawing: erases each of its deletes ({handle}) with what hangs on it, then makes
    /// each object in the order given, or, when it names the handle of one made before, edits that one in place
    /// or, where Edit refuses, erases it and makes it again. Each delete and each object is a step of its own,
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
                ObjectId id = ByHandle(Str(d, "handle")!);
                foreach (ObjectId gone in step.Dependents(id).Prepend(id).Distinct().ToList())
                    if (!gone.IsErased) step.Erase(gone);
            });
        foreach (JsonElement given in Arr(p, "objects"))
        {
            // The handle says where the brick stands now, not what it is: the brick kept and compared goes without it.
            JsonElement o = JsonSerializer.SerializeToElement(
                given.EnumerateObject().Where(k => k.Name != "handle").ToDictionary(k => k.Name, k => k.Value));
            string id = Str(o, "id")!;
            Step(id, failed, step =>
            {
                string name = Str(o, "name") ?? id;
                bool again = false;
                ObjectId at;
                if (Str(given, "handle") is string handle)
                {
                    at = ByHandle(handle);
                    step.Before = step.Get(step.Transaction.GetObject(at, OpenMode.ForRead), Mine) is string before
                        ? JsonDocument.Parse(before).RootElement : default;
                    again = !step.Edit(at, o, name);
                    step.Before = default;
                    if (again)
                    {
                        step.Erase(at);
                        at = step.Make(o, name);
                    }
                }
                else at = step.Make(o, name);
                step.Put(step.Transaction.GetObject(at, OpenMode.ForRead), Mine, o.GetRawText());
                Known[id] = at;
                made[id] = at.Handle.ToString();
                if (again) rebuilt.Add(id);
            });
        }
        return new { made, failed, rebuilt };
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
            tr.Commit();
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
