/*
 * Creates Windows .lnk files through the WScript.Shell COM object, resolved at run time by ProgID
 * and driven with dynamic calls, and exposes the desktop and Start-menu folders as destinations.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvroNex;

// Crea accesos directos (.lnk) vía WScript.Shell por COM tardío (sin dependencias)
public static class Shortcuts
{
    /// <summary>
    /// The link's folder is created first. If the ProgID is unregistered or activation yields null,
    /// the method returns without writing a shortcut. The icon is the target's first icon, at index
    /// 0, and the COM object is released even when Save throws.
    /// </summary>
    public static void Create(string lnkPath, string targetPath, string workingDir, string? description = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        dynamic? shell = Activator.CreateInstance(t);
        if (shell == null) return;
        try
        {
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = targetPath;
            sc.WorkingDirectory = workingDir;
            sc.IconLocation = targetPath + ",0";
            if (description != null) sc.Description = description;
            sc.Save();
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    public static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string StartMenuProgramsDir => Environment.GetFolderPath(Environment.SpecialFolder.Programs);
}
