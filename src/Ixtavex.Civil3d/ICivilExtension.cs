using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ixtavex.Civil3d;

/// <summary>What the drawing session and the script runner need from the Civil side: the script
/// globals and their usings, and the hooks run as drawings open and before they are saved.</summary>
public interface ICivilExtension
{
    Type Globals { get; }
    IEnumerable<string> Usings { get; }
    ScriptContext Context(Document doc, Database db, Transaction tr);
    void OnDocument(Document doc);
    void BeforeSave(Database db);
}
