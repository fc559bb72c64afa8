using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

// Snapshot record for one taskbar button, read from Explorer's memory.
internal sealed class TaskbandEntry
{
    public IntPtr Address;              // struct +80
    public uint Category;               // struct +88
    public uint Version;                // struct +148
    public uint Order;                  // struct +152
    public ulong Identifier;            // struct +176
    public bool IsPinned;               // struct +144
    public bool IsVisible;
    public float Opacity;               // struct +208
    public string Title;                // length-prefixed wstring at +112
    public string AppUserModelId;       // wstring at +28 of the block that +160 points to
}

// Walks Explorer's live taskbar button list in Taskbar.dll's heap (64-bit Windows 11 only).
// The list is located by scanning private memory for entries whose first pointer lies inside
// Taskbar.dll; once found, the pointer table address is cached and read directly next time.
internal sealed class TaskbarReader
{
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessVmRead = 0x0010;

    private int _processId;
    private long _moduleBase;   // Taskbar.dll image base
    private long _moduleEnd;    // Taskbar.dll image end
    private long _signature;    // first pointer shared by every entry of the confirmed list
    private long _mapAddress;   // cached address of the entry pointer table

    // Current buttons (pinned + open, one list).
    public List<TaskbandEntry> GetTaskbarItems()
    {
        // Offsets assume a 64-bit process and Windows 11, whose builds start at 22000. Otherwise
        // null is returned.
        if (!Environment.Is64BitProcess || Environment.OSVersion.Version.Build < 22000) return null;
        var trayHandle = NativeMethods2.FindWindow("Shell_TrayWnd", null);
        uint pid = 0;
        if (trayHandle != IntPtr.Zero) NativeMethods2.GetWindowThreadProcessId(trayHandle, out pid);
        if (pid == 0)
        {
            // No taskbar window yet (early startup): fall back to explorer processes in our session
            try
            {
                int session = Process.GetCurrentProcess().SessionId;
                var procs = Process.GetProcessesByName("explorer");
                for (int i = 0; i < procs.Length; i++)
                {
                    // The first explorer in our session is taken. Every Process object is still
                    // disposed.
                    if (procs[i].SessionId == session && pid == 0) pid = (uint)procs[i].Id;
                    procs[i].Dispose();
                }
            }
            catch { }
        }
        if (pid == 0) return null;

        // A new Explorer process id invalidates the module range, signature and table address,
        // since they belong to the old process.
        if ((int)pid != _processId || _moduleBase == 0)
        {
            if (!FindTaskbarModule((int)pid, out _moduleBase, out _moduleEnd)) return null;
            _processId = (int)pid; _signature = 0; _mapAddress = 0;
        }
        IntPtr proc = NativeMethods2.OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
        if (proc == IntPtr.Zero) return null;
        try
        {
            if (_mapAddress != 0 && _signature != 0)
            {
                var map = ReadLookupMap(proc, _mapAddress, _signature);
                // An empty or rejected cached table falls through to a full scan.
                if (map != null && map.Count > 0) return map;
            }
            return ScanForEntries(proc, _moduleBase, _moduleEnd);
        }
        catch
        {
            // Any read failure yields null, the same as an unavailable taskbar.
            return null;
        }
        finally { NativeMethods2.CloseHandle(proc); }
    }

    // Module base and end from Explorer's own module list.
    private static bool FindTaskbarModule(int pid, out long baseAddr, out long end)
    {
        baseAddr = 0; end = 0;
        try
        {
            using (var p = Process.GetProcessById(pid))
            {
                foreach (ProcessModule m in p.Modules)
                    if (string.Equals(m.ModuleName, "Taskbar.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        baseAddr = m.BaseAddress.ToInt64();
                        end = baseAddr + m.ModuleMemorySize;
                        // A zero base counts as not found.
                        return baseAddr != 0;
                    }
            }
        }
        catch { }
        return false;
    }

    // Reads the begin/end/capacity pointer table at s, then each entry struct (0xF0 bytes) it points to.
    // Null slots are skipped; an entry with a different first pointer invalidates the whole table.
    private static List<TaskbandEntry> ReadLookupMap(IntPtr proc, long s, long signer)
    {
        byte[] d = new byte[24];
        UIntPtr n;
        if (!NativeMethods2.ReadProcessMemory(proc, new IntPtr(s), d, new UIntPtr(24), out n)) return null;
        long begin = BitConverter.ToInt64(d, 0), end = BitConverter.ToInt64(d, 8), allocEnd = BitConverter.ToInt64(d, 16);
        long len = end - begin;
        // The table is read as begin, end and capacity pointers. It is accepted only if begin lies
        // above 64 KB, it holds 1 to 128 slots of 8 bytes, capacity is not below end, and total
        // capacity is at most 512 slots. For example, begin 0x20000 and end 0x20018 give 24 bytes,
        // so 3 entries.
        if (begin <= 65536 || len < 8 || len > 128 * 8 || len % 8 != 0 || allocEnd < end || allocEnd - begin > 512 * 8) return null;
        int count = (int)(len / 8);
        byte[] ptrs = new byte[count * 8];
        if (!NativeMethods2.ReadProcessMemory(proc, new IntPtr(begin), ptrs, new UIntPtr((uint)ptrs.Length), out n)) return null;
        var list = new List<TaskbandEntry>(count);
        var rec = new byte[240];
        for (int i = 0; i < count; i++)
        {
            long addr = BitConverter.ToInt64(ptrs, i * 8);
            if (addr <= 65536 || !NativeMethods2.ReadProcessMemory(proc, new IntPtr(addr), rec, new UIntPtr(240), out n)) continue;
            // A slot whose first pointer differs from the confirmed signature means the table no
            // longer holds this kind of entry. Returning null here makes GetTaskbarItems fall back
            // to a full scan.
            if (BitConverter.ToInt64(rec, 0) != signer) return null;
            var item = ParseEntry(proc, rec, 0);
            if (item != null) list.Add(item);
        }
        return list;
    }

    // Scans committed private read/write regions of Explorer for entry structs whose first pointer lies
    // inside Taskbar.dll, then looks for a pointer table whose first slot points at one of the found entries.
    // The table wins if it yields at least as many entries as the raw scan; its address is cached.
    private List<TaskbandEntry> ScanForEntries(IntPtr proc, long mod, long modEnd)
    {
        var headerPtrs = new HashSet<long>();
        var best = new List<TaskbandEntry>();
        var candidates = new List<KeyValuePair<long, byte[]>>();
        long bestSig = _signature;
        long addr = 0x10000, limit = 0x7FFFFFFFFFFFL;
        int mbiSize = Marshal.SizeOf(typeof(NativeMethods2.MemoryBasicInformation));
        while (addr < limit)
        {
            NativeMethods2.MemoryBasicInformation mbi;
            if (NativeMethods2.VirtualQueryEx(proc, new IntPtr(addr), out mbi, new UIntPtr((uint)mbiSize)) == UIntPtr.Zero) break;
            long sz = mbi.RegionSize.ToInt64();
            // A zero or negative region size stops the walk, because the address would not
            // advance.
            if (sz <= 0) break;
            // Only committed (0x1000), private (0x20000), read/write (4) regions are read. Regions
            // over 32 MB are skipped to bound the buffer allocated per region.
            if (mbi.State == 0x1000 && mbi.Type == 0x20000 && mbi.Protect == 4 && sz <= 0x2000000)
            {
                var chunk = new byte[(int)sz];
                UIntPtr readN;
                if (NativeMethods2.ReadProcessMemory(proc, mbi.BaseAddress, chunk, new UIntPtr((uint)chunk.Length), out readN))
                {
                    int got = (int)readN.ToUInt32();
                    long chunkAddr = mbi.BaseAddress.ToInt64();
                    // A candidate needs a full 240-byte record left in the chunk. Pointers are
                    // 8-aligned, so the scan steps by 8.
                    for (int i = 0; i + 240 <= got; i += 8)
                    {
                        long sig = BitConverter.ToInt64(chunk, i);
                        // Once a signature is known, only that exact value is accepted, so every
                        // collected entry shares one first pointer. Before that, any pointer past
                        // the given offset inside Taskbar.dll qualifies.
                        if (sig > mod + 0x140000 && sig < modEnd && (bestSig == 0 || sig == bestSig))
                        {
                            var one = TryParseEntry(proc, chunk, i);
                            if (one != null)
                            {
                                bestSig = sig;
                                headerPtrs.Add(chunkAddr + i);
                                best.Add(one);
                            }
                        }
                    }
                    // Chunks are kept so the table search below needs no second read. Only chunks
                    // that can hold one 24-byte table are kept.
                    if (got >= 24) candidates.Add(new KeyValuePair<long, byte[]>(chunkAddr, chunk));
                }
            }
            addr = mbi.BaseAddress.ToInt64() + sz;
        }
        if (bestSig == 0 || headerPtrs.Count == 0) return best;
        _signature = bestSig;
        // Pick the pointer table whose first slot is one of the found entries and that reads back the most entries.
        long bestMapAt = 0;
        List<TaskbandEntry> bestMap = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            long chunkAddr = candidates[i].Key;
            byte[] chunk = candidates[i].Value;
            for (int k = 0; k + 24 <= chunk.Length; k += 8)
            {
                long begin = BitConverter.ToInt64(chunk, k), end = BitConverter.ToInt64(chunk, k + 8), allocEnd = BitConverter.ToInt64(chunk, k + 16);
                long len = end - begin;
                if (begin <= 65536 || len < 8 || len > 128 * 8 || len % 8 != 0 || allocEnd < end || allocEnd - begin > 512 * 8) continue;
                int cnt = (int)(len / 8);
                // A table whose slot count cannot beat the best table so far is not read.
                if (bestMap != null && cnt <= bestMap.Count) continue;
                var ptrs = new byte[8];
                UIntPtr rn;
                if (!NativeMethods2.ReadProcessMemory(proc, new IntPtr(begin), ptrs, new UIntPtr(8), out rn)) continue;
                long hd = BitConverter.ToInt64(ptrs, 0);
                // The table's first slot must point at an entry already found by the scan, which
                // ties the table to this list.
                if (!headerPtrs.Contains(hd)) continue;
                long mapAt = chunkAddr + k;
                var map = ReadLookupMap(proc, mapAt, _signature);
                if (map != null && (bestMap == null || map.Count > bestMap.Count)) { bestMapAt = mapAt; bestMap = map; }
            }
        }
        // Ties go to the table, because its address can be cached. Otherwise the cache is cleared
        // so the next call scans again.
        if (bestMap != null && bestMap.Count >= best.Count)
        {
            _mapAddress = bestMapAt;
            return bestMap;
        }
        _mapAddress = 0;
        return best;
    }

    // Stricter check used while scanning raw memory: plausible field values and a title that looks like a path or file name.
    private static TaskbandEntry TryParseEntry(IntPtr proc, byte[] c, int o)
    {
        ulong address = BitConverter.ToUInt64(c, o + 80);
        // This check is stricter than ParseEntry: the address must be at least 0x10000 and fit in
        // 32 bits.
        if (address < 0x10000 || address > 0xFFFFFFFF) return null;
        uint ver = BitConverter.ToUInt32(c, o + 148), order = BitConverter.ToUInt32(c, o + 152);
        // Version must be 0, 3 or 4, and order must be 1024 to 65535.
        if ((ver != 0 && ver != 3 && ver != 4) || order < 1024 || order > 65535) return null;
        ulong titleLen = BitConverter.ToUInt64(c, o + 128), titleCap = BitConverter.ToUInt64(c, o + 136);
        if (titleLen == 0 || titleLen > 520 || titleCap < 7 || titleCap > 1024) return null;
        var item = ParseEntry(proc, c, o);
        if (item == null) return null;
        // Titles without a backslash or dot are rejected.
        if (string.IsNullOrEmpty(item.Title) || (item.Title.IndexOf('\\') < 0 && item.Title.IndexOf('.') < 0)) return null;
        return item;
    }

    private static TaskbandEntry ParseEntry(IntPtr proc, byte[] c, int o)
    {
        ulong address = BitConverter.ToUInt64(c, o + 80);
        if (address == 0 || address > 0xFFFFFFFF) return null;
        uint category = BitConverter.ToUInt32(c, o + 88);
        bool isPinned = c[o + 144] != 0;
        uint ver = BitConverter.ToUInt32(c, o + 148);
        uint order = BitConverter.ToUInt32(c, o + 152);
        ulong identifier = BitConverter.ToUInt64(c, o + 176);
        float opacity = BitConverter.ToSingle(c, o + 208);
        // Visibility is not read from memory; it is always true.
        bool isVisible = true;
        ulong tlen = BitConverter.ToUInt64(c, o + 128), tcap = BitConverter.ToUInt64(c, o + 136);
        string title = string.Empty;
        if (tlen > 0 && tlen <= 520)
        {
            // A capacity of 7 or less means the characters sit inline at +112. Otherwise +112
            // holds a pointer to a separate buffer in Explorer.
            if (tcap <= 7) title = Encoding.Unicode.GetString(c, o + 112, (int)tlen * 2);
            else
            {
                long heap = BitConverter.ToInt64(c, o + 112);
                if (heap > 65536)
                {
                    var tbuf = new byte[(int)tlen * 2];
                    UIntPtr tn;
                    if (NativeMethods2.ReadProcessMemory(proc, new IntPtr(heap), tbuf, new UIntPtr((uint)tbuf.Length), out tn))
                        title = Encoding.Unicode.GetString(tbuf, 0, (int)tn.ToUInt32());
                }
            }
        }
        string desc = string.Empty;
        long ilPtr = BitConverter.ToInt64(c, o + 160);
        if (ilPtr > 65536)
        {
            var buf = new byte[256];
            UIntPtr readN;
            // At most 256 bytes are read, so the id is at most 128 characters before the first
            // NUL.
            if (NativeMethods2.ReadProcessMemory(proc, new IntPtr(ilPtr + 28), buf, new UIntPtr((uint)buf.Length), out readN))
            {
                string raw = Encoding.Unicode.GetString(buf, 0, (int)readN.ToUInt32());
                int z = raw.IndexOf('\0');
                desc = (z >= 0 ? raw.Substring(0, z) : raw).Trim();
            }
        }
        return new TaskbandEntry { Address = new IntPtr((long)address), Category = category, Version = ver, Order = order, Identifier = identifier, IsPinned = isPinned, IsVisible = isVisible, Opacity = opacity, Title = title, AppUserModelId = desc };
    }
}
