/*
 * Reads and writes a drawing's DBMOD value, either through the DBMOD system variable or through
 * two functions exported by the resident acdb module. The exports are bound once, lazily, and
 * reused by every call. Read returns the system variable for the active document. For any other
 * document it calls the native getter, but only after one cross-check on the active drawing has
 * found that the getter agrees with the system variable. Restore and Clear write through the
 * native setter and do nothing when the exports could not be bound.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Ixtavex.Core;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixtavex.Civil3d;

public static class Dbmod
{
    /// <summary>
    /// Both delegates take the unmanaged database pointer and return an int, matching the exported
    /// functions they wrap.
    /// </summary>
    private delegate int GetDbmod(IntPtr db);
    private delegate int SetDbmod(IntPtr db, int value);

    private const string Module = @"^acdb\d+\.dll$";
    private const string Get = "?acdbGetDbmod@@YAHPEAVAcDbDatabase@@@Z";
    private const string Set = "?acdbSetDbmod@@YAHPEAVAcDbDatabase@@H@Z";

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryW(string path);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Load runs at most once; a null result is cached as well, so a failed lookup is never
    /// retried.
    /// </summary>
    private static readonly Lazy<(GetDbmod get, SetDbmod set)?> Native = new(Load);

    /// <summary>
    /// Null until the cross-check in Read runs, then fixed for the rest of the session.
    /// </summary>
    private static bool? _trusted;

    private static (GetDbmod get, SetDbmod set)? Load()
    {
        // The DLL is not loaded anew: LoadLibrary hands back the module already resident, the only place it exists.
        try
        {
            // First throws if no module name matches; the catch below turns that into a null
            // result.
            var dll = Process.GetCurrentProcess().Modules.Cast<ProcessModule>()
                .First(m => Regex.IsMatch(m.ModuleName, Module, RegexOptions.IgnoreCase)).FileName;
            var library = LoadLibrary(dll);
            return (Marshal.GetDelegateForFunctionPointer<GetDbmod>(GetExport(library, Get)),
                    Marshal.GetDelegateForFunctionPointer<SetDbmod>(GetExport(library, Set)));
        }
        catch (Exception e)
        {
            PluginLog.Error("acdbGetDbmod/acdbSetDbmod not found; DBMOD is read from the current drawing only", e);
            return null;
        }
    }

    private static IntPtr LoadLibrary(string path)
    {
        var handle = LoadLibraryW(path);
        // Throwing here, and in GetExport, routes a zero result into Load's catch.
        if (handle == IntPtr.Zero) throw new DllNotFoundException(path);
        return handle;
    }

    private static IntPtr GetExport(IntPtr module, string name)
    {
        var pointer = GetProcAddress(module, name);
        if (pointer == IntPtr.Zero) throw new EntryPointNotFoundException(name);
        return pointer;
    }

    /// <summary>
    /// The system variable reflects only the active document.
    /// </summary>
    public static int Current() =>
        Convert.ToInt32(Acad.GetSystemVariable("DBMOD"));

    public static int? Read(Document doc)
    {
        var active = Acad.DocumentManager.MdiActiveDocument;
        int? current = null;
        if (active != null)
        {
            // A failure leaves current null, which skips the cross-check and the shortcut below.
            try { current = Current(); } catch { }
            // The check waits until a masked bit is set, so a zero value cannot pass it trivially;
            // e.g. DBMOD 1 with native 3 gives 1 == 1, agreement.
            if (current.HasValue && _trusted is null && (current.Value & 5) != 0 &&
                Native.Value is var v && v != null)
            {
                _trusted = (v.Value.get(active.Database.UnmanagedObject) & 5) == (current.Value & 5);
                PluginLog.Info("acdbGetDbmod " + (_trusted.Value ? "agrees" : "disagrees") + " with DBMOD: " +
                               (_trusted.Value ? "read" : "never read") + " for drawings that are not current");
            }
        }
        // The active document always uses the system variable, even when native access exists.
        if (ReferenceEquals(doc, active) && current.HasValue) return current;

        // Yields null when the check has not run, failed, or the exports are missing.
        return _trusted is true && Native.Value is var native && native != null
            ? native.Value.get(doc.Database.UnmanagedObject)
            : null;
    }

    public static void Clear(Database db) => Restore(db, 0);

    public static void Restore(Database db, int value)
    {
        try
        {
            // Unlike Read, this does not consult _trusted; exceptions are logged, not rethrown.
            if (Native.Value is var v && v != null) v.Value.set(db.UnmanagedObject, value);
        }
        catch (Exception e) { PluginLog.Error("acdbSetDbmod failed", e); }
    }
}
