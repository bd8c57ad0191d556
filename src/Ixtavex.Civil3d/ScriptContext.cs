using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Aec.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Ixtavex.Core;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Ixtavex.Civil3d;

/// <summary>
/// Everything a drawing script gets: the drawing, its database and the live transaction, the readers a
/// brick is taken apart with, and the hooks a print makes, edits, erases and reads objects through. This
/// base draws plain AutoCAD objects; CivilScriptContext adds the Civil ones.
/// </summary>
public partial class ScriptContext : IScriptCancellation
{
    public ScriptContext(Document document, Database database, Transaction transaction)
    {
        Document = document;
        Database = database;
        Transaction = transaction;
    }

    public Document Document { get; }
    public Database Database { get; }
    public Transaction Transaction { get; }

    public bool Cancelled => Cancellation.IsCancellationRequested;
    /// <summary>
    /// The getter is private, so scripts see cancellation only through Cancelled and
    /// ThrowIfCancelled.
    /// </summary>
    public CancellationToken Cancellation { private get; set; }
    public void ThrowIfCancelled() => Cancellation.ThrowIfCancellationRequested();

    // Progress line out: console (here) and the host HUD.
    public void Say(string text) { Console.WriteLine(text); PluginRuntime.Progress(text); }

    /// <summary>Drawing units per millimetre: 1 in a millimetre drawing, 0.001 in a metre one.</summary>
    public double mm => UnitsConverter.GetConversionFactor(UnitsValue.Millimeters, Database.Insunits);

    public double FeetPerUnit() => UnitsConverter.GetConversionFactor(Database.Insunits, UnitsValue.Feet);

    // ---- what a print sets while it runs ----

    /// <summary>
    /// Brick ids and the objects they stand for: the scene's known handles, and each object as this
    /// run makes it. A sub-step is given its parent's map.
    /// </summary>
    internal Dictionary<string, ObjectId> Known { get; set; } = new();

    /// <summary>The brick an object was last made or edited from, while Edit runs on it; undefined otherwise.</summary>
    internal JsonElement Before { get; set; }

    /// <summary>The key each object keeps the brick it was made from under.</summary>
    protected const string BrickKey = "IXTAVEX_BRICK";

    /// <summary>The key each object keeps, by id, the handle of what each name in its brick stood for when it was kept.</summary>
    protected const string Named = "IXTAVEX_NAMED";

    /// <summary>The key a curve keeps the handles of the labels Label made for it under.</summary>
    protected const string Labels = "IXTAVEX_LABELS";

    // ---- reading a brick ----

    protected static string? Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    protected static double Num(JsonElement o, string key, double fallback = 0) =>
        o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    protected static IEnumerable<JsonElement> Arr(JsonElement o, string key) =>
        o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>[[x, y], …] as they are, in drawing units.</summary>
    protected static List<Point2d> Points(JsonElement array) =>
        array.EnumerateArray().Select(p => new Point2d(p[0].GetDouble(), p[1].GetDouble())).ToList();

    /// <summary>The brick's [[x, y], …] under the key, from millimetres into drawing units.</summary>
    protected List<Point2d> Points2(JsonElement o, string key) =>
        o.TryGetProperty(key, out JsonElement v)
            ? Points(v).Select(p => new Point2d(p.X * mm, p.Y * mm)).ToList()
            : throw new ArgumentException($"give {key} as [[x, y], …] in mm");

    /// <summary>The brick's "at", [x, y] in millimetres, in drawing units.</summary>
    protected Point2d At(JsonElement o) =>
        o.TryGetProperty("at", out JsonElement v)
            ? new Point2d(v[0].GetDouble() * mm, v[1].GetDouble() * mm)
            : throw new ArgumentException("give at as [x, y] in mm");

    protected static Point3d P3(Point2d p) => new(p.X, p.Y, 0);

    /// <summary>The object a brick names under the key: one made earlier in this run, or one the scene knows.</summary>
    protected ObjectId Ref(JsonElement o, string key)
    {
        string? want = Str(o, key);
        return want != null && Known.TryGetValue(want, out ObjectId id) ? id
            : throw new ArgumentException($"{key} \"{want}\" is not in the drawing yet: make it earlier in this print or name its handle in known");
    }

    /// <summary>Whether any of the keys has another value than in the brick before; with no brick before, every key has.</summary>
    protected bool Changed(JsonElement o, params string[] keys) =>
        Before.ValueKind != JsonValueKind.Object || keys.Any(k => Written(o, k) != Written(Before, k));

    // A value as compact JSON, so that only a change of value counts, not of spacing.
    private static string? Written(JsonElement o, string key) =>
        o.TryGetProperty(key, out JsonElement v) ? JsonSerializer.Serialize(v) : null;

    /// <summary>The finder the named lookups share: the first of the ids of that name, ignoring case.</summary>
    protected T Find<T>(ObjectIdCollection ids, string name, string kind) where T : Autodesk.Civil.DatabaseServices.Entity
    {
        var all = ids.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => Transaction.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
        return all.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{kind} \"{name}\" not found; there are: {string.Join(", ", all.Select(t => t.Name))}");
    }

    // ---- text kept on an object ----

    /// <summary>The text the object keeps under the key, in an Xrecord of its extension dictionary, or null.</summary>
    protected string? Get(DBObject o, string key)
    {
        if (o.ExtensionDictionary.IsNull) return null;
        var named = (DBDictionary)Transaction.GetObject(o.ExtensionDictionary, OpenMode.ForRead);
        if (!named.Contains(key)) return null;
        var record = (Xrecord)Transaction.GetObject(named.GetAt(key), OpenMode.ForRead);
        return string.Concat(record.Data.AsArray().Select(v => (string)v.Value));
    }

    /// <summary>Keeps the text on the object under the key, replacing what was there. It is written in pieces
    /// of 250 characters, short enough for one text value each.</summary>
    protected void Put(DBObject o, string key, string text)
    {
        DBObject owner = Transaction.GetObject(o.ObjectId, OpenMode.ForWrite);
        if (owner.ExtensionDictionary.IsNull) owner.CreateExtensionDictionary();
        var named = (DBDictionary)Transaction.GetObject(owner.ExtensionDictionary, OpenMode.ForWrite);
        var record = new Xrecord
        {
            Data = new ResultBuffer(Enumerable.Range(0, (text.Length + 249) / 250)
                .Select(i => new TypedValue((int)DxfCode.Text, text.Substring(i * 250, Math.Min(250, text.Length - i * 250)))).ToArray())
        };
        named.SetAt(key, record);
        Transaction.AddNewlyCreatedDBObject(record, true);
    }

    // ---- the hooks a print goes through ----

    /// <summary>
    /// Labels each segment of the curve with MText at its middle: a straight one with its bearing and
    /// distance, an arc with its radius and length. Returns the number of labels made.
    /// </summary>
    protected virtual int Label(BlockTableRecord space, Curve curve, JsonNode labelSpec, JsonNode input)
    {
        var segments = new List<(Point3d from, Point3d to, double bulge)>();
        switch (curve)
        {
            case Polyline p:
                for (int i = 0; i < (p.Closed ? p.NumberOfVertices : p.NumberOfVertices - 1); i++)
                    segments.Add((p.GetPoint3dAt(i), p.GetPoint3dAt((i + 1) % p.NumberOfVertices), p.GetBulgeAt(i)));
                break;
            case Arc a:
                double sweep = ((a.EndAngle - a.StartAngle) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                segments.Add((a.StartPoint, a.EndPoint, Math.Tan(sweep / 4)));
                break;
            default:
                segments.Add((curve.StartPoint, curve.EndPoint, 0));
                break;
        }
        foreach (var (from, to, bulge) in segments)
        {
            Vector3d chord = to - from;
            double length = from.DistanceTo(to);
            // A bulge is the tangent of a quarter of the arc's sweep; the middle of the arc stands off the
            // chord's middle by the bulge times half the chord, to its right for a positive bulge.
            var middle = from + chord * 0.5 + new Vector3d(chord.Y, -chord.X, 0) * (bulge / 2);
            double turn = 4 * Math.Atan(Math.Abs(bulge));
            double radius = bulge == 0 ? 0 : length / (2 * Math.Sin(turn / 2));
            var text = new MText
            {
                Contents = bulge == 0 ? $"{Bearing(chord)}\\P{length:0.000}" : $"R {radius:0.000}\\PL {radius * turn:0.000}",
                Location = middle,
                Rotation = bulge != 0 ? 0 : chord.X == 0 ? Math.PI / 2 : Math.Atan(chord.Y / chord.X),
            };
            space.AppendEntity(text);
            Transaction.AddNewlyCreatedDBObject(text, true);
            Put(curve, Labels, $"{Get(curve, Labels)} {text.Handle}".Trim());
        }
        return segments.Count;
    }

    // A quadrant bearing, such as N 45°00'00" E.
    private static string Bearing(Vector3d d)
    {
        double azimuth = (Math.Atan2(d.X, d.Y) * 180 / Math.PI + 360) % 360;
        bool north = azimuth <= 90 || azimuth >= 270, east = azimuth <= 180;
        int seconds = (int)Math.Round((north ? (east ? azimuth : 360 - azimuth) : (east ? 180 - azimuth : azimuth - 180)) * 3600);
        return $"{(north ? 'N' : 'S')} {seconds / 3600}°{seconds / 60 % 60:00}'{seconds % 60:00}\" {(east ? 'E' : 'W')}";
    }

    /// <summary>
    /// Makes a plain AutoCAD object in the current space: a line ("line": two points), a polyline
    /// ("points", "closed"), an arc ("at", "radius", "start" and "end" in degrees) or text ("at", "text",
    /// "height"), lengths in millimetres.
    /// </summary>
    protected virtual ObjectId Make(JsonElement o, string name)
    {
        Entity made;
        switch (Str(o, "builder"))
        {
            case "line":
                var ends = Points2(o, "line");
                made = new Line(P3(ends[0]), P3(ends[1]));
                break;
            case "polyline":
                var line = new Polyline { Closed = o.TryGetProperty("closed", out JsonElement closed) && closed.GetBoolean() };
                var points = Points2(o, "points");
                for (int i = 0; i < points.Count; i++) line.AddVertexAt(i, points[i], 0, 0, 0);
                made = line;
                break;
            case "arc":
                made = new Arc(P3(At(o)), Num(o, "radius") * mm, Num(o, "start") * Math.PI / 180, Num(o, "end") * Math.PI / 180);
                break;
            case "text":
                made = new MText { Contents = Str(o, "text") ?? "", Location = P3(At(o)), TextHeight = Num(o, "height", 2.5) * mm };
                break;
            case var other:
                throw new ArgumentException($"builder \"{other}\": use line, polyline, arc or text");
        }
        var space = (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
        space.AppendEntity(made);
        Transaction.AddNewlyCreatedDBObject(made, true);
        // "label" asks for the segments to be labelled.
        if (made is Curve curve && o.TryGetProperty("label", out JsonElement label) && label.ValueKind != JsonValueKind.False)
            Label(space, curve, JsonNode.Parse(label.GetRawText()), JsonNode.Parse(o.GetRawText()));
        return made.ObjectId;
    }

    /// <summary>
    /// Text takes its new words, place and height in place. Anything else edits in place only when
    /// nothing in its brick changed; otherwise false asks for it to be made again.
    /// </summary>
    protected virtual bool Edit(ObjectId id, JsonElement o, string name)
    {
        if (Transaction.GetObject(id, OpenMode.ForWrite) is MText text)
        {
            text.Contents = Str(o, "text") ?? "";
            text.Location = P3(At(o));
            text.TextHeight = Num(o, "height", 2.5) * mm;
            return true;
        }
        return Before.ValueKind == JsonValueKind.Object
            && !Changed(o, o.EnumerateObject().Concat(Before.EnumerateObject()).Select(p => p.Name).ToArray());
    }

    /// <summary>Erases the object, and the labels Label made for it.</summary>
    protected virtual void Erase(ObjectId id)
    {
        DBObject gone = Transaction.GetObject(id, OpenMode.ForWrite);
        foreach (string label in (Get(gone, Labels) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (!ByHandle(label).IsErased) Transaction.GetObject(ByHandle(label), OpenMode.ForWrite).Erase();
        gone.Erase();
    }

    /// <summary>
    /// The object as a brick: the builder it was made by, and a plain AutoCAD object's geometry in
    /// millimetres and degrees.
    /// </summary>
    protected virtual Dictionary<string, object> Said(DBObject o)
    {
        double[] Xy(Point3d p) => new[] { p.X / mm, p.Y / mm };
        var d = new Dictionary<string, object>();
        if (Get(o, BrickKey) is string brick && Str(JsonDocument.Parse(brick).RootElement, "builder") is string builder)
            d["builder"] = builder;
        switch (o)
        {
            case Line l:
                d["builder"] = "line";
                d["line"] = new[] { Xy(l.StartPoint), Xy(l.EndPoint) };
                break;
            case Polyline p:
                d["builder"] = "polyline";
                d["points"] = Enumerable.Range(0, p.NumberOfVertices).Select(i => Xy(p.GetPoint3dAt(i))).ToList();
                d["closed"] = p.Closed;
                break;
            case Arc a:
                d["builder"] = "arc";
                d["at"] = Xy(a.Center);
                d["radius"] = a.Radius / mm;
                d["start"] = a.StartAngle * 180 / Math.PI;
                d["end"] = a.EndAngle * 180 / Math.PI;
                break;
            case MText t:
                d["builder"] = "text";
                d["at"] = Xy(t.Location);
                d["text"] = t.Contents;
                d["height"] = t.TextHeight / mm;
                break;
        }
        return d;
    }

    /// <summary>What goes when the object goes: the objects whose bricks name it.</summary>
    protected virtual IEnumerable<ObjectId> Dependents(ObjectId id) => WithReferrers(id).Skip(1);

    /// <summary>
    /// The object, then every object read from the drawing whose brick names it, by its handle or by an
    /// id that stood for it when that brick was kept.
    /// </summary>
    protected IEnumerable<ObjectId> WithReferrers(ObjectId id)
    {
        string handle = id.Handle.ToString();
        bool Names(JsonProperty p, string? named) => p.Name != "id" && p.Value.ValueKind == JsonValueKind.String
            && (p.Value.GetString() == handle || named != null && Str(JsonDocument.Parse(named).RootElement, p.Value.GetString()!) == handle);
        return Scanned().Distinct()
            .Where(other => other != id && Transaction.GetObject(other, OpenMode.ForRead) is var o && Get(o, BrickKey) is string text
                && JsonDocument.Parse(text).RootElement.EnumerateObject().Any(p => Names(p, Get(o, Named))))
            .Prepend(id);
    }

    /// <summary>The objects a read of the drawing goes through: the current space's entities.</summary>
    protected virtual IEnumerable<ObjectId> Scanned() =>
        ((BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>();

    /// <summary>A context like this one on another transaction, for one step of a print.</summary>
    protected virtual ScriptContext Sub(Transaction tr) => new(Document, Database, tr);
}
