/*
 * The cleanup program that Uninstall writes to the temp folder and starts with <pid> "<root>":
 * the running uninstaller can't delete its own Uninstall.exe, so this waits for that process to
 * end and then removes the App files, leaving Data, Backup and the user's own files.
 */
using System;
using System.Diagnostics;

namespace AlreNor
{
    static class CleanupProgram
    {
        static int Main(string[] args)
        {
            try { using (Process uninstaller = Process.GetProcessById(int.Parse(args[0]))) uninstaller.WaitForExit(); }
            catch (ArgumentException) { }
            LocalPaths.RemoveAppFiles(args[1]);
            return 0;
        }
    }
}
