/*
 * Drives UpdateGame runs inside a hosted form and checks its distance record file. A first run
 * writes a positive distance that a new control reads back as bestDistance. A higher saved record
 * is kept, and unparsable contents are replaced. Each test instance points local application data
 * at its own temp folder, so records never collide.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenveVex
{
    public class UpdateGameTests
    {
        /// <summary>
        /// The directory two levels above the record, temp/game-&lt;guid&gt;, becomes XDG_DATA_HOME
        /// in the constructor.
        /// </summary>
        private readonly string record=Path.Combine(Path.GetTempPath(),"game-"+Guid.NewGuid().ToString("N"),"香菇头小游戏","地狱纪录.txt");
        public UpdateGameTests()
        {
            // Mono's LocalApplicationData is XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.GetDirectoryName(Path.GetDirectoryName(record)));
        }
        private static object Field(UpdateGame game,string name)
        {
            // Reads a private instance field by reflection; an unknown name makes GetField return
            // null and GetValue throw.
            return typeof(UpdateGame).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(game);
        }
        // Hosts the control as the example does, starts a run and never jumps until the run ends.
        private string Play(string saved)
        {
            if(saved!=null){Directory.CreateDirectory(Path.GetDirectoryName(record));File.WriteAllText(record,saved);}
            using(Form form=new Form{ClientSize=new Size(372,100)})
            {
                UpdateGame game=new UpdateGame{Dock=DockStyle.Fill};
                form.Controls.Add(game);form.Show();game.Jump();
                Stopwatch watch=Stopwatch.StartNew();
                // DoEvents pumps messages so the game advances while the test waits; after 20
                // seconds the loop stops and the assert below fails.
                while(!(bool)Field(game,"gameOver")&&watch.Elapsed.TotalSeconds<20){Application.DoEvents();Thread.Sleep(5);}
                Assert.True((bool)Field(game,"gameOver"));
            }
            // The record can appear after the form is disposed. The loop polls up to 30 times 100
            // ms, waiting for a file that differs from the saved text. With "999999" it waits the
            // full three seconds.
            for(int i=0;i<30&&(!File.Exists(record)||File.ReadAllText(record)==saved);i++)Thread.Sleep(100);
            return File.ReadAllText(record);
        }
        [Fact]
        public void RunEndsOnObstacleAndRecordIsKept()
        {
            int distance=int.Parse(Play(null));
            Assert.True(distance>0);
            using(UpdateGame game=new UpdateGame())Assert.Equal(distance,(int)Field(game,"bestDistance"));
        }
        [Fact]
        public void HigherRecordStaysAndBadRecordIsReplaced()
        {
            Assert.Equal("999999",Play("999999"));
            File.Delete(record);
            // The non-numeric record written by Play must come back as a positive distance.
            Assert.True(int.Parse(Play("不是数字"))>0);
        }
    }
}
