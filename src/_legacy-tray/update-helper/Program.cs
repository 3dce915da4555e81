/*
 * Applies a downloaded update to an installed executable and relaunches it, returning 0 on success
 * and 1 after any failure. Main expects six arguments: product, installed path, downloaded file,
 * metadata file, and the old process id with its creation ticks. It checks the metadata against
 * the update-public.xml text resource, checks the download against the resulting release, and
 * confirms that both executables belong to the product with a strictly newer, matching version. It
 * then waits for the old process and other instances to exit before swapping files through
 * UpdateCore.Replace. The catch block uses the two flags to decide between restoring the backup,
 * relaunching, and only reporting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace FenveVex
{
    internal static class UpdateHelperProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // These are declared outside the try so the catch can see how far the run got and
            // which path to restore.
            string installed=null,backup=null;bool launchRequested=false,committed=false;
            try
            {
                // A wrong argument count reaches the catch with neither flag set, so only the
                // message is shown.
                if(args.Length!=6)throw new InvalidDataException("更新参数无效。");
                string product=args[0];installed=Path.GetFullPath(args[1]);string temporary=Path.GetFullPath(args[2]);string metadata=Path.GetFullPath(args[3]);
                // Metadata larger than 16384 bytes is refused before it is read into memory.
                if(new FileInfo(metadata).Length>16384)throw new InvalidDataException("更新信息过大。");
                Release release=UpdateCore.Verify(File.ReadAllText(metadata),product,UpdateCore.TextResource("update-public.xml"));UpdateCore.VerifyFile(temporary,release);
                if(!UpdateCore.OwnExecutable(installed,product))throw new InvalidDataException("更新目标不属于当前产品。");
                // launchRequested becomes true only after the installed file passes the ownership
                // check. An equal version is refused too, so release 1.2.0 over installed 1.2.0
                // throws.
                launchRequested=true;if(UpdateCore.NormalVersion(release.Version)<=UpdateCore.NormalVersion(AssemblyName.GetAssemblyName(installed).Version.ToString()))throw new InvalidDataException("拒绝覆盖相同或更旧版本。");
                // The downloaded binary must carry exactly the release version, so the metadata
                // and the file cannot disagree.
                if(!UpdateCore.OwnExecutable(temporary,product)||UpdateCore.NormalVersion(release.Version)!=UpdateCore.NormalVersion(AssemblyName.GetAssemblyName(temporary).Version.ToString()))throw new InvalidDataException("更新程序的产品或版本不匹配。");
                int processId=int.Parse(args[4]);long createdTicks=long.Parse(args[5]);
                try
                {
                    using(Process old=Process.GetProcessById(processId))
                    {
                        // Matching both the UTC start ticks and the module path keeps a reused
                        // process id from being mistaken for the old app.
                        if(old.StartTime.ToUniversalTime().Ticks!=createdTicks||!string.Equals(old.MainModule.FileName,installed,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新进程已变化。");
                        // The old process gets 45 seconds; if it is still running, nothing has
                        // been replaced yet.
                        if(!old.WaitForExit(45000))throw new IOException("原程序尚未退出，保留当前版本。");
                    }
                }
                catch(ArgumentException)
                {
                    // Fire-and-forget updates may identify a process which exited
                    // before its helper launched; other validated instances remain guarded below.
                }
                if(StartupUpdate.OtherInstance(installed))throw new IOException("另一个窗口仍在运行，保留当前版本。");
                // committed is set before Replace, so a failure inside Replace still makes the
                // catch relaunch the app.
                committed=true;
                backup=UpdateCore.Replace(installed,temporary,release);
                // A null process throws after the files were swapped, so the catch restores the
                // backup.
                using(Process app=Process.Start(new ProcessStartInfo(installed){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(installed)}))
                    if(app==null)throw new IOException("新版本未能启动。");
                return 0;
            }
            catch(Exception ex)
            {
                try
                {
                    // A commit may fail after Replace has returned or momentarily inside
                    // Replace itself, so restore from the existence of its backup.
                    if(launchRequested&&backup!=null&&File.Exists(backup))File.Replace(backup,installed,installed+".failed-"+Guid.NewGuid().ToString("N"),true);
                }catch{}
                // This relaunch runs only when the failure came at or after the commit point.
                if(launchRequested&&committed)try
                {
                    // Do not fork another update or startup-probe rollback. The
                    // private one-use marker lets the restored app start once.
                    Process.Start(new ProcessStartInfo(installed,"--garvifen-skip-update-once"){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(installed)});
                }
                catch{}
                // The exception message is appended to a fixed notice, and the helper then returns
                // 1.
                MessageBox.Show("更新未完成，已保留原版本。\n"+ex.Message,"香菇头 · 自动更新",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return 1;
            }
        }
    }
}
