/*
 * Hides and restores the primary and secondary taskbar windows, and pins a form above normal
 * windows. Hide and restore look the windows up by class name each time, so they work as a pair,
 * and only windows present at each call are affected. KeepAppInFront only changes z-order, without
 * moving, resizing or activating the form.
 */
namespace KantanBroadcast;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class LiveScreenController
{
    private const int SW_HIDE=0;
    private const int SW_SHOW=5;
    private const uint SWP_NOMOVE=0x0002;
    private const uint SWP_NOSIZE=0x0001;
    private const uint SWP_NOACTIVATE=0x0010;
    private static readonly IntPtr HWND_TOPMOST=new IntPtr(-1);

    [DllImport("user32.dll",CharSet=CharSet.Auto)]
    private static extern IntPtr FindWindow(string className,string windowName);
    [DllImport("user32.dll",CharSet=CharSet.Auto)]
    private static extern IntPtr FindWindowEx(IntPtr parent,IntPtr childAfter,string className,string windowName);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window,int command);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window,IntPtr insertAfter,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    public void HideTaskbars()
    {
        ShowWindow(FindWindow("Shell_TrayWnd",null),SW_HIDE);
        IntPtr secondary=IntPtr.Zero;
        // Passing the previous handle as childAfter continues the search from it, so the loop
        // visits each secondary taskbar once and stops when IntPtr.Zero comes back.
        while ((secondary=FindWindowEx(IntPtr.Zero,secondary,"Shell_SecondaryTrayWnd",null))!=IntPtr.Zero)
            ShowWindow(secondary,SW_HIDE);
    }
    public void KeepAppInFront(Form form)
    {
        // Needs a live handle: a disposed form, or one whose handle is not created yet, is
        // ignored, because reading Handle would otherwise create one.
        if (form==null||form.IsDisposed||!form.IsHandleCreated) return;
        // HWND_TOPMOST with these flags keeps the position, size and focus unchanged.
        SetWindowPos(form.Handle,HWND_TOPMOST,0,0,0,0,SWP_NOMOVE|SWP_NOSIZE|SWP_NOACTIVATE);
    }

    public void RestoreTaskbars()
    {
        ShowWindow(FindWindow("Shell_TrayWnd",null),SW_SHOW);
        IntPtr secondary=IntPtr.Zero;
        while ((secondary=FindWindowEx(IntPtr.Zero,secondary,"Shell_SecondaryTrayWnd",null))!=IntPtr.Zero)
            ShowWindow(secondary,SW_SHOW);
    }
}
