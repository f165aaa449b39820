using System.Diagnostics;
using System.Runtime.InteropServices;
using CacheChecker.Core.Models;
using Microsoft.Win32.SafeHandles;

namespace CacheChecker.Core.Services;

/// <summary>
/// Reads physical memory and the processes holding it, and trims their working sets.
/// </summary>
public static class MemoryService
{
    private const uint ProcessSetQuota = 0x0100;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>Physical total and available, system cache and commit, in bytes.</summary>
    public static MemorySnapshot Read()
    {
        var info = new PerformanceInformation { Size = (uint)Marshal.SizeOf<PerformanceInformation>() };
        GetPerformanceInfo(ref info, info.Size);
        // Windows counts these in pages.
        long page = (long)info.PageSize;
        return new MemorySnapshot((long)info.PhysicalTotal * page, (long)info.PhysicalAvailable * page,
            (long)info.SystemCache * page, (long)info.CommitTotal * page, (long)info.CommitLimit * page);
    }

    /// <summary>Each running process's name and working set, for <see cref="AppMemory.Group"/>.</summary>
    public static List<(string Name, long WorkingSet)> Processes() =>
        EachProcess(p => (p.ProcessName, p.WorkingSet64));

    /// <summary>
    /// Empties the working set of every process this account may open. The pages move to the
    /// standby list, so nothing is lost; a process reads them back as it needs them.
    /// </summary>
    public static TrimResult Trim(CancellationToken ct)
    {
        int trimmed = 0, skipped = 0;
        foreach (int id in EachProcess(p => p.Id))
        {
            ct.ThrowIfCancellationRequested();
            // OpenProcess returns null when access is denied or the process has exited, which
            // reads as invalid.
            using SafeProcessHandle handle = OpenProcess(ProcessSetQuota | ProcessQueryLimitedInformation, false, id);
            if (!handle.IsInvalid && EmptyWorkingSet(handle))
                trimmed++;
            else
                skipped++;
        }
        return new TrimResult(trimmed, skipped);
    }

    private static List<T> EachProcess<T>(Func<Process, T> read)
    {
        var list = new List<T>();
        foreach (var p in Process.GetProcesses())
        {
            list.Add(read(p));
            // Each Process holds a handle, so it is released as soon as it is read.
            p.Dispose();
        }
        return list;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PerformanceInformation
    {
        public uint Size;
        public nuint CommitTotal;
        public nuint CommitLimit;
        public nuint CommitPeak;
        public nuint PhysicalTotal;
        public nuint PhysicalAvailable;
        public nuint SystemCache;
        public nuint KernelTotal;
        public nuint KernelPaged;
        public nuint KernelNonpaged;
        public nuint PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [DllImport("kernel32.dll", EntryPoint = "K32GetPerformanceInfo", SetLastError = true)]
    private static extern bool GetPerformanceInfo(ref PerformanceInformation info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int id);

    [DllImport("kernel32.dll", EntryPoint = "K32EmptyWorkingSet", SetLastError = true)]
    private static extern bool EmptyWorkingSet(SafeProcessHandle process);
}
