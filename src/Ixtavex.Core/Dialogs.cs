using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixtavex.Core;

/// <summary>
/// The program's own dialogs, read and driven through Win32 window messages.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Checked is null except for check-style buttons. Items and Selected are null except for lists
    /// and trees.
    /// </summary>
    public sealed record Control(long Hwnd, int Id, string Class, string Text, bool Enabled,
        int? Checked, string[]? Items, int? Selected);

    public sealed record Dialog(long Hwnd, string Title, string Class, int[] Rect, Control[] Controls);

    private static readonly int[] CheckBoxes = [2, 3, 4, 5, 6, 9];
    private static readonly TimeSpan MatchLimit = TimeSpan.FromMilliseconds(200);

    /// Each list control's count message, its item text message, its current selection
    /// message, its two select messages (by text, by index), and the style bits: drawn
    /// by its owner, and keeping its strings.
    private static readonly Dictionary<string, (uint Count, uint Item, uint Selection, uint Find, uint Pick, int OwnerDrawn, int HasStrings)> Lists = new()
    {
        ["ComboBox"] = (0x146, 0x148, 0x147, 0x14d, 0x14e, 0x30, 0x200),
        ["ListBox"] = (0x18B, 0x189, 0x188, 0x18C, 0x186, 0x30, 0x40),
    };

    public static bool Driving => _expiry is not null;
    /// <summary>
    /// These are the handles open when driving started. Open leaves them out until Done empties the
    /// set.
    /// </summary>
    private static HashSet<long> _before = [];

    private delegate bool EnumProc(nint hwnd, nint data);

    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetDlgCtrlID(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetParent(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);
    [DllImport("user32.dll")] private static extern int MapWindowPoints(nint from, nint to, nint points, int count);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessageTimeout(nint hwnd, uint message, nint wParam, string lParam, uint flags, uint ms, out nint result);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint SendMessageTimeout(nint hwnd, uint message, nint wParam, StringBuilder lParam, uint flags, uint ms, out nint result);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint hwnd, uint message, nint wParam, nint lParam, uint flags, uint ms, out nint result);

    // The standard edit and button messages every dialog answers, and those of the
    // common controls the dialogs this picks from are made of.
    private const uint WmSetText = 0x0C, WmCommand = 0x111, WmKeyDown = 0x100, WmKeyUp = 0x101,
        BmGetCheck = 0xF0, BmSetCheck = 0xF1, WmLButtonDown = 0x201, WmLButtonUp = 0x202,
        LvmGetItemCount = 0x1004, LvmGetNextItem = 0x100C, LvmSetItemState = 0x102B,
        LvmGetItemText = 0x1073,
        TvmGetItemRect = 0x1104, TvmEnsureVisible = 0x1114, HdmGetItemRect = 0x1207,
        TvmExpand = 0x1102, TvmGetNextItem = 0x110A, TvmSelectItem = 0x110B, TvmGetItem = 0x113E;
    private const int BnClicked = 0, SelChange = 1;
    private const int GwlStyle = -16;

    // A send gives up on a hung window, and waits five seconds at most.
    private const uint AbortIfHung = 0x0002;
    private const uint WaitMs = 5_000;

    private static IDisposable? _quiet;
    private static Timer? _expiry;

    /// Starts driving: dialogs already open are left out, quiet is kept while the
    /// program is owned, and it all ends by itself after ten minutes.
    public static void Drive(string why)
    {
        // A new drive is refused only while dialogs opened since the last one are still showing.
        // Open already leaves out those from before.
        if (Driving && Open().Length is not 0)
            throw new JsonRpcDispatchException(PluginRuntime.App + ".BUSY", "A dialog Ixtavex started is still open in this window: finish or cancel it first.");
        // Done clears the old snapshot first, so the new snapshot sees every open window.
        Done();
        _before = Open().Select(d => d.Hwnd).ToHashSet();
        _quiet = PluginRuntime.Owned ? Quiet.Scope(why) : null;
        // This is a one-shot timer: it calls Done once after ten minutes and never repeats.
        _expiry = new Timer(_ => Done(), null, TimeSpan.FromMinutes(10), Timeout.InfiniteTimeSpan);
    }

    public static void Done()
    {
        // The exchange lets the timer's callback and a direct call race, with each object disposed
        // only once.
        Interlocked.Exchange(ref _quiet, null)?.Dispose();
        Interlocked.Exchange(ref _expiry, null)?.Dispose();
        _before = [];
    }

    /// The titles of the open dialogs while one keeps the program's main window
    /// disabled, else null.
    public static string? Modal()
    {
        var main = Process.GetCurrentProcess().MainWindowHandle;
        // A main window that is disabled means a modal dialog is holding it.
        if (main == IntPtr.Zero || IsWindowEnabled(main)) return null;
        var titles = Open().Select(d => $"\"{d.Title}\"").ToArray();
        return titles.Length is not 0 ? string.Join(", ", titles) : null;
    }

    /// Dialogs: this process's visible windows with the standard dialog class, or a
    /// titled WPF or Windows Forms window, besides the main one and those open before.
    public static Dialog[] Open(string? title = null)
    {
        var us = (uint)Process.GetCurrentProcess().Id;
        var main = Process.GetCurrentProcess().MainWindowHandle;
        var found = new List<Dialog>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var owner);
            if (owner != us || hwnd == main || !IsWindowVisible(hwnd) || _before.Contains(hwnd)) return true;

            var cls = ClassOf(hwnd);
            var text = Text(hwnd);
            // The && binds tighter than ||. Standard dialogs count even without a title, while WPF
            // and Windows Forms windows count only with one.
            var ours = cls is "#32770" || text is not "" && (cls.StartsWith("HwndWrapper") || cls.StartsWith("WindowsForms"));
            // The title is a case-insensitive regex. A pattern running past 200 ms throws instead
            // of stalling the enumeration.
            if (ours && (title is null || Regex.IsMatch(text, title, RegexOptions.IgnoreCase, MatchLimit)))
            {
                GetWindowRect(hwnd, out var rect);
                found.Add(new Dialog(hwnd, text, cls, [rect.Left, rect.Top, rect.Right, rect.Bottom], Controls(hwnd)));
            }
            return true;
        }, IntPtr.Zero);
        return [.. found];
    }

    private static Control[] Controls(nint dialog)
    {
        var found = new List<Control>();
        EnumChildWindows(dialog, (hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd)) return true;
            var cls = ClassOf(hwnd);
            var style = GetWindowLong(hwnd, GwlStyle);
            // A list drawn by its owner without its strings has no text to read.
            var plain = !Lists.TryGetValue(cls, out var list) || (style & list.OwnerDrawn) is 0 || (style & list.HasStrings) is not 0;
            // The low four style bits hold the button's kind. Only the kinds listed in CheckBoxes
            // report a check state; other buttons get null.
            var checkState = cls is "Button" && CheckBoxes.Contains(style & 15) ? (int?)(int)Send(hwnd, BmGetCheck) : null;
            var items = cls switch
            {
                "SysListView32" => Enumerable.Range(0, (int)Send(hwnd, LvmGetItemCount)).Select(i => RowOf(hwnd, i)),
                "SysTreeView32" => Branch(hwnd, IntPtr.Zero, ""),
                _ when Lists.ContainsKey(cls) => Enumerable.Range(0, (int)Send(hwnd, list.Count))
                    .Select(i => plain ? ItemOf(hwnd, list.Item, i) : ""),
                _ => null,
            };
            // Starting from -1 with flag 2 gives the first selected row, or -1 when no row is
            // selected.
            int? selected = cls == "SysListView32" ? (int)Send(hwnd, LvmGetNextItem, -1, 2)
                : Lists.ContainsKey(cls) ? (int)Send(hwnd, list.Selection) : null;
            found.Add(new Control(hwnd, GetDlgCtrlID(hwnd), cls, plain ? Text(hwnd) : "", IsWindowEnabled(hwnd),
                checkState, items?.ToArray(), selected));
            return true;
        }, IntPtr.Zero);
        return [.. found];
    }

    /// Runs each action on the dialog in turn, then reads the dialogs open after.
    public static Dialog[] Act(long dialog, JsonArray actions)
    {
        Ours(dialog);
        foreach (var action in actions.Select(a => a!.AsObject()))
        {
            // Id 0, or no id at all, means the dialog window itself.
            var id = action["id"]?.GetValue<int>() ?? 0;
            // The control is looked up only when a click or key needs it.
            long Target() => id is not 0 ? Find(dialog, id) : dialog;
            // Within one action object, the steps run in this fixed order, whatever order the keys
            // were given in.
            if (action["set"] is { } text) SetText(dialog, id, text.GetValue<string>());
            if (action["select"] is { } item) Select(dialog, id, item);
            if (action["check"] is { } on) Check(dialog, id, on.GetValue<bool>());
            if (action["press"]?.GetValue<bool>() ?? false) Press(dialog, id);
            if (action["click"] is JsonArray at) Click(Target(), at[0]!.GetValue<int>(), at[1]!.GetValue<int>());
            if (action["key"] is { } key) Key(Target(), key.GetValue<int>());
            if (action["cell"] is JsonArray cell) Cell(dialog, id, cell[0]!, cell.Count > 1 ? cell[1]!.GetValue<int>() : 0);
        }
        // Posted clicks, keys and notifications are handled only when the dialog's thread reaches
        // them, so this pause gives them time to take effect before the dialogs are read again.
        Thread.Sleep(300);
        return Open();
    }

    private static nint Send(nint hwnd, uint message, nint wParam = default, nint lParam = default)
    {
        SendMessageTimeout(hwnd, message, wParam, lParam, AbortIfHung, WaitMs, out var result);
        return result;
    }

    /// A list or combo box item's text, sized by the length message that follows the
    /// text message.
    private static string ItemOf(nint list, uint message, int index)
    {
        // The length message is always the text message plus one, for both list classes. The extra
        // character is room for the terminator, so an item 7 long gets an 8 character buffer.
        var text = new StringBuilder((int)Send(list, message + 1, index) + 1);
        SendMessageTimeout(list, message, index, text, AbortIfHung, WaitMs, out _);
        return text.ToString();
    }

    /// A list row's first column text.
    private static string RowOf(nint rows, int index) =>
        Ask(rows, LvmGetItemText, index, _ => { });

    private static string NodeText(nint tree, nint node) =>
        Ask(tree, TvmGetItem, 0, item =>
        {
            // The offsets assume 64-bit pointers. The item handle sits at 8 here, and Ask puts the
            // text pointer at 24 and its length at 32, the same places a list row's item uses.
            Marshal.WriteInt32(item, 0, 0x11); // TVIF_TEXT | TVIF_HANDLE
            Marshal.WriteIntPtr(item, 8, node);
        }).Trim();

    /// Sends a message with an item struct that points at a 512 character text
    /// buffer, and reads the text back.
    private static string Ask(nint control, uint message, nint wParam, Action<nint> fill)
    {
        var item = Marshal.AllocHGlobal(96);
        var text = Marshal.AllocHGlobal(1024);
        for (var i = 0; i < 96; i++) Marshal.WriteByte(item, i, 0);
        fill(item);
        Marshal.WriteIntPtr(item, 24, text);
        // The length is counted in characters: 512 characters fill the 1024 bytes allocated.
        Marshal.WriteInt32(item, 32, 512);
        // The buffer starts as an empty string, so a control that answers without writing reads
        // back as "".
        Marshal.WriteInt16(text, 0, 0);
        var said = Answered(control, message, wParam, item) ? Marshal.PtrToStringUni(text)! : "";
        Marshal.FreeHGlobal(item);
        Marshal.FreeHGlobal(text);
        return said;
    }

    private static IEnumerable<nint> Children(nint tree, nint node)
    {
        // TVGN_ROOT on no node gives the first root item, TVGN_CHILD a node's first
        // child; TVGN_NEXT walks on from there.
        var child = node == IntPtr.Zero ? Send(tree, TvmGetNextItem) : Send(tree, TvmGetNextItem, 4, node);
        while (child != IntPtr.Zero)
        {
            yield return child;
            child = Send(tree, TvmGetNextItem, 1, child);
        }
    }

    private static IEnumerable<string> Branch(nint tree, nint node, string prefix) =>
        Children(tree, node).SelectMany(child => Branch(tree, child, prefix + NodeText(tree, child) + "/").Prepend(prefix + NodeText(tree, child)));

    /// A tree row by its path, clicked at the middle of a header column, or near the
    /// row's left edge for column 0.
    public static void Cell(long dialog, int id, JsonNode path, int column)
    {
        var tree = Find(dialog, id);
        var node = Node(tree, id, path);
        // A cell past the edge is first brought into view: a click there is over nothing.
        Send(tree, TvmEnsureVisible, IntPtr.Zero, node);
        var rect = Marshal.AllocHGlobal(16);
        // The item handle goes into the rect's first field, because the message reads it from
        // there.
        Marshal.WriteIntPtr(rect, 0, node);
        // wParam 1 asks for the rect around the item's text only, not the whole row width.
        if (!Answered(tree, TvmGetItemRect, 1, rect))
        {
            Marshal.FreeHGlobal(rect);
            return;
        }
        // The vertical middle of the row, for example top 40 and bottom 56 give 48.
        var y = (Marshal.ReadInt32(rect, 4) + Marshal.ReadInt32(rect, 12)) / 2;
        var x = Marshal.ReadInt32(rect, 0) + 4;
        // The header is the control's own child, or else its sibling.
        var header = column is 0 ? (nint)0
            : FindWindowEx(tree, IntPtr.Zero, "SysHeader32", null) is var inside && inside != IntPtr.Zero
                ? inside : FindWindowEx(GetParent(tree), IntPtr.Zero, "SysHeader32", null);
        if (column is not 0)
        {
            var found = IntPtr.Zero;
            // A send that fails returns here. A header that answers writes a nonzero result into
            // found only when the column exists.
            if (header != IntPtr.Zero && SendMessageTimeout(header, HdmGetItemRect, column, rect, AbortIfHung, WaitMs, out found) == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(rect);
                return;
            }
            if (found == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(rect);
                throw new JsonRpcDispatchException(PluginRuntime.App + ".INVALID_INPUT",
                    $"Control {id} has no header column {column}: read its controls again.");
            }
            // The column's middle, mapped from the header into the control.
            Marshal.WriteInt32(rect, 0, (Marshal.ReadInt32(rect, 0) + Marshal.ReadInt32(rect, 8)) / 2);
            // Only the first point (left, top) is mapped, and left already holds the column's
            // middle.
            MapWindowPoints(header, tree, rect, 1);
            x = Marshal.ReadInt32(rect, 0);
        }
        Marshal.FreeHGlobal(rect);
        Click(tree, x, y);
    }

    /// A tree's node by its path, each level expanded on the way down.
    private static nint Node(nint tree, int id, JsonNode path)
    {
        var node = IntPtr.Zero;
        var parts = path.GetValue<string>().Split('/');
        for (var depth = 0; depth < parts.Length; depth++)
        {
            var name = parts[depth];
            // Code 2 expands the node, so its children exist before they are listed.
            if (node != IntPtr.Zero) Send(tree, TvmExpand, 2, node);
            node = Children(tree, node).FirstOrDefault(n => string.Equals(NodeText(tree, n), name, StringComparison.OrdinalIgnoreCase));
            if (node == IntPtr.Zero) throw Missing(id, path);
        }
        return node;
    }

    public static void Select(long dialog, int id, JsonNode item)
    {
        var control = Find(dialog, id);
        var cls = ClassOf(control);
        var index = item.GetValueKind() is JsonValueKind.Number ? item.GetValue<int>() : -1;
        if (cls == "SysTreeView32")
            Send(control, TvmSelectItem, 9, Node(control, id, item));
        else if (cls == "SysListView32")
        {
            // First clear the selection on every row, then select and focus the
            // picked one.
            var rows = Enumerable.Range(0, (int)Send(control, LvmGetItemCount)).Select(i => RowOf(control, i)).ToList();
            // A number picks by index. Text picks the first row whose first column starts with it,
            // ignoring case.
            if (index < 0) index = rows.FindIndex(row => row.StartsWith(item.GetValue<string>(), StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index >= rows.Count) throw Missing(id, item);
            var state = Marshal.AllocHGlobal(88);
            for (var i = 0; i < 88; i++) Marshal.WriteByte(state, i, 0);
            // The mask at 16 covers selected and focused. With the state at 12 still 0, sending to
            // row -1 clears both on every row.
            Marshal.WriteInt32(state, 16, 3); // LVIS_SELECTED | LVIS_FOCUSED
            if (!Answered(control, LvmSetItemState, -1, state))
            {
                Marshal.FreeHGlobal(state);
                return;
            }
            // Now the state at 12 sets both bits, on the picked row only.
            Marshal.WriteInt32(state, 12, 3);
            Answered(control, LvmSetItemState, index, state);
            Marshal.FreeHGlobal(state);
        }
        else if (Lists.TryGetValue(cls, out var list))
        {
            // Picked by its text or by its index, then the parent told as a user's
            // pick would; either answers -1 when there is no such item.
            nint picked;
            // The select-by-text message searches the whole list from index -1 and matches by
            // prefix, ignoring case.
            if (index < 0) SendMessageTimeout(control, list.Find, -1, item.GetValue<string>(), AbortIfHung, WaitMs, out picked);
            else SendMessageTimeout(control, list.Pick, index, IntPtr.Zero, AbortIfHung, WaitMs, out picked);
            if ((int)picked < 0) throw Missing(id, item);
            Notify(control, SelChange);
        }
        else throw new JsonRpcDispatchException(PluginRuntime.App + ".INVALID_INPUT",
            $"Control {id} is a {cls}: no items to pick.");
    }

    /// The check state is set, then the parent is told of a click, which setting the
    /// state does not send by itself.
    public static void Check(long dialog, int id, bool on)
    {
        var box = Find(dialog, id);
        // wParam 1 ticks the box and 0 clears it.
        SendMessageTimeout(box, BmSetCheck, on ? 1 : 0, 0, AbortIfHung, WaitMs, out _);
        Notify(box, BnClicked);
    }

    public static void Press(long dialog, int id) => Notify(Find(dialog, id), BnClicked);

    public static void SetText(long dialog, int id, string text) =>
        SendMessageTimeout(Find(dialog, id), WmSetText, IntPtr.Zero, text, AbortIfHung, WaitMs, out _);

    /// A window's own posted click: arrives in the window's order with all the rest
    /// of its input, unlike a message sent straight into its handler.
    public static void Click(long window, int x, int y)
    {
        // y goes in the high word and x in the low, for example x 10 and y 20 give 0x0014000A.
        // wParam 1 marks the left button as down.
        var at = (IntPtr)((y << 16) | (x & 0xFFFF));
        PostMessage((nint)window, WmLButtonDown, 1, at);
        PostMessage((nint)window, WmLButtonUp, 0, at);
    }

    /// A key the way a keyboard sends one, Escape to close one.
    public static void Key(long window, int virtualKey)
    {
        PostMessage((nint)window, WmKeyDown, virtualKey, 0);
        PostMessage((nint)window, WmKeyUp, virtualKey, 0);
    }

    private static void Ours(long hwnd)
    {
        // GetWindowThreadProcessId answers 0 for a handle that is no window. Such a handle passes
        // this check, and Find or IsWindow deals with it later.
        if (GetWindowThreadProcessId((nint)hwnd, out var owner) != 0 && owner != (uint)Process.GetCurrentProcess().Id)
            throw new JsonRpcDispatchException(PluginRuntime.App + ".INVALID_INPUT", $"Window {hwnd} is not this program's.");
    }

    private static nint Find(long dialog, int id)
    {
        var found = IntPtr.Zero;
        EnumChildWindows((nint)dialog, (hwnd, _) =>
        {
            // When several visible children share the id, the last one enumerated wins.
            if (GetDlgCtrlID(hwnd) == id && IsWindowVisible(hwnd)) found = hwnd;
            return true;
        }, IntPtr.Zero);
        return found != IntPtr.Zero ? found
            : throw new JsonRpcDispatchException(PluginRuntime.App + ".INVALID_INPUT", $"Dialog {dialog} has no control {id}: read its controls again.");
    }

    private static void Notify(nint control, int code) =>
        PostMessage(GetParent(control), WmCommand, (code << 16) | (GetDlgCtrlID(control) & 0xFFFF), control);

    private static bool Answered(nint hwnd, uint message, nint wParam, nint lParam) =>
        SendMessageTimeout(hwnd, message, wParam, lParam, AbortIfHung, WaitMs, out _) != IntPtr.Zero;

    private static JsonRpcDispatchException Missing(int id, JsonNode path) =>
        new(PluginRuntime.App + ".INVALID_INPUT", $"Control {id} has no item {path.ToJsonString()}: read its items again.");

    /// Waits until the given window closes, or with none given until a dialog with
    /// the title opens, at most for the limit; then reads the open dialogs.
    public static Dialog[] Wait(long? closing, string? title, TimeSpan limit)
    {
        if (closing is { } hwnd) Ours(hwnd);
        var wait = Stopwatch.StartNew();
        // A watched window ends the wait once it stops being a window. With none given, the wait
        // ends once a dialog matching the title appears. Either way it stops at the limit.
        while (wait.Elapsed < limit && (closing is not { } watched || IsWindow((nint)watched)) && (closing is long || Open(title).Length is 0))
            Thread.Sleep(100);
        return Open(title);
    }

    private static string ClassOf(nint hwnd)
    {
        var name = new StringBuilder(256);
        GetClassName(hwnd, name, 256);
        return name.ToString();
    }

    /// A window's or control's own caption.
    private static string Text(nint hwnd)
    {
        var text = new StringBuilder(512);
        GetWindowText(hwnd, text, 512);
        return text.ToString();
    }
}
