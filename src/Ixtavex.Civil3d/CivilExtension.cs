/*
 * Implements ICivilExtension by supplying the script globals type, the usings scripts compile
 * with, a factory for CivilScriptContext, and two document hooks. The factory wraps the caller's
 * document, database and transaction together with the Civil document of that database. OnDocument
 * locks the document and switches the ambient Show Event Viewer setting off when it is on, logging
 * any failure instead of throwing. BeforeSave rebuilds every out-of-date corridor inside a single
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Runtime;
using Ixtavex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Ixtavex.Civil3d;

/// <summary>The Civil 3D side of the Script Lab: the script globals, the usings scripts get,
/// and the document hooks that need the Civil runtime.</summary>
public sealed class CivilExtension : ICivilExtension
{
    public Type Globals => typeof(CivilScriptContext);

    public IEnumerable<string> Usings => new[]
    {
        "Autodesk.Civil", "Autodesk.Civil.ApplicationServices", "Autodesk.Civil.DatabaseServices",
        "Autodesk.Civil.Settings",
        // AutoCAD types whose names the Civil namespaces reuse
        "Entity = Autodesk.AutoCAD.DatabaseServices.Entity", "DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject",
        "Table = Autodesk.AutoCAD.DatabaseServices.Table", "Arc = Autodesk.AutoCAD.DatabaseServices.Arc",
        // Civil defines names AutoCAD uses too
        "Surface = Autodesk.Civil.DatabaseServices.Surface", "Profile = Autodesk.Civil.DatabaseServices.Profile",
        "Section = Autodesk.Civil.DatabaseServices.Section", "Subassembly = Autodesk.Civil.DatabaseServices.Subassembly",
    };

    /// <summary>
    /// The transaction comes from the caller, so committing or disposing it is left to the caller;
    /// the context only receives it.
    /// </summary>
    public ScriptContext Context(Document doc, Database db, Transaction tr) =>
        new CivilScriptContext(doc, CivilDocument.GetCivilDocument(db), db, tr);

    public void OnDocument(Document doc)
    {
        try
        {
            var db = doc.Database;
            // When Dbmod.Read yields no count, the hook changes nothing; otherwise the count read
            // before the edit is handed to Dbmod.Restore after the commit.
            if (Dbmod.Read(doc) is not { } count)
                return;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var setting = CivilDocument.GetCivilDocument(db).Settings.DrawingSettings.AmbientSettings.General.ShowEventViewer;
                // Any value other than exactly true leaves the drawing alone, and returning here
                // disposes the transaction uncommitted and skips Dbmod.Restore.
                if (setting.Value is not true)
                    return;
                setting.Value = false;
                tr.Commit();
            }
            Dbmod.Restore(db, count);
        }
        catch (System.Exception e) { PluginLog.Error("turning the Event Viewer off failed", e); }
    }

    public void BeforeSave(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // Each corridor is opened for read, and only the stale ones are upgraded to write and
        // rebuilt.
        foreach (ObjectId id in CivilDocument.GetCivilDocument(db).CorridorCollection)
            if (tr.GetObject(id, OpenMode.ForRead) is Corridor { IsOutOfDate: true } stale)
            { stale.UpgradeOpen(); stale.Rebuild(); }
        // If a rebuild throws, this commit is skipped and the disposed transaction keeps none of
        // the rebuilds.
        tr.Commit();
    }
}
