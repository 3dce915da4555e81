/*
 * Exercises the update helper end to end and UpdateCore piece by piece. Small product programs are
 * compiled on the fly with a chosen product name and version. Signer.exe writes signed metadata
 * for them, and UpdateHelper.exe runs as a separate process. Other tests check signature, hash,
 * product and version checks, running-instance detection, and Replace's backup and rollback. Each
 * instance works in its own temp folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace FenveVex
{
    public class UpdateHelperTests
    {
        /// <summary>
        /// Signer.exe and UpdateHelper.exe are expected beside the test assembly.
        /// </summary>
        private static readonly string bin=AppDomain.CurrentDomain.BaseDirectory;
        private readonly string folder=Path.Combine(Path.GetTempPath(),"update-"+Guid.NewGuid().ToString("N"));
        // A product build that notes its version and arguments in its working folder when started.
        private string Build(string name,string product,string version)
        {
            string path=Path.Combine(folder,name);Directory.CreateDirectory(Path.GetDirectoryName(path));
            CompilerResults results=new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters{GenerateExecutable=true,OutputAssembly=path},
                "[assembly:System.Reflection.AssemblyProduct(\""+product+"\")][assembly:System.Reflection.AssemblyVersion(\""+version+"\")]class P{static void Main(string[] a){System.IO.File.WriteAllText(\"started.txt\",typeof(P).Assembly.GetName().Version+\" \"+string.Join(\" \",a));}}");
            Assert.Empty(results.Errors);
            return path;
        }
        private static int Run(string exe,params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay one argument.
            using(Process process=Process.Start(new ProcessStartInfo(exe,"\""+string.Join("\" \"",args)+"\""){UseShellExecute=false}))
            {
                // Waits at most 60 seconds, then kills the process and throws.
                if(!process.WaitForExit(60000)){process.Kill();throw new TimeoutException(exe);}
                return process.ExitCode;
            }
        }
        private string Sign(string product,string version,string download)
        {
            // The metadata is written beside the download, with .txt appended to its name.
            string metadata=download+".txt";
            Assert.Equal(0,Run(Path.Combine(bin,"Signer.exe"),product,version,download,metadata));
            return metadata;
        }
        [Fact]
        public void MainAppliesSignedUpdate()
        {
            // Installed and download share a product but differ in version, and the metadata signs
            // version 1.1 with the download's hash.
            string installed=Build("app/XgtDemo.exe","XgtDemo","1.0.0.0"),download=Build("download/XgtDemo.exe","XgtDemo","1.1.0.0"),metadata=Sign("XgtDemo","1.1",download),started=Path.Combine(folder,"app","started.txt");
            // The tray program starts the helper with its own process and then exits.
            long ticks=DateTime.UtcNow.Ticks;int id;
            // The old build runs to completion first. Its id, and the ticks taken before it
            // started, become the helper's last two arguments.
            using(Process old=Process.Start(new ProcessStartInfo(installed){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(installed)})){id=old.Id;old.WaitForExit();}
            Assert.Equal(0,Run(Path.Combine(bin,"UpdateHelper.exe"),"XgtDemo",installed,download,metadata,id.ToString(),ticks.ToString()));
            Assert.Equal(new Version(1,1,0,0),AssemblyName.GetAssemblyName(installed).Version);
            Assert.Equal(new Version(1,0,0,0),AssemblyName.GetAssemblyName(installed+".bak").Version);
            for(int i=0;i<300&&File.ReadAllText(started)!="1.1.0.0 ";i++)Thread.Sleep(100);
            Assert.Equal("1.1.0.0 ",File.ReadAllText(started));
        }
        [Fact]
        public void SignatureAndHashAreChecked()
        {
            // The signer uses release-key.xml, while Verify here checks against the
            // update-public.xml resource.
            string download=Build("download/XgtDemo.exe","XgtDemo","1.1.0.0"),text=File.ReadAllText(Sign("XgtDemo","1.1",download)),key=UpdateCore.TextResource("update-public.xml");
            Release release=UpdateCore.Verify(text,"XgtDemo",key);
            Assert.Equal("1.1",release.Version);
            // Changing version breaks the signature. Dropping the signature line fails the marker
            // check. A different product name fails the product check.
            Assert.Throws<InvalidDataException>(()=>UpdateCore.Verify(text.Replace("version=1.1","version=9.9"),"XgtDemo",key));
            Assert.Throws<InvalidDataException>(()=>UpdateCore.Verify(text.Substring(0,text.IndexOf("signature=")),"XgtDemo",key));
            Assert.Throws<InvalidDataException>(()=>UpdateCore.Verify(text,"Other",key));
            UpdateCore.VerifyFile(download,release);
            // One extra byte changes the SHA-256, so the same release no longer matches.
            File.AppendAllText(download," ");
            Assert.Throws<InvalidDataException>(()=>UpdateCore.VerifyFile(download,release));
        }
        [Fact]
        public void ProductAndVersionAreChecked()
        {
            Assert.True(UpdateCore.OwnExecutable(Build("XgtDemo.exe","XgtDemo","1.0.0.0"),"XgtDemo"));
            Assert.False(UpdateCore.OwnExecutable(Build("Other.exe","Other","1.0.0.0"),"XgtDemo"));
            // "1.1" normalizes to 1.1.0.0.
            Assert.Equal(UpdateCore.NormalVersion("1.1.0.0"),UpdateCore.NormalVersion("1.1"));
        }
        [Fact]
        public void RunningInstanceIsSeen()
        {
            // Mono names a process by its native executable, so a copy of sleep stands for the running app.
            string installed=Path.Combine(folder,"Waiter"+Guid.NewGuid().ToString("N")+".exe");
            // A uniquely named copy of sleep ensures no other process shares the name being looked
            // up.
            Directory.CreateDirectory(folder);File.Copy("/bin/sleep",installed);
            using(Process app=Process.Start(new ProcessStartInfo(installed,"60"){UseShellExecute=false}))
            {
                // Gives the started process time to show up in the process list.
                Thread.Sleep(500);
                Assert.True(StartupUpdate.OtherInstance(installed));
                app.Kill();app.WaitForExit();
            }
            // After the kill, no process with that name remains.
            Assert.False(StartupUpdate.OtherInstance(installed));
        }
        [Fact]
        public void ReplaceKeepsBackupAndLeavesInstalledOnBadCopy()
        {
            Directory.CreateDirectory(folder);
            string installed=Path.Combine(folder,"XgtDemo.exe"),temporary=Path.Combine(folder,"download.exe");
            File.WriteAllText(installed,"old");File.WriteAllText(temporary,"new");
            // The release carries the installed file's hash, not the download's, so the staged
            // copy fails verification.
            Assert.Throws<InvalidDataException>(()=>UpdateCore.Replace(installed,temporary,new Release{Version="1.1",Sha256=UpdateCore.FileHash(installed)}));
            Assert.Equal("old",File.ReadAllText(installed));
            // Only the installed file and the download remain: the staged .new file was deleted
            // and no .bak was made.
            Assert.Equal(2,Directory.GetFiles(folder).Length);
            // With the download's own hash, the swap succeeds and returns the backup path holding
            // the old contents.
            string backup=UpdateCore.Replace(installed,temporary,new Release{Version="1.1",Sha256=UpdateCore.FileHash(temporary)});
            Assert.Equal("new",File.ReadAllText(installed));
            Assert.Equal("old",File.ReadAllText(backup));
        }
    }
}
