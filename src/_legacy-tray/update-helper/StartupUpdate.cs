/*
 * Reports whether any running process has the installed executable's file name without its
 * extension, disposing each process handle before answering from the array length.
 */
using System.Diagnostics;
using System.IO;

namespace FenveVex
{
    internal static class StartupUpdate
    {
        internal static bool OtherInstance(string installed)
        {
            Process[] processes=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(installed));
            foreach(Process process in processes)process.Dispose();
            return processes.Length>0;
        }
    }
}
