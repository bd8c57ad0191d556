using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Runtime;
using Ixtavex.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Plane = Autodesk.AutoCAD.Geometry.Plane;

namespace Ixtavex.Civil3d;

/// <summary>The objects a Script Lab script sees when Civil 3D is loaded: everything from
/// <see cref="ScriptContext"/> plus surfaces, corridors, alignments, pipe networks and the rest.</summary>
public partial class CivilScriptContext : ScriptContext
{
}
