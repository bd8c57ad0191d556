using Autodesk.Revit.DB;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// Settles failures during scripted edits: warnings are deleted or reported, errors resolved,
/// and a transaction whose only fix deletes elements, or that has no fix, is rolled back.
public sealed class Failures : IFailuresPreprocessor
{
    public static bool AllowDeletes;
    public static bool RolledBackForDelete;

    /// What was seen and how it was settled.
    public static readonly List<object> Seen = new();
    /// Elements named by failures that are not warnings.
    public static readonly List<ElementId> Failing = new();
    static HashSet<string> before = new();

    /// Records the warnings already in the document, so only new ones are reported.
    public static void Begin() { Seen.Clear(); Failing.Clear(); before = [.. DocumentSession.Require().GetWarnings().Select(w => Key(w.GetDescriptionText(), w.GetFailingElements()))]; }
    /// <summary>
    /// Ids are sorted so the same warning on the same elements gives the same key whatever order
    /// they come in.
    /// </summary>
    static string Key(string text, ICollection<ElementId> ids) => text + "|" + string.Join(",", ids.Select(Query.Id).OrderBy(i => i));

    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (var failure in accessor.GetFailureMessages())
        {
            var text = failure.GetDescriptionText();
            var elements = string.Join(", ", failure.GetFailingElementIds());
            var message = elements == "" ? text : $"{text} (elements {elements})";
            PluginLog.Info($"failure {failure.GetSeverity()} {message}");
            if (failure.GetSeverity() != FailureSeverity.Warning) Failing.AddRange(failure.GetFailingElementIds());
            // Warnings with resolutions are always deleted and recorded, even ones that existed
            // before; only warnings without resolutions are compared with the earlier set.
            if (failure.GetSeverity() == FailureSeverity.Warning && failure.HasResolutions())
            {
                Seen.Add(new { text, elements, fix = "answered OK: elements kept" });
                accessor.DeleteWarning(failure);
            }
            else if (failure.GetSeverity() != FailureSeverity.Warning || !before.Contains(Key(text, failure.GetFailingElementIds())))
            {
                if (failure.GetSeverity() == FailureSeverity.Warning) Seen.Add(new { text, elements });
                else if (failure.HasResolutions())
                {
                    // Where both are offered, fixing is chosen over deleting, so rollback happens
                    // only when deletion is the sole fix.
                    if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements && failure.HasResolutionOfType(FailureResolutionType.FixElements))
                        failure.SetCurrentResolutionType(FailureResolutionType.FixElements); //  fix the elements rather than delete them
                    if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements && !AllowDeletes)
                    {
                        Seen.Add(new { message, fix = "rolled back: the only fix offered deletes elements" });
                        RolledBackForDelete = true;
                        // One deleting fix rolls back the whole transaction, and failures after it
                        // are not looked at.
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                    Seen.Add(new { message, fix = $"resolved: {failure.GetCurrentResolutionType()}" });
                    accessor.ResolveFailure(failure);
                }
                else
                {
                    Seen.Add(new { message, fix = "rolled back: Revit offers no fix" });
                    // An error with no resolution cannot be settled here, so the transaction is
                    // rolled back instead of being left to a dialog.
                    return FailureProcessingResult.ProceedWithRollBack;
                }
            }
        }
        return FailureProcessingResult.Continue;
    }
}
