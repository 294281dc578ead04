using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Godot.Collections;

namespace Quavira.Client;

// Catches native crashes by installing a last-chance SetUnhandledExceptionFilter in the
// host process. Writes the .dmp plus a side .txt with the exception, the stack words
// pointing into the executable's image, the breadcrumb ring, and the GDScript backtrace
// when the crash is on the main thread.
//
// Callers Note() before anything that can end the process, so a crash report's txt
// shows the last step reached.
public partial class CrashRecorder : RefCounted
{
    const int MaxDumps = 5;
    const int Crumbs = 32;
    static readonly string[] _crumbs = new string[Crumbs];
    static readonly object _crumbLock = new();
    static int _crumbN;
    static string _dir = "";
    static string _version = "";
    static TopFilter? _filter;
    static IntPtr _prev;
    static int _mainThread;
    static int _busy; // one crash gets dumped; a secondary fault inside the handler won't loop

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct MinidumpExceptionInformation { public uint ThreadId; public IntPtr ExceptionPointers; public int ClientPointers; }
    struct ModuleInfo { public IntPtr BaseOfDll; public uint SizeOfImage; public IntPtr EntryPoint; }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int TopFilter(IntPtr exceptionPointers);

    [DllImport("kernel32.dll")] static extern IntPtr SetUnhandledExceptionFilter(IntPtr filter);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern void GetCurrentThreadStackLimits(out nuint low, out nuint high);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string? name);
    [DllImport("kernel32.dll")] static extern bool GetModuleHandleExW(uint flags, IntPtr addr, out IntPtr module);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetModuleFileNameW(IntPtr module, StringBuilder name, int size);
    [DllImport("kernel32.dll")] static extern bool K32GetModuleInformation(IntPtr process, IntPtr module, out ModuleInfo info, uint size);
    [DllImport("dbghelp.dll", SetLastError = true)]
    static extern bool MiniDumpWriteDump(IntPtr process, uint pid, IntPtr file, int type,
        IntPtr exceptionParam, IntPtr userStream, IntPtr callback);

    // dir: where reports are written, version: build string. Returns report paths from
    // previous runs that were not returned before.
    public Godot.Collections.Array<string> install(string dir, string version)
    {
        var previous = new Godot.Collections.Array<string>();
        // Off Windows, or when already installed, nothing is scanned or hooked and the list is
        // empty.
        if (!OperatingSystem.IsWindows() || _filter != null) return previous;
        _dir = dir;
        _version = version;
        _mainThread = (int)GetCurrentThreadId();
        try {
            Directory.CreateDirectory(dir);
            // Reports already handed out are listed in reported.txt.
            string ledger = Path.Combine(dir, "reported.txt");
            var known = File.Exists(ledger) ? new HashSet<string>(File.ReadAllLines(ledger)) : new HashSet<string>();
            // Names embed a sortable timestamp, so descending order by name puts the newest first.
            var all = new DirectoryInfo(dir).GetFiles("crash_*.txt").OrderByDescending(f => f.Name).ToList();
            foreach (var f in all.Where(f => !known.Contains(f.Name))) previous.Add(f.FullName);
            // The ledger is rewritten before pruning, so it lists every report present at startup,
            // including ones about to be deleted.
            File.WriteAllLines(ledger, all.Select(f => f.Name));
            // Keeps the newest MaxDumps dumps; the text reports below get their own limit of 20.
            foreach (var old in new DirectoryInfo(dir).GetFiles("crash_*.dmp").OrderByDescending(f => f.Name).Skip(MaxDumps))
                old.Delete();
            foreach (var old in all.Skip(20)) old.Delete(); // small text reports accumulate forever otherwise
        } catch (Exception e) { GD.PushWarning($"CrashRecorder: {e.Message}"); }
        // The delegate is kept in a static field so the collector does not free it while native
        // code holds its function pointer.
        _filter = OnCrash;
        _prev = SetUnhandledExceptionFilter(Marshal.GetFunctionPointerForDelegate(_filter));
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            WriteText("managed", e.ExceptionObject?.ToString() ?? "?", IntPtr.Zero);
        return previous;
    }

    public void uninstall()
    {
        if (_filter == null) return;
        SetUnhandledExceptionFilter(_prev);
        _filter = null;
        _prev = IntPtr.Zero;
    }

    // Free-form breadcrumb: call before anything that can end the process.
    public static void Note(string text) { lock (_crumbLock) { _crumbs[_crumbN % Crumbs] = $"{DateTime.Now:HH:mm:ss.fff} {text}"; _crumbN++; } }
    public void note(string text) => Note(text);

    // Deliberate .txt-only report (no crash).
    public string write_test_report() => WriteText("test", "write_test_report", IntPtr.Zero);

    static int OnCrash(IntPtr ep)
    {
        // Only the first fault through here writes files; a later fault, including one raised
        // while writing, skips straight to the chained filter.
        if (Interlocked.Exchange(ref _busy, 1) == 0) {
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Each write is attempted separately, so a failed dump still leaves the text report.
            try { WriteDump(Path.Combine(_dir, $"crash_{stamp}.dmp"), ep); } catch { }
            try { WriteText("native", "", ep, stamp); } catch { }
        }
        // Hand back to whatever was registered before.
        return _prev == IntPtr.Zero ? 0 : Marshal.GetDelegateForFunctionPointer<TopFilter>(_prev)(ep);
    }

    static unsafe void WriteDump(string path, IntPtr ep)
    {
        using var fs = new FileStream(path, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.None);
        var info = new MinidumpExceptionInformation {
            ThreadId = GetCurrentThreadId(), ExceptionPointers = ep, ClientPointers = 0,
        };
        // WithThreadInfo | WithPrivateReadWriteMemory | WithUnloadedModules | WithHandleData:
        // the writable memory is in, so the .txt's stack harvest works against the dump too.
        MiniDumpWriteDump(GetCurrentProcess(), GetCurrentProcessId(),
            fs.SafeFileHandle.DangerousGetHandle(), 0x1000 | 0x0200 | 0x0020 | 0x0004,
            ep == IntPtr.Zero ? IntPtr.Zero : (IntPtr)(&info), IntPtr.Zero, IntPtr.Zero);
    }

    // Plain text, grep-able without loading the dump. kind: native|managed|test.
    // Addresses are named "module+offset" where a module owns them. Also harvested:
    // stack words pointing into the executable's image, as offsets from its base.
    unsafe static string WriteText(string kind, string detail, IntPtr ep, string? stamp = null)
    {
        stamp ??= DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var sb = new StringBuilder();
        sb.AppendLine($"Khaldrune crash report ({kind}) {DateTime.Now:yyyy-MM-dd HH:mm:ss}, version {_version}");
        // Compared against the thread that called install, recorded as the main thread.
        sb.AppendLine($"thread {GetCurrentThreadId()}{(GetCurrentThreadId() == (uint)_mainThread ? " (main)" : "")}");
        string selfPath = System.Environment.ProcessPath ?? "";
        GetModuleRange(IntPtr.Zero, out IntPtr selfBase, out long selfSize);
        if (ep != IntPtr.Zero) {
            // EXCEPTION_POINTERS holds the record pointer then the context pointer, so the context
            // sits 8 bytes in; this and the offsets below assume a 64-bit process.
            IntPtr rec = *(IntPtr*)ep, ctx = *(IntPtr*)(ep + 8);
            uint code = *(uint*)rec;
            IntPtr fault = *(IntPtr*)(rec + 0x10);
            sb.AppendLine($"exception 0x{code:x8} at {Where(fault)}");
            // For an access violation, ExceptionInformation[0] is the access kind (0 read, 1
            // write, 8 execute) and [1] the target address; both are read only when
            // NumberParameters is at least 2.
            if (code == 0xC0000005 && *(uint*)(rec + 0x18) >= 2)
                sb.AppendLine($"access violation: {(*(long*)(rec + 0x20) == 1 ? "write" : *(long*)(rec + 0x20) == 8 ? "execute" : "read")} of 0x{*(long*)(rec + 0x28):x}");
            long rsp = *(long*)(ctx + 0x98), rip = *(long*)(ctx + 0xf8);
            sb.AppendLine($"rip 0x{rip:x} rsp 0x{rsp:x}");
            // Words on the faulting thread's stack that point into the executable's image.
            GetCurrentThreadStackLimits(out nuint low, out nuint high);
            // The scan only runs when rsp lies inside this thread's own stack limits and the image
            // base is known, so reads stay within committed stack memory.
            if (rsp >= (long)low && rsp < (long)high && selfBase != IntPtr.Zero) {
                var hits = new List<string>();
                // Starts at rsp rounded down to 8 bytes and scans at most 256 KiB or up to the
                // stack top, whichever comes first, keeping at most 64 hits so the line stays
                // bounded.
                for (long a = rsp & ~7; a < Math.Min((long)high, rsp + 0x40000) && hits.Count < 64; a += 8) {
                    long w = *(long*)a;
                    // Offsets from the base let the report match the executable regardless of
                    // where it loaded; with a base of 0x140000000, a word of 0x140012345 is
                    // written as 0x12345.
                    if (w > selfBase && w < selfBase + selfSize) hits.Add($"0x{w - selfBase:x}");
                }
                sb.AppendLine($"stack offsets in {Path.GetFileName(selfPath)}: {string.Join(" ", hits)}");
            }
        }
        if (detail != "") sb.AppendLine(detail);
        sb.AppendLine("breadcrumbs:");
        lock (_crumbLock)
            for (int i = Math.Max(0, _crumbN - Crumbs); i < _crumbN; i++) sb.AppendLine($"  {_crumbs[i % Crumbs]}");
        // A native crash passes the dump's stamp, so the .dmp and .txt share a name; two reports
        // in the same second overwrite one another.
        string path = Path.Combine(_dir, $"crash_{stamp}.txt");
        File.WriteAllText(path, sb.ToString());
        // GDScript backtrace in the same file: GD.Print inside a dying handler usually
        // doesn't reach the log, and this needs no exception-side cooperation.
        if (GetCurrentThreadId() == (uint)_mainThread) {
            try {
                var bt = new StringBuilder("GDScript backtrace (main thread):\n");
                foreach (var f in Engine.CaptureScriptBacktraces()) bt.Append(f.Format(2));
                File.AppendAllText(path, bt.ToString());
            } catch { }
        }
        return path;
    }

    static string Where(IntPtr addr)
    {
        // Flags 2 and 4 look up the module by an address inside it and leave its reference count
        // unchanged; on failure the bare address is printed.
        if (GetModuleHandleExW(2 | 4, addr, out IntPtr mod) && mod != IntPtr.Zero) {
            var nm = new StringBuilder(520);
            GetModuleFileNameW(mod, nm, nm.Capacity);
            return $"{Path.GetFileName(nm.ToString())}+0x{addr - mod:x}";
        }
        return $"0x{addr:x}";
    }

    static void GetModuleRange(IntPtr mod, out IntPtr baseAddr, out long size)
    {
        // A zero module means the executable itself.
        baseAddr = mod == IntPtr.Zero ? GetModuleHandleW(null) : mod;
        size = 0;
        // On failure the size stays 0, and the stack scan then finds no hits.
        if (baseAddr != IntPtr.Zero &&
            K32GetModuleInformation(GetCurrentProcess(), baseAddr, out var mi,
                (uint)Marshal.SizeOf<ModuleInfo>()))
            size = mi.SizeOfImage;
    }
}
