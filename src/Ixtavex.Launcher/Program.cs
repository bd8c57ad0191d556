/*
 * Launches the program named by IXTAVEX_CLAUDE as a child process. The child runs either under a
 * write-restricted token built from the launcher's own token, or under the launcher's token
 * unchanged when IXTAVEX_UNWALLED is 1. The child is created suspended, put into a kill-on-close
 * job, allowed to inherit only the standard handles, and then resumed; the launcher waits for it
 * and returns its exit code. When IXTAVEX_SERVER_PID names a live process, whichever of the child
 * and that process ends first decides the outcome. If the server ends first, the whole job is
 * terminated and 3 is returned.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using static Win;

var claude = Environment.GetEnvironmentVariable("IXTAVEX_CLAUDE");
var sid = Environment.GetEnvironmentVariable("IXTAVEX_CAP_SID");
// Only the exact string "1" turns on unwalled or box mode; any other value, or an unset variable,
// leaves the mode off.
var unwalled = Environment.GetEnvironmentVariable("IXTAVEX_UNWALLED") == "1";
var box = Environment.GetEnvironmentVariable("IXTAVEX_BOX") == "1";
// The capability SID may be missing only in unwalled mode, because only the restricted token and
// its default DACL use it; exit code 2 marks missing configuration.
if (string.IsNullOrEmpty(claude) || (string.IsNullOrEmpty(sid) && !unwalled)) {
    Console.Error.WriteLine("Ixtavex.Launcher: IXTAVEX_CLAUDE and IXTAVEX_CAP_SID must both be set");
    return 2;
}

// When a server process is named, the wall's job is terminated as soon as that
// server exits.
var server = IntPtr.Zero;
// A value that is absent or not an int leaves server at zero, so the final wait watches only the
// child.
if (int.TryParse(Environment.GetEnvironmentVariable("IXTAVEX_SERVER_PID"), out var serverPid)) {
    // 0x00100000 is the SYNCHRONIZE right, which is all that waiting on the handle needs.
    server = OpenProcess(0x00100000, false, serverPid);
    // A zero-timeout wait that returns 0 (WAIT_OBJECT_0) means the server has already exited.
    if (server == IntPtr.Zero || WaitForSingleObject(server, 0) == 0) {
        // Already gone or not openable: there is nothing left to guard.
        Console.Error.WriteLine($"Ixtavex.Launcher: server {serverPid} is gone");
        return 3;
    }
}

// Stays zero in unwalled mode, where CreateProcessW runs without a token.
var token = IntPtr.Zero;
if (!unwalled) {
    Check(OpenProcessToken(GetCurrentProcess(), 0xF01FF /* TOKEN_ALL_ACCESS */,
          out var parent), "OpenProcessToken");
    var logon = LogonSid(parent);
    // These are the restricting SIDs: the capability SID, the logon SID and Everyone (S-1-1-0).
    // With WRITE_RESTRICTED, they are checked only for write access, so the child can write only
    // where one of these three SIDs is granted write.
    var ids = new[] { Sid(sid), logon, Sid("S-1-1-0") }
                .Select(s => new SidAndAttributes { Sid = s }).ToArray();
    Check(CreateRestrictedToken(parent,
        LUA_TOKEN | DISABLE_MAX_PRIVILEGE | WRITE_RESTRICTED,
        0, IntPtr.Zero, 0, IntPtr.Zero, ids.Length, ids, out token), "CreateRestrictedToken");
    // Default DACL for objects the child creates: the capability SID, the logon SID
    // and Everyone get full access.
    Check(ConvertStringSecurityDescriptorToSecurityDescriptorW(
        $"D:(A;;GA;;;{sid})(A;;GA;;;{new SecurityIdentifier(logon).Value})(A;;GA;;;WD)",
        1, out var descriptor, IntPtr.Zero), "ConvertStringSecurityDescriptorToSecurityDescriptor");
    // newDacl points inside descriptor, so descriptor must stay allocated until
    // SetTokenInformation has copied the DACL into the token.
    Check(GetSecurityDescriptorDacl(descriptor, out var daclSet, out var newDacl, out var _), "GetSecurityDescriptorDacl");
    // TOKEN_DEFAULT_DACL is a single ACL pointer, so passing newDacl by ref with size IntPtr.Size
    // supplies the whole structure.
    Check(SetTokenInformation(token, TokenDefaultDacl, ref newDacl, IntPtr.Size), "SetTokenInformation(TokenDefaultDacl)");
}

// Every process in the job is killed when the job's last handle closes.
var job = CreateJobObjectW(IntPtr.Zero, null);
// The offsets follow the 64-bit layout: LimitFlags comes after two 8-byte time limits. Every other
// field stays zero, so no other limit is set.
var limits = new byte[144]; // BasicLimitInformation(64) + IoCounters(48) + four sizes; LimitFlags at offset 16
BitConverter.TryWriteBytes(limits.AsSpan(16), JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE);
Check(SetInformationJobObject(job, JobObjectExtendedLimitInformation, limits, limits.Length), "SetInformationJobObject");

// Only the standard handles are inherited, through an explicit handle list.
var startupInfo = new StartupInfoEx {
    info = new StartupInfo {
        cb = Marshal.SizeOf<StartupInfoEx>(),
        flags = 0x100, // STARTF_USESTDHANDLES
        stdIn = GetStdHandle(-10), stdOut = GetStdHandle(-11), stdErr = GetStdHandle(-12),
    },
};
// GetStdHandle yields zero or -1 for a missing stream, and both are dropped. Distinct keeps a
// handle shared by two streams, such as stdout and stderr on one console, only once.
var handles = new[] { startupInfo.info.stdIn, startupInfo.info.stdOut, startupInfo.info.stdErr }
    .Where(h => h != IntPtr.Zero && h != new IntPtr(-1)).Distinct().ToArray();
// Mask and flags 1 mean HANDLE_FLAG_INHERIT; handles in an inherit list must be inheritable.
foreach (var h in handles) SetHandleInformation(h, 1, 1);
var handleArray = Marshal.AllocHGlobal(handles.Length * IntPtr.Size);
Marshal.Copy(handles, 0, handleArray, handles.Length);
var size = IntPtr.Zero;
// Called with a null list, this only writes the required byte count into size, so its false result
// is expected and left unchecked.
InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
startupInfo.attributes = Marshal.AllocHGlobal(size);
Check(InitializeProcThreadAttributeList(startupInfo.attributes, 1, 0, ref size), "InitializeProcThreadAttributeList");
// The value is the unmanaged handle array and its size in bytes; for example, three handles on
// 64-bit give 24.
Check(UpdateProcThreadAttribute(startupInfo.attributes, 0, PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
    handleArray, handles.Length * IntPtr.Size, IntPtr.Zero, IntPtr.Zero), "UpdateProcThreadAttribute");

// The first token of the launcher's own command line, quoted or not, is cut off and replaced by
// the quoted IXTAVEX_CLAUDE path, so the remaining arguments pass through unchanged. For
// "\"C:\\L.exe\" -x y", argStart lands just after the closing quote and cmd becomes "\"<claude>\"
// -x y". An unquoted line with no space or tab gives -1 and no arguments.
var raw = Marshal.PtrToStringUni(GetCommandLineW())!;
var argStart = raw[0] == '"' ? raw.IndexOf('"', 1) + 1 : raw.IndexOfAny([' ', '\t']);
// A StringBuilder is used because CreateProcessW may write into the command-line buffer.
var cmd = new StringBuilder($"\"{claude}\"" + (argStart < 0 ? "" : raw[argStart..]));
// inherit is true so that the listed handles pass to the child. CREATE_SUSPENDED keeps the child
// from running until it belongs to the job.
var processOk = unwalled
    ? CreateProcessW(claude, cmd, IntPtr.Zero, IntPtr.Zero, true,
        EXTENDED_STARTUPINFO_PRESENT | CREATE_SUSPENDED, IntPtr.Zero, null, ref startupInfo, out var pi)
    : CreateProcessAsUserW(token, claude, cmd, IntPtr.Zero, IntPtr.Zero, true,
        EXTENDED_STARTUPINFO_PRESENT | CREATE_SUSPENDED, IntPtr.Zero, null, ref startupInfo, out pi);
Check(processOk, unwalled ? "CreateProcess" : "CreateProcessAsUser");
// Because the child joins the job before it is resumed, every process it starts is also in the
// job.
Check(AssignProcessToJobObject(job, pi.process), "AssignProcessToJobObject");
// From here the child runs; the 0xFFFFFFFF timeouts below mean INFINITE.
ResumeThread(pi.thread);
if (server == IntPtr.Zero) WaitForSingleObject(pi.process, 0xFFFFFFFF);
else if (WaitForMultipleObjects(2, [pi.process, server], false, 0xFFFFFFFF) == 1) {
    // Ends every process in the job with exit code 1 before the launcher reports the server's
    // exit.
    TerminateJobObject(job, 1);
    return 3; // the server exited first
}
// The child has exited at this point, so the code read here is final.
GetExitCodeProcess(pi.process, out var exitCode);
// Clear the kill-on-close limit so the job's remaining processes outlive this launcher.
if (box) Check(SetInformationJobObject(job, JobObjectExtendedLimitInformation, new byte[144], 144), "SetInformationJobObject");
// The uint exit code is cast to int, so a code such as 0xC0000005 is returned as a negative
// number.
return (int)exitCode;

static class Win {
    /// <summary>
    /// Flags for CreateRestrictedToken, combined with bitwise OR above.
    /// </summary>
    public const uint DISABLE_MAX_PRIVILEGE = 0x1, LUA_TOKEN = 0x4, WRITE_RESTRICTED = 0x8;
    public const int TokenDefaultDacl = 6;
    public const int JobObjectExtendedLimitInformation = 9;
    public const int JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;
    public const int PROC_THREAD_ATTRIBUTE_HANDLE_LIST = 0x20002;
    public const uint EXTENDED_STARTUPINFO_PRESENT = 0x80000, CREATE_SUSPENDED = 0x4;
    /// <summary>
    /// Both high bits must be set for a group to count as the logon SID.
    /// </summary>
    public const uint SE_GROUP_LOGON_ID = 0xC0000000;

    /// <summary>
    /// Sequential Unicode layout matching STARTUPINFOW; cb is set from the StartupInfoEx size so
    /// the attribute list is read too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct StartupInfo {
        public int cb; public IntPtr reserved, desktop, title;
        public int x, y, xSize, ySize, xChars, yChars, fill, flags;
        public short show, reserved2; public IntPtr reserved3, stdIn, stdOut, stdErr;
    }
    [StructLayout(LayoutKind.Sequential)] public struct StartupInfoEx { public StartupInfo info; public IntPtr attributes; }
    [StructLayout(LayoutKind.Sequential)] public struct ProcessInformation { public IntPtr process, thread; public int pid, tid; }

    [DllImport("advapi32", SetLastError = true)] public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32", SetLastError = true)] public static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int size, out int needed);
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool ConvertStringSidToSidW(string sddl, out IntPtr sid);
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, int revision, out IntPtr sd, IntPtr size);
    [DllImport("advapi32", SetLastError = true)] public static extern bool GetSecurityDescriptorDacl(IntPtr sd, out bool present, out IntPtr dacl, out bool defaulted);
    [StructLayout(LayoutKind.Sequential)] public struct SidAndAttributes { public IntPtr Sid; public uint Attributes; }
    /// <summary>
    /// restrict is marshalled as a contiguous array of SidAndAttributes, and only the Sid field is
    /// filled.
    /// </summary>
    [DllImport("advapi32", SetLastError = true)] public static extern bool CreateRestrictedToken(IntPtr token, uint flags, int disableCount, IntPtr disable, int deleteCount, IntPtr delete, int restrictCount, SidAndAttributes[] restrict, out IntPtr newToken);
    [DllImport("advapi32", SetLastError = true)] public static extern bool SetTokenInformation(IntPtr token, int cls, ref IntPtr info, int size);
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool CreateProcessAsUserW(IntPtr token, string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string? cwd, ref StartupInfoEx si, out ProcessInformation pi);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] public static extern bool CreateProcessW(string? app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string? cwd, ref StartupInfoEx si, out ProcessInformation pi);
    [DllImport("kernel32")] public static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32")] public static extern IntPtr GetCommandLineW();
    [DllImport("kernel32")] public static extern IntPtr GetStdHandle(int which);
    [DllImport("kernel32", SetLastError = true)] public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32", SetLastError = true)] public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);
    [DllImport("kernel32")] public static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] public static extern IntPtr CreateJobObjectW(IntPtr sa, string? name);
    [DllImport("kernel32", SetLastError = true)] public static extern bool SetInformationJobObject(IntPtr job, int cls, byte[] info, int size);
    [DllImport("kernel32", SetLastError = true)] public static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32")] public static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32")] public static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32")] public static extern uint WaitForMultipleObjects(int count, IntPtr[] handles, bool all, uint ms);
    [DllImport("kernel32", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32", SetLastError = true)] public static extern bool TerminateJobObject(IntPtr job, uint code);
    [DllImport("kernel32")] public static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    /// <summary>
    /// Must run directly after the failing call, because GetLastWin32Error returns the error saved
    /// by the most recent SetLastError import.
    /// </summary>
    public static void Check(bool ok, string call) {
        if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), call);
    }
    /// <summary>
    /// The returned SID is allocated by ConvertStringSidToSidW, and the caller owns it.
    /// </summary>
    public static IntPtr Sid(string sddl) { Check(ConvertStringSidToSidW(sddl, out var h), "ConvertStringSidToSid"); return h; }
    // First logon-session SID among the token's groups.
    public static IntPtr LogonSid(IntPtr token) {
        // This size query fails by design; only needed is used from it.
        GetTokenInformation(token, 2 /* TokenGroups */, IntPtr.Zero, 0, out var needed);
        var buf = Marshal.AllocHGlobal(needed);
        Check(GetTokenInformation(token, 2, buf, needed, out needed), "GetTokenInformation(TokenGroups)");
        // TOKEN_GROUPS begins with a 32-bit count, and its array starts at pointer alignment. On
        // 64-bit, entry i therefore sits at 8 + 16·i; for example, entry 2 is at offset 40.
        int count = Marshal.ReadInt32(buf);
        for (int i = 0; i < count; i++) {
            var entry = Marshal.PtrToStructure<SidAndAttributes>(buf + IntPtr.Size + i * Marshal.SizeOf<SidAndAttributes>());
            if ((entry.Attributes & SE_GROUP_LOGON_ID) == SE_GROUP_LOGON_ID)
                return entry.Sid;
        }
        // Reached only when no group carries both logon bits; this aborts the launch.
        throw new InvalidOperationException("no logon SID in the process token");
    }
}
