using System.Runtime.InteropServices;
using Kiln.Core;

namespace Kiln.App;

/// <summary>
/// Mirrors the combined progress of running jobs on the window's taskbar button.
/// </summary>
internal sealed class TaskbarProgress : IDisposable
{
    private const int NoProgress = 0, Normal = 2;
    private readonly nint _hwnd;
    private ITaskbarList3? _taskbar;
    // The button starts with no progress, so the first no-jobs update, which can come before the
    // window has its button, is not sent to the shell.
    private JobProgress _shown;

    /// <summary>Throws when the shell has no taskbar (HrInit fails), so the caller can go without.</summary>
    internal TaskbarProgress(nint hwnd)
    {
        _hwnd = hwnd;
        var taskbar = (ITaskbarList3)new TaskbarList();
        try { taskbar.HrInit(); }
        catch { Marshal.FinalReleaseComObject(taskbar); throw; }
        _taskbar = taskbar;
    }

    internal void Update(JobProgress progress)
    {
        // The sidebar refreshes every 250 ms; the taskbar is only told when something changed.
        if (_taskbar is null || _shown == progress) return;
        _shown = progress;
        if (progress.Count == 0) { _taskbar.SetProgressState(_hwnd, NoProgress); return; }
        _taskbar.SetProgressState(_hwnd, Normal);
        _taskbar.SetProgressValue(_hwnd, (ulong)Math.Round(progress.Fraction * 1000), 1000);
    }

    public void Dispose()
    {
        // The button goes with the closing window, so only the COM object is released.
        if (_taskbar is null) return;
        Marshal.FinalReleaseComObject(_taskbar);
        _taskbar = null;
    }

    [ComImport, Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
    private class TaskbarList { }

    /// <summary>COM interop can't inherit interfaces, so ITaskbarList's and ITaskbarList2's methods
    /// come first, in vtable order.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int state);
        void RegisterTab(nint tab, nint mdi);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint insertBefore);
        void SetTabActive(nint tab, nint mdi, uint reserved);
        void ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        void ThumbBarSetImageList(nint hwnd, nint imageList);
        void SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string? description);
        void SetThumbnailTooltip(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string? tip);
        void SetThumbnailClip(nint hwnd, nint clip);
    }
}
