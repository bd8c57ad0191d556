using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Ixtavex.Core;

namespace Ixtavex.Revit;

/// <summary>Maps JSON-RPC methods onto Revit work.</summary>
/// <remarks>Every method that reads or writes the model marshals onto Revit's main thread.</remarks>
public static class CommandDispatcher
{
    private const string Busy = "A background process is already running in this document.";
    private static readonly string[] Usings = ["System", "System.Linq", "System.Collections.Generic", "System.Text",
        "Autodesk.Revit.DB", "Autodesk.Revit.DB.Architecture", "Autodesk.Revit.DB.Structure",
        "Autodesk.Revit.DB.Mechanical", "Autodesk.Revit.DB.Plumbing", "Autodesk.Revit.DB.Electrical",
        "Autodesk.Revit.UI", "Autodesk.Revit.ApplicationServices"];
    /// <summary>
    /// A single executor serves every executeCode call, using the fixed namespace imports above.
    /// </summary>
    private static readonly RoslynExecutor Roslyn = new(typeof(ScriptContext), Usings, "REVIT");
    private static readonly TimeSpan BusyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Built-in category ids whose dependents are never reported as taken down.</summary>
    private static readonly HashSet<int> LeftOutCategoryIds = [-2009012, -2009006, -2000536, -2000301, -2000278];

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>Dispatches by method name; throws JsonRpcDispatchException(REVIT.INVALID_INPUT) for unknown methods.</summary>
    public static async Task<object> DispatchAsync(string method, JsonObject parameters, CancellationToken cancellationToken) =>
        method switch
        {
            "executeCode" => await ExecuteCodeAsync(parameters, cancellationToken),
            "getRevitHealth" => await GetHealthAsync(),
            "captureView" => await CaptureViewAsync(parameters),
            "exportSheetPdf" => await ExportSheetPdfAsync(parameters),
            "openDocument" => await OpenAsync(parameters),
            "newProject" => await NewProjectAsync(parameters),
            "saveDocument" => await SaveAsync(parameters),
            "closeDocument" => await CloseAsync(parameters),
            "modelCheck" => await RevitExecution.OnMainThread<object>(ui =>
            {
                string? path = PluginRuntime.GetOptionalString(parameters, "path");
                // When a path is given, that document is opened before the model check and becomes
                // the one checked.
                if (path is not null) DocumentSession.Open(ui, Path.GetFullPath(path), false, null, null);
                // A local copy of a workshared model is reloaded from central first, so the check
                // sees the latest state.
                if (DocumentSession.IsLocal(DocumentSession.Require()))
                    WorksetGuard.Unguarded(() => DocumentSession.Require().ReloadLatest(new ReloadLatestOptions()));
                DocumentSession.Bind(ui, parameters);
                Autodesk.Revit.DB.Document doc = DocumentSession.Require();
                // Every "against" path must already be open. The first one that is not aborts the
                // check with REVIT.NOT_OPEN.
                IEnumerable<string> against = parameters?["against"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [];
                return ModelCheck.Run(doc, against.Select(p => DocumentSession.Find(ui, Path.GetFullPath(p))
                    ?? throw new JsonRpcDispatchException("REVIT.NOT_OPEN", p + " is not open in this Revit.")).ToList(), parameters);
            }),
            "reloadLinks" => await RevitExecution.OnMainThread(ui =>
            {
                DocumentSession.Bind(ui, parameters);
                return DocumentSession.ReloadLinks();
            }),
            "query" => await RevitExecution.OnMainThread(ui =>
            {
                DocumentSession.Bind(ui, parameters);
                return Query.Run(DocumentSession.Require(), parameters);
            }),
            "place" => await Stoppable((ui, _) => Place.Run(ui, parameters)),
            "print" => await Stoppable((ui, _) => Print.Run(ui, parameters)),
            "drawings" => await RevitExecution.OnMainThread(ui => Print.Drawings(ui, parameters)),
            "dependents" => await RevitExecution.OnMainThread(ui =>
            {
                DocumentSession.Bind(ui, parameters);
                Autodesk.Revit.DB.Document doc = DocumentSession.Require();
                IEnumerable<string> asked = parameters?["ids"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [];
                // Duplicate ids are answered once. Ids that match no element are left out of the
                // dictionary rather than raising an error.
                return asked.Distinct().Where(u => doc.GetElement(u) is not null)
                    .ToDictionary(u => u, u => TakenDown(doc.GetElement(u)!).Select(e => e.UniqueId).ToList());
            }),
            "tagView" => await Stoppable((ui, cancel) => TagView.Run(ui, parameters, cancel), cancellationToken),
            "sheets" => await Stoppable((ui, _) => Sheets.Run(ui, parameters)),
            "isModified" => await RevitExecution.OnMainThread<object>(ui => new
            {
                modified = DocumentSession.Find(ui, Path.GetFullPath(PluginRuntime.GetRequiredString(parameters, "path")))?.IsModified ?? false,
            }),
            "postCommand" => await PostCommandAsync(PluginRuntime.GetRequiredString(parameters, "command")),
            "describeType" => TypeDescriber.Describe(PluginRuntime.GetRequiredString(parameters, "type"),
                PluginRuntime.GetOptionalString(parameters, "filter")),
            _ => throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"Unknown method '{method}'. " +
                "Available: executeCode, getRevitHealth, captureView, exportSheetPdf, openDocument, newProject, " +
                "saveDocument, closeDocument, isModified, modelCheck, reloadLinks, query, place, dependents, tagView, sheets, print, drawings, postCommand, describeType"),
        };

    /// <summary><see cref="RevitExecution.OnMainThread"/> with the stop switch fit to it.</summary>
    private static Task<object> Stoppable(Func<UIApplication, CancellationToken, object?> run,
        CancellationToken cancel = default) =>
        RevitExecution.OnMainThread<object>(ui =>
        {
            // A cancellation between a change and its write-back would say "stayed put" while the move had landed.
            Landed.Begin();
            // An OperationCanceledException becomes REVIT.CANCELLED with the Landed line appended,
            // so the caller learns what had already been written.
            try { return RoslynExecutor.Stoppable(stop => run(ui, stop), cancel); }
            catch (OperationCanceledException) { throw new JsonRpcDispatchException("REVIT.CANCELLED",
                "Stopped before it ended.\n" + Landed.Line()); }
        });

    /// <summary>Runs a Revit ribbon command by name or id.</summary>
    /// <remarks>Synchronous ribbon commands finish in the Post call. A command that opens a
    /// dialog returns at once; its dialogs are driven, and an empty message to the main
    /// window wakes Revit's message loop.</remarks>
    private static Task<object> PostCommandAsync(string command) =>
        RevitExecution.OnMainThread<object>(ui =>
        {
            // Names of PostableCommand values are tried first, ignoring case. Anything else falls
            // through to a lookup by command id string.
            RevitCommandId? id = Enum.TryParse<PostableCommand>(command, ignoreCase: true, out PostableCommand postable)
                ? RevitCommandId.LookupPostableCommandId(postable)
                : null;
            id ??= RevitCommandId.LookupCommandId(command)
                ?? throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"No Revit command '{command}'. " +
                    $"Did you mean: {string.Join(", ", Suggestions.Nearest(command, Enum.GetNames(typeof(PostableCommand))))}?");
            ui.PostCommand(id);
            // Dialogs are driven after the post, because a command that opens a dialog returns
            // before its dialog is handled.
            Dialogs.Drive(command);
            // Message 0 is WM_NULL. It carries nothing, and only wakes the message loop so a
            // posted command is picked up.
            PostMessage(ui.MainWindowHandle, 0, 0, 0);
            return new { done = true };
        });

    private static Task<object> GetHealthAsync() =>
        RevitExecution.OnMainThread<object>(ui => new
        {
            host = "Revit",
            version = ui.Application.VersionNumber,
            port = PluginRuntime.Port,
            title = DocumentSession.Current?.Title,
            live = true,
        });

    private static Task<object> ExecuteCodeAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        string code = ScriptSandbox.Fence(PluginRuntime.GetRequiredString(parameters, "code"), parameters);
        double? timeoutS = PluginRuntime.GetOptionalDouble(parameters, "timeoutS");
        // A zero, negative or absent timeoutS means no timeout. For example, 0 and -5 both give
        // null, while 2.5 gives 2.5 seconds.
        TimeSpan? timeout = timeoutS is > 0 ? TimeSpan.FromSeconds(timeoutS.Value) : null;
        bool allowDeletes = PluginRuntime.GetOptionalBool(parameters, "allowDeletes") ?? false;
        bool trial = PluginRuntime.GetOptionalBool(parameters, "trial") ?? false;
        // Prepare runs before marshalling, on the calling thread, so the main thread only has to
        // execute.
        Roslyn.Prepare(code);
        return RevitExecution.OnMainThread<object>(ui =>
        {
            // Change the target document first so code touching the active document reaches the
            // binding before it runs.
            DocumentSession.Bind(ui, parameters);

            // Per-run state is reset here, before any user code runs, so that changes, additions,
            // dialogs, failures and the sync flag describe only this call. This must happen after
            // Bind and before the trial group starts.
            DocumentSession.Changed.Clear();
            DocumentSession.Added.Clear();
            Landed.Begin();
            DocumentSession.Dialogs.Clear();
            DocumentSession.SyncRefused = false;
            Failures.Begin();
            // Deletes are allowed only for this run. The finally block always resets the flag to
            // false, even when the code throws.
            Failures.AllowDeletes = allowDeletes;
            Failures.RolledBackForDelete = false;
            ScriptContext.Running = true;
            // This stays null when trial is false. The finally block relies on the
            // null-conditional calls to skip the rollback.
            TransactionGroup? trial_group = null;
            try
            {
                // A trial group rolls back what it never committed. Revit ignores a rollback that crosses a
                // committed transaction, so the group has to wrap the code's own transactions.
                trial_group = trial ? new TransactionGroup(DocumentSession.Require(), "Ixtavex trial") : null;
                trial_group?.Start();
                object? result;
                try
                {
                    result = StayOnThread.Run(() => Roslyn.ExecuteAsync(code,
                        new ScriptContext { UIApp = ui }, cancellationToken, timeout));
                }
                catch (JsonRpcDispatchException code_error)
                {
                    // Edit scopes left open by failed code are cancelled before the error is
                    // reported. Their description is prefixed to the message.
                    string also = ScriptContext.CancelOpenEditScopes();
                    // A trial is rolled back, so what landed is not reported for it.
                    also += trial ? "" : "\n" + Landed.Line();
                    // A rollback refused for deleting elements is reported as such; the code's own error would hide why.
                    if (Failures.RolledBackForDelete)
                    {
                        throw new JsonRpcDispatchException("REVIT.ROLLED_BACK", code_error.Message +
                            " Revit's only fix would delete elements, so nothing was committed: " +
                            string.Join("; ", Failures.Seen.Select(f => f.ToString())) +
                            ". Report this to the engineer; rerun with allowDeletes only on the engineer's yes." + also);
                    }
                    // When there is nothing to append, the original exception is rethrown
                    // unchanged, so it keeps its stack and code.
                    if (also == "") throw;
                    // Keep the error's code: a cursor pick the engineer abandoned is CANCELLED, and getting
                    // the code wrong flips "the tool aborted" into "the tool crashed" on the AI's side.
                    throw new JsonRpcDispatchException(code_error.Code, code_error.Message + also);
                }

                // A refused sync ran zero lines; the message crossing the wire must say that in words.
                if (DocumentSession.SyncRefused) result = "refused: Ixtavex syncs only when the engineer says so";

                // An edit scope still open when the code ended is a window the engineer would
                // not otherwise find; say what was cancelled.
                string? abandoned = ScriptContext.CancelOpenEditScopes();
                // An abandoned edit scope is reported as a failure, so it forces the wrapped
                // result shape below.
                if (!string.IsNullOrEmpty(abandoned))
                    Failures.Seen.Add(new { problems = abandoned.Trim(), fix = "cancelled" });

                // Failures and dialogs ride along with the result whenever there are any.
                object answer = Failures.Seen.Count == 0 && DocumentSession.Dialogs.Count == 0 ? result
                    : new { result, problems = Failures.Seen.ToList(), dialogs = DocumentSession.Dialogs.ToList() };

                // Element ids of added elements are returned only when the caller asked with
                // made=true and this is not a trial. Ids that no longer resolve to an element are
                // dropped by OfType<string>.
                List<string> made = trial || PluginRuntime.GetOptionalBool(parameters, "made") != true
                    ? new() : DocumentSession.Added.Select(id => DocumentSession.Current?.GetElement(id)?.UniqueId).OfType<string>().ToList();
                // With no made ids, the plain result, or the wrapped result with problems, is
                // returned. Otherwise the result is nested under "result" beside "ixtavexMade".
                return made.Count == 0 ? answer
                    : new Dictionary<string, object> { ["result"] = answer, ["ixtavexMade"] = made };
            }
            finally
            {
                // HasStarted guards the case where the group was created but Start threw. Rolling
                // back an unstarted group would throw again inside finally.
                if (trial_group?.HasStarted() == true)
                {
                    trial_group.RollBack();
                    // Report what the run touched once the rollback has restored it.
                    if (DocumentSession.Current is { } doc)
                    {
                        List<ElementId> kept = Landed.Touched(doc);
                        Answers.Changed(doc, [], kept, kept);
                    }
                    // A trial changed nothing: what it brought in is gone with the rollback.
                    DocumentSession.Changed.Clear();
                }
                trial_group?.Dispose();
                ScriptContext.Running = false;
                Failures.AllowDeletes = false;
                // This runs after a trial has cleared Changed, so after a trial the camera has
                // nothing to follow. A camera failure is logged and never replaces the call's
                // result or error.
                try { Camera.Follow(ui, DocumentSession.Changed); }
                catch (Exception e) { PluginLog.Error("camera follow failed", e); }
            }
        });
    }

    private static Task<object> OpenAsync(JsonObject parameters)
    {
        string path = PluginRuntime.GetRequiredString(parameters, "path");
        string full = Path.GetFullPath(path);
        return RevitExecution.OnMainThread<object>(ui =>
        {
            // A missing file is an input error unless a central is given or the document is already open.
            if (!File.Exists(path) && PluginRuntime.GetOptionalString(parameters, "central") is null && DocumentSession.Find(ui, full) is null)
                throw new JsonRpcDispatchException("REVIT.INVALID_INPUT", $"File not found: {path}");
            Autodesk.Revit.DB.Document doc = DocumentSession.Open(ui, full,
                PluginRuntime.GetOptionalBool(parameters, "look") ?? false,
                PluginRuntime.GetOptionalString(parameters, "central"),
                parameters?["worksets"]?.AsArray());
            // "look" is true only when the opened document was recorded as a look document.
            return new { title = doc.Title, path = full, look = DocumentSession.Looks.Contains(full),
                behind = DocumentSession.Behind };
        });
    }

    private static Task<object> NewProjectAsync(JsonObject parameters)
    {
        string? template = PluginRuntime.GetOptionalString(parameters, "template");
        string path = Path.GetFullPath(PluginRuntime.GetRequiredString(parameters, "path"));
        return RevitExecution.OnMainThread<object>(ui =>
        {
            // A null or empty template falls back to the application's default project template.
            string source = string.IsNullOrEmpty(template) ? ui.Application.DefaultProjectTemplate : template;
            Autodesk.Revit.DB.Document doc = ui.Application.NewProjectDocument(source);
            // The document is closed without saving in finally. When SaveAs throws, nothing of the
            // new project stays open.
            try { doc.SaveAs(path); }
            // The new document is closed either way; only the saved file remains.
            finally { doc.Close(false); }
            return new { path };
        });
    }

    /// <summary>Saves a document: as central with worksets, by syncing, or in place.</summary>
    private static Task<object> SaveAsync(JsonObject parameters)
    {
        string path = Path.GetFullPath(PluginRuntime.GetRequiredString(parameters, "path"));
        return RevitExecution.OnMainThread<object>(ui =>
        {
            Autodesk.Revit.DB.Document? doc = DocumentSession.Find(ui, path);
            // A quiet save could write the project's own name over a project this engineer opened
            // rather than made, with no prior for the engineer to approve the new location against.
            if (doc is not null && doc.PathName == "")
                return new { title = doc.Title, path, look = false, error = $"{doc.Title} has never been saved; ask the engineer where to save it" };
            if (PluginRuntime.GetOptionalBool(parameters, "central") == true)
                return SaveCentral(doc ?? DocumentSession.Require(), path,
                    parameters?["worksets"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [],
                    parameters?["categories"]?.AsObject().ToDictionary(p => p.Key, p => p.Value!.GetValue<string>())
                        ?? new Dictionary<string, string>());
            // Syncing a detached document needs a central path the RPC does not have; the engineer
            // who saved it can sync it instead, which is the same workshared save either way.
            if (PluginRuntime.GetOptionalBool(parameters, "sync") == true && doc is not null
                && DocumentSession.IsLocal(doc) && !DocumentSession.Looks.Contains(path))
                return DocumentSession.Sync(doc, PluginRuntime.GetOptionalBool(parameters, "ours") == true);
            // A look document is never written back.
            bool modified = (doc?.IsModified ?? true) && !DocumentSession.Looks.Contains(path);
            // With no open document at the path, the current document is saved to that path. With
            // an open one, it is saved only when modified.
            if (doc is null) DocumentSession.SaveAs(path);
            else if (modified) doc.Save();
            return new { title = Path.GetFileName(path), path, look = DocumentSession.Looks.Contains(path) };
        });
    }

    /// <summary>Makes a file central: declared worksets, categories sorted into them, then saved again and released.</summary>
    private static object SaveCentral(Autodesk.Revit.DB.Document doc, string path, IEnumerable<string> worksets,
        Dictionary<string, string> categories)
    {
        // Worksharing must be enabled before saving as central. An already workshared document is
        // left as it is.
        if (!doc.IsWorkshared) doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
        // overwrite: a save over a copy of the same central file must take it.
        var options = new SaveAsOptions { OverwriteExistingFile = true };
        // Every workset is set to open by default, so later openings of the central see all the
        // worksets.
        options.SetWorksharingOptions(new WorksharingSaveAsOptions
        {
            SaveAsCentral = true,
            OpenWorksetsDefault = SimpleWorksetConfiguration.AllWorksets,
        });
        doc.SaveAs(path, options);

        int moved = 0;
        bool settled;
        using (var move = new Transaction(doc, "Ixtavex worksets"))
        {
            move.Start();
            // Names are merged without regard to case and created only when still unused. "Walls"
            // and "walls" yield one workset.
            foreach (string name in worksets.Concat(categories.Values).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => WorksetTable.IsWorksetNameUnique(doc, n)))
                Workset.Create(doc, name);
            // The map ignores case so it matches how names were deduplicated above. Every category
            // target was created or already existed, so the indexer finds it.
            var id_of = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                .ToDictionary(w => w.Name, w => w.Id.IntegerValue, StringComparer.OrdinalIgnoreCase);
            // Move each element of a named category onto its workset.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                if (e.Category is { } cat && categories.TryGetValue(cat.Name, out string? ws)
                    && e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) is { IsReadOnly: false } p
                    && p.AsInteger() != id_of[ws])
                    moved += p.Set(id_of[ws]) ? 1 : 0;
            // When the commit fails, moved is reported as 0. The flag says whether the workset
            // changes settled.
            settled = move.Commit() == TransactionStatus.Committed;
        }
        // A second central save is required so the workset creation and moves reach the central
        // file.
        doc.SaveAs(path, options);
        // Ownership of elements and worksets taken by this save is released, so other users can
        // edit.
        WorksharingUtils.RelinquishOwnership(doc, new RelinquishOptions(true), new TransactWithCentralOptions());
        return new { title = Path.GetFileName(path), path, central = true,
            location = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()),
            worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name).ToList(),
            moved = settled ? moved : 0, workset_changes_kept = settled };
    }

    private static Task<object> CloseAsync(JsonObject parameters)
    {
        string path = Path.GetFullPath(PluginRuntime.GetRequiredString(parameters, "path"));
        return RevitExecution.OnMainThread<object>(ui =>
        {
            DocumentSession.Close(ui, path);
            return new { path };
        });
    }

    private static Task<object> CaptureViewAsync(JsonObject parameters)
    {
        string? wanted = PluginRuntime.GetOptionalString(parameters, "view");
        return RevitExecution.OnMainThread<object>(ui =>
        {
            DocumentSession.Bind(ui, parameters);
            Autodesk.Revit.DB.Document doc = DocumentSession.Require();
            View view = wanted is null ? Default(doc) : new ScriptContext { UIApp = ui }.FindView(wanted);
            // A fresh GUID in the stem keeps concurrent captures from picking up each other's
            // files in the shared temp folder.
            string stem = Path.Combine(Path.GetTempPath(), $"ixtavex-{Guid.NewGuid():N}");
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = stem,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                PixelSize = 1600,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
            };
            // Only the chosen view is exported, fitted horizontally at 1600 pixels.
            options.SetViewsAndSheets([view.Id]);
            doc.ExportImage(options);
            // Revit may add suffixes to the stem, so the first matching file is taken.
            string? file = Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(stem) + "*.png").FirstOrDefault();
            if (file is null) throw new JsonRpcDispatchException("REVIT.EXPORT_FAILED",
                $"Revit wrote no image for view '{view.Name}'.");
            byte[] bytes = File.ReadAllBytes(file);
            // The temp image is deleted once its bytes are in memory. Only the base64 copy
            // survives.
            File.Delete(file);
            return new
            {
                format = "png",
                width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)),
                height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)),
                view = doc.Title + " - " + view.Name,
                data = Convert.ToBase64String(bytes),
            };
        });
    }

    /// <summary>Prints one sheet, or several into one PDF; no printer install or print-manager pass.</summary>
    private static async Task<object> ExportSheetPdfAsync(JsonObject parameters)
    {
        // A "sheets" array that names any takes precedence. Without it, a single required "sheet" is used.
        List<string> numbers = parameters?["sheets"]?.AsArray().Select(n => n!.GetValue<string>()).ToList() is { Count: > 0 } listed
            ? listed : [PluginRuntime.GetRequiredString(parameters, "sheet")];
        string folder = PluginRuntime.GetRequiredString(parameters, "out");
        string? label = PluginRuntime.GetOptionalString(parameters, "name");
        // A blank name falls back to "sheet-{number}", so sheet A101 becomes "sheet-A101.pdf".
        if (string.IsNullOrWhiteSpace(label)) label = "sheet-{number}";
        // A trailing .pdf is dropped; the exporter adds its own.
        if (label.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) label = label[..^4];
        // A busy document must not fail the export; retry until the timeout, then fail the same way.
        DateTime give_up = DateTime.UtcNow + BusyTimeout;
        while (true)
        {
            try { return await Export(parameters, numbers, folder, label); }
            // Only the busy hold is worth the wait; anything else is an answer, not a queue.
            catch (Exception e) when (e.Message == Busy && DateTime.UtcNow < give_up)
            { await Task.Delay(TimeSpan.FromSeconds(1)); }
        }
    }

    /// <summary>Fills in the file name pattern for a sheet.</summary>
    private static string Stem(string pattern, ViewSheet sheet) =>
        // Revit rejects path separators in the name, so sanitise the filled-in result.
        string.Join("_", pattern
            .Replace("{number}", sheet.SheetNumber).Replace("{title}", sheet.Name)
            .Split(Path.GetInvalidFileNameChars()));

    private static Task<object> Export(JsonObject? parameters, List<string> numbers, string folder, string pattern) =>
        RevitExecution.OnMainThread<object>(ui =>
        {
            DocumentSession.Bind(ui, parameters);
            Autodesk.Revit.DB.Document doc = DocumentSession.Require();
            var ctx = new ScriptContext { UIApp = ui };
            List<ViewSheet> sheets = numbers.Select(ctx.FindSheet).ToList();
            // The first sheet names the combined file and supplies the number and title returned.
            ViewSheet sheet = sheets[0];
            string asked = string.Join(", ", numbers);
            string stem = Stem(pattern, sheet);
            // Keep only the dialogs this export raises.
            DocumentSession.Dialogs.Clear();
            Directory.CreateDirectory(folder);
            // Combine puts all requested sheets into one PDF named after the stem. StopOnError
            // makes any sheet error fail the whole export.
            bool ok = doc.Export(folder, sheets.Select(x => x.Id).ToList(), new PDFExportOptions
            {
                Combine = true,
                FileName = stem,
                PaperFormat = ExportPaperFormat.Default,
                HideCropBoundaries = true,
                HideScopeBoxes = true,
                StopOnError = true,
            });
            if (!ok) throw new JsonRpcDispatchException("REVIT.EXPORT_FAILED", $"Revit could not export sheet '{asked}'.");
            // The export's own success flag is not taken on trust. The expected file must exist at
            // folder/stem.pdf.
            string written = Path.Combine(folder, stem + ".pdf");
            if (!File.Exists(written)) throw new JsonRpcDispatchException("REVIT.EXPORT_FAILED",
                $"Revit wrote no PDF for sheet '{asked}'.");
            return new { path = written, number = sheet.SheetNumber, title = sheet.Name,
                dialogs = DocumentSession.Dialogs.ToList() };
        });

    private static Autodesk.Revit.DB.View Default(Autodesk.Revit.DB.Document doc) =>
        Views<View3D>(doc).FirstOrDefault<View>()
            ?? Views<ViewPlan>(doc).FirstOrDefault()
            ?? throw new JsonRpcDispatchException("REVIT.NO_VIEW", "This model has no 3D or plan view to capture.");

    private static IEnumerable<T> Views<T>(Autodesk.Revit.DB.Document doc) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(v => !v.IsTemplate);

    /// <summary>The dependents that deleting this element would take down with it, less sketches, types, linings,
    /// sub-components, its own drawing parts, centre lines, a few annotation categories, and whatever is already
    /// reported as part of it.</summary>
    internal static IEnumerable<Element> TakenDown(Element of) =>
        of.GetDependentElements(null).Select(id => of.Document.GetElement(id)).Where(e =>
        {
            // -2000045 is a built-in category id.
            if (e is null || e.Category is null || e is Sketch || e is ElementType || e is InsulationLiningBase
                || e.UniqueId == of.UniqueId || e.Category.Id.IntegerValue == -2000045) return false;
            // A nested component belongs to its parent instance.
            if ((e as FamilyInstance)?.SuperComponent is not null || Query.Parts.Contains(e.Category.BuiltInCategory)) return false;
            // -2000530 is a built-in category id.
            if (Print.OwnPart(of, e) || e.Category.Id.IntegerValue == -2000530) return false;
            // Every built-in category whose name ends in CenterLine is excluded, whatever its
            // element type.
            if (e.Category.BuiltInCategory.ToString().EndsWith("CenterLine")) return false;
            // Membership is checked by the category's integer id.
            if (LeftOutCategoryIds.Contains(e.Category.Id.IntegerValue)) return false;
            // What is already reported as part of this element is not named again.
            return Print.Said(e) is not { } said || !said.TryGetValue("partOf", out object? host) || host as string != of.UniqueId;
        });
}
