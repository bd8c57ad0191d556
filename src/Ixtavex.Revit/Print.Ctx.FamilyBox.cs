/*
 * Builds a Revit generic-model family for a box from a JSON spec and returns the path of the saved
 * file. It picks a family template from the installed templates folder and opens it as a family
 * document. Inside one transaction it sets the category and adds a type, then dimensions and
 * labels reference planes, extrudes a box locked to them, and adds round pipe or duct connectors.
 * The family is saved under a per-process temp folder and then closed. Spec lengths are
 * millimetres, divided by MmPerFt into Revit's internal feet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixtavex.Revit;
using Ixtavex.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

public static partial class Print
{
    private sealed partial class Ctx
    {
        // A generic-model family: a box whose sides are locked to dimensioned reference planes,
        // with a round connector per entry in the spec; saved to scratch, and the path returned.
        private string Box(string name, JsonObject spec)
        {
            bool line = spec["line"]!.GetValue<bool>();
            // For a plain box, size holds width, depth and height. For a line-based box it holds
            // only width and height, since the length comes from the template.
            double[] size = spec["size"]!.AsArray().Select(n => n!.GetValue<double>() / MmPerFt).ToArray();
            string template = line ? "Generic Model line based.rft" : "Generic Model.rft";

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "RVT " + Doc.Application.VersionNumber, "Family Templates");
            // Templates are searched recursively. OrderBy sorts false before true, so a "Metric "
            // match wins over an unprefixed one with the same base name.
            string? file = (Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.rft", SearchOption.AllDirectories) : Array.Empty<string>())
                .Where(f => Path.GetFileName(f) is var n && (n == "Metric " + template || n == template))
                .OrderBy(f => !Path.GetFileName(f).StartsWith("Metric")).FirstOrDefault();
            if (file is null)
                throw new InvalidOperationException($"no {template} family template under {folder} to make its box from");

            // The finally block closes this document without saving, on success and on any throw.
            // SaveAs has already run by then on the success path.
            var fam = Doc.Application.NewFamilyDocument(file);
            try
            {
                using (var tx = new Transaction(fam, "box"))
                {
                    tx.Start();
                    // The category must be spelled exactly as a BuiltInCategory member name, or
                    // Enum.Parse throws.
                    fam.OwnerFamily.FamilyCategory = Category.GetCategory(fam, (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), spec["category"]!.GetValue<string>()));
                    View view = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)!;
                    var planes = new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
                    // The template's planes across an axis, ordered along it, and the one through the origin.
                    List<ReferencePlane> Along(XYZ axis) => planes.Where(p => Math.Abs(p.Normal.DotProduct(axis)) > .99).OrderBy(p => p.BubbleEnd.DotProduct(axis)).ToList();
                    // A plane counts as centre when its bubble end lies within 1e-6 ft of the
                    // origin along the axis.
                    ReferencePlane? Center(XYZ axis) => Along(axis).FirstOrDefault(p => Math.Abs(p.BubbleEnd.DotProduct(axis)) < 1e-6);
                    List<ReferencePlane> ends = Along(XYZ.BasisX);
                    // A line-based template needs at least two X-normal planes to serve as ends. A
                    // plain one needs a centre X plane for Pair to dimension against.
                    if (view is null || Center(XYZ.BasisY) is null || (line ? ends.Count < 2 : Center(XYZ.BasisX) is null))
                        throw new InvalidOperationException($"{Path.GetFileName(file)} has no floor plan or not the centre planes its box is locked to");
                    // The name is expected as "Family: Type", and the text after the first ": "
                    // becomes the new type's name.
                    FamilyManager m = fam.FamilyManager; m.NewType(name[(name.IndexOf(": ") + 2)..]);
                    FamilyParameter Have(string p, double value)
                    {
                        // An existing parameter of that name is reused; otherwise a type (not
                        // instance) length parameter is added.
                        FamilyParameter had = m.get_Parameter(p) ?? m.AddParameter(p, GroupTypeId.Geometry, SpecTypeId.Length, false);
                        m.Set(had, value);
                        return had;
                    }
                    static ReferenceArray ReferenceArray(params ReferencePlane[] ps) { var r = new ReferenceArray(); foreach (var p in ps) r.Append(p.GetReference()); return r; }
                    // Two planes half away either side of the centre, their distance labelled and the centre kept midway.
                    (ReferencePlane near, ReferencePlane far) Pair(XYZ axis, double half, string param)
                    {
                        // along is Z × axis: for X it is +Y, for Y it is −X. Each new plane
                        // therefore runs across the axis at offset s.
                        XYZ along = XYZ.BasisZ.CrossProduct(axis);
                        ReferencePlane Rp(double s) => fam.FamilyCreate.NewReferencePlane(axis * s, axis * s + along, XYZ.BasisZ, view);
                        ReferencePlane lower = Rp(-half), upper = Rp(half);
                        // Regeneration gives the new planes valid references before they are
                        // dimensioned.
                        fam.Regenerate();
                        // The dimension line sits one foot off the axis along `along`, spanning
                        // the two planes.
                        Line dimLine = Line.CreateBound(axis * -half + along, axis * half + along);
                        fam.FamilyCreate.NewDimension(view, dimLine, ReferenceArray(lower, upper)).FamilyLabel = Have(param, 2 * half);
                        // The three-reference dimension with equal segments keeps the template
                        // centre plane midway when the labelled length changes. For example, Width
                        // 600 mm puts the planes at ±300 mm.
                        fam.FamilyCreate.NewDimension(view, dimLine, ReferenceArray(lower, Center(axis)!, upper)).AreSegmentsEqual = true;
                        return (lower, upper);
                    }
                    ReferencePlane minus, plus;
                    // A line-based box takes its X extent from the template's outermost end
                    // planes. Its width is then laid across Y from size[0], and its height is
                    // size[1].
                    if (!line) (minus, plus) = Pair(XYZ.BasisX, size[0] / 2, "Width");
                    else { minus = ends[0]; plus = ends.Last(); }
                    (ReferencePlane near, ReferencePlane far) = Pair(XYZ.BasisY, (line ? size[0] : size[1]) / 2, line ? "Width" : "Depth");
                    // The rectangle's corners are taken from the four planes' bubble ends at z =
                    // 0, in order around the loop.
                    var corners = new[] { new XYZ(minus.BubbleEnd.X, near.BubbleEnd.Y, 0), new XYZ(plus.BubbleEnd.X, near.BubbleEnd.Y, 0),
                        new XYZ(plus.BubbleEnd.X, far.BubbleEnd.Y, 0), new XYZ(minus.BubbleEnd.X, far.BubbleEnd.Y, 0) };
                    var profile = new CurveArray();
                    for (int i = 0; i < 4; i++) profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                    var profiles = new CurveArrArray(); profiles.Append(profile);
                    double height = size[line ? 1 : 2];
                    // A negative height sketches on a downward-facing plane, so the box extrudes
                    // below the origin by its absolute value.
                    var extrusion = fam.FamilyCreate.NewExtrusion(true, profiles, SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(height < 0 ? -XYZ.BasisZ : XYZ.BasisZ, XYZ.Zero)), Math.Abs(height));
                    // Binding the extrusion end to Height lets the type parameter drive the box's
                    // height.
                    m.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), Have("Height", Math.Abs(height)));
                    fam.Regenerate();
                    // Each side of the box is aligned and locked to the plane on that side.
                    var faces = extrusion.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>()).ToList();
                    // Each face is found by its outward normal. First throws if the extrusion
                    // yields no face with that normal.
                    foreach (var (plane, n) in new[] { (minus, -XYZ.BasisX), (plus, XYZ.BasisX), (near, -XYZ.BasisY), (far, XYZ.BasisY) })
                        fam.FamilyCreate.NewAlignment(view, plane.GetReference(), faces.First(f => f.FaceNormal.IsAlmostEqualTo(n)).Reference).IsLocked = true;

                    // A pipe connector unless the domain is duct, each on the end face of a short round bar.
                    foreach (JsonNode? connector in spec["connectors"]?.AsArray() ?? new JsonArray())
                    {
                        XYZ at = Xy(connector!["at"]!, connector["at"]![2]!.GetValue<double>() / MmPerFt);
                        XYZ dir = Xy(connector["dir"]!, connector["dir"]![2]!.GetValue<double>() / MmPerFt).Normalize();
                        // The spec's size is a diameter; r is the radius in feet.
                        double r = connector["size"]!.GetValue<double>() / 2 / MmPerFt;
                        // The disc sits 2r behind `at`, and the bar is 2r deep, so its far cap
                        // lands exactly on `at`. For example, a 50 mm connector starts 50 mm back.
                        Plane disc = Plane.CreateByNormalAndOrigin(dir, at - dir * (2 * r));
                        var sketch = new CurveArray();
                        // Two half arcs make the closed round profile.
                        sketch.Append(Arc.Create(disc, r, 0, Math.PI)); sketch.Append(Arc.Create(disc, r, Math.PI, 2 * Math.PI));
                        var sketches = new CurveArrArray(); sketches.Append(sketch);
                        Extrusion bar = fam.FamilyCreate.NewExtrusion(true, sketches, SketchPlane.Create(fam, disc), 2 * r);
                        fam.Regenerate();
                        // The cap is the bar face pointing along dir, i.e. the face at `at`, and
                        // the connector is hosted on it.
                        Reference cap = bar.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>()).First(f => f.FaceNormal.IsAlmostEqualTo(dir)).Reference;
                        // A missing system becomes an empty string, which Classed resolves to the
                        // fallback unless some member name matches it.
                        Element made = (connector["domain"]?.GetValue<string>() == "duct" ? ConnectorElement.CreateDuctConnector(fam, Classed<DuctSystemType>(connector["system"]?.GetValue<string>() ?? "", DuctSystemType.OtherAir), ConnectorProfileType.Round, cap)
                                                                                             : ConnectorElement.CreatePipeConnector(fam, Classed<PipeSystemType>(connector["system"]?.GetValue<string>() ?? "", PipeSystemType.OtherPipe), cap));
                        // The connector's diameter is set to the bar's, 2r.
                        made.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DIAMETER_PARAM).Set(2 * r);
                    }
                    // The transaction is committed before SaveAs writes the file.
                    tx.Commit();
                    // Temp folder, this tool's folder, the process, the family and type, the family's file.
                    var scratch = new[] { Path.GetTempPath(), "Ixtavex families", $"{Environment.ProcessId}", name.Replace(':', '_'), name[..name.IndexOf(": ")] + ".rfa" };
                    string saved = Path.Combine(scratch);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    // Overwriting lets a repeat call in the same process replace the earlier file.
                    fam.SaveAs(saved, new SaveAsOptions { OverwriteExistingFile = true });
                    return saved;
                }
            }
            finally { fam.Close(false); }
        }

        // The enum member whose name occurs in the classification of the model's system type of
        // that name, or else in the name itself without spaces; `other` when none does.
        private T Classed<T>(string system, T other) where T : struct, Enum
        {
            // The system name is matched case-insensitively against the model's MEP system types.
            MEPSystemType? given = new FilteredElementCollector(Doc).OfClass(typeof(MEPSystemType)).Cast<MEPSystemType>()
                .FirstOrDefault(t => string.Equals(t.Name, system, StringComparison.OrdinalIgnoreCase));
            // Without a matching type, the raw name is used with spaces removed, e.g. "Supply Air"
            // becomes "SupplyAir".
            string text = given?.SystemClassification.ToString() ?? system.Replace(" ", "");
            // The first member in Enum.GetValues order whose name occurs in the text wins. So a
            // shorter member name contained in a longer one can match first; with no match,
            // `other` is returned.
            return Enum.GetValues(typeof(T)).Cast<T>().Where(t => text.IndexOf(t.ToString(), StringComparison.OrdinalIgnoreCase) >= 0).DefaultIfEmpty(other).First();
        }
    }
}
