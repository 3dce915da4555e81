/*
 * A small side-scrolling jump game drawn inside a WinForms control. A 33 ms timer calls Advance,
 * which moves the ground and two obstacles by a step measured with a Stopwatch. Advance makes the
 * character jump on its own while the game is idle and ends a run when the character overlaps an
 * obstacle too low. OnPaint draws everything from those same fields. Clicks and Space call Jump,
 * which either starts a run or jumps and buffers presses made in the air. The best distance is
 * read from a text file at construction and written back in the background whenever a run beats
 * it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace FenveVex
{
    internal sealed class UpdateGame : Control
    {
        /// <summary>
        /// The lock is static, so the background saves of every instance serialize their read,
        /// compare and write of the shared score file.
        /// </summary>
        private static readonly object scoreSync=new object();
        private readonly Timer timer;private readonly Font captionFont;private readonly Stopwatch clock=new Stopwatch();
        /// <summary>
        /// The seed comes from a new Guid rather than the clock, so instances created together do
        /// not share a sequence. There are 20 specks, each with an X from 0 to 371 and a Y 4 to 14
        /// pixels below the ground line.
        /// </summary>
        private readonly Random random=new Random(Guid.NewGuid().GetHashCode());private readonly Point[] flecks=new Point[20];
        /// <summary>
        /// jumpQueuedUntil and failedAt use -1 to mean unset.
        /// </summary>
        private string scorePath;private int bestDistance;private double runDistance,runSeconds,jumpQueuedUntil=-1,failedAt=-1;private bool playing,gameOver;
        /// <summary>
        /// The starting values describe the idle demo: speed 160 pixels per second, with obstacles
        /// at x 290 and 500.
        /// </summary>
        private long frameCount;private double last,elapsed,offset,jumpTime=-1,jumpLength=1.1,jumpHeight=52,obstacleX=290,nextObstacleX=500,speed=160,blinkAt=2,blinkUntil;
        /// <summary>
        /// Kind 0 to 3 picks the shape drawn by DrawObstacle. Kind 3 is two posts 70 pixels apart
        /// and is also treated as two hitboxes.
        /// </summary>
        private int obstacleKind,obstacleHeight=14,nextObstacleKind=1,nextObstacleHeight=12;
        public UpdateGame()
        {
            // Movement uses clock time rather than tick count, so a late tick does not slow the
            // game.
            timer=new Timer{Interval=33};captionFont=new Font("Microsoft YaHei UI",8F);
            SetStyle(ControlStyles.UserPaint|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            BackColor=Color.White;TabStop=true;Cursor=Cursors.Hand;AccessibleName="小蘑菇跳一跳，点击也能跳";
            scorePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"香菇头小游戏","地狱纪录.txt");
            bestDistance=ReadBest(scorePath);
            for(int i=0;i<flecks.Length;i++)flecks[i]=new Point(random.Next(372),random.Next(4,15));
            timer.Tick+=delegate
            {
                Advance();
            };
            VisibleChanged+=delegate
            {
                // last is reset before the clock restarts, so time spent hidden is not counted as
                // one large step.
                if(Visible){last=clock.Elapsed.TotalSeconds;clock.Start();timer.Start();}
                else{timer.Stop();clock.Stop();}
            };
            MouseDown+=delegate
            {
                // Focusing the control lets later Space presses reach OnKeyDown.
                Focus();
                Jump();
            };
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            last=clock.Elapsed.TotalSeconds;clock.Start();if(Visible)timer.Start();
        }
        internal void Jump()
        {
            // From the demo or after a game over, the call only starts a fresh run. For example,
            // at Width 372 obstacleX is 422 and nextObstacleX is 422 + 251 + 0..29.
            if(!playing||gameOver)
            {
                playing=true;gameOver=false;runDistance=0;runSeconds=0;speed=186;obstacleX=Width+50;
                nextObstacleX=obstacleX+(int)(speed*1.35)+random.Next(30);obstacleHeight=34;nextObstacleHeight=36;
                obstacleKind=0;nextObstacleKind=1;jumpTime=-1;jumpQueuedUntil=-1;
                return;
            }
            // A press made in the air is stored as a deadline 0.16 game seconds ahead, and Advance
            // starts the jump on landing if that deadline has not passed.
            if(jumpTime<0){jumpTime=0;jumpLength=.94;jumpHeight=54;}else jumpQueuedUntil=elapsed+.16;
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Space is reported as an input key, so it is delivered to OnKeyDown.
            return (keyData&Keys.KeyCode)==Keys.Space||base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if(e.KeyCode==Keys.Space){Jump();e.SuppressKeyPress=true;}
            base.OnKeyDown(e);
        }
        private static int ReadBest(string path)
        {
            try
            {
                int value;
                // Missing, unreadable, non-numeric or negative content gives 0, and larger values
                // are capped at 100000000.
                return int.TryParse(File.ReadAllText(path),out value)&&value>=0?Math.Min(value,100000000):0;
            }
            catch{return 0;}
        }
        private void SaveBest()
        {
            int candidate=Math.Max(bestDistance,(int)Math.Min(runDistance,100000000));
            // The early return touches the disk only for a new record. bestDistance is updated at
            // once, so the caption and later calls see it before the write finishes.
            if(candidate<=bestDistance)return;
            bestDistance=candidate;
            string path=scorePath;
            System.Threading.Tasks.Task.Run(delegate
            {
                lock(scoreSync)
                {
                    string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try
                    {
                        // The file is reread under the lock, so a higher record saved by another
                        // instance is not overwritten by a lower one.
                        int current=ReadBest(path);
                        if(current>=candidate)return;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // The value goes to a uniquely named temporary file that then replaces or
                        // becomes the score file, and the finally removes any leftover.
                        File.WriteAllText(temporary,candidate.ToString(CultureInfo.InvariantCulture));
                        if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
                    }
                    catch{}
                    finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
                }
            });
        }
        private void Advance()
        {
            frameCount++;
            // The step is the real time since the last tick, capped at 0.06 s and scaled by 1.4. A
            // 33 ms tick gives 0.0462, and a 200 ms stall gives only 0.084.
            double now=clock.Elapsed.TotalSeconds;double delta=Math.Min(.06,now-last)*1.4;last=now;elapsed+=delta;
            // Three real seconds after a failure, the game returns to the demo with low obstacles
            // of random kinds 0 to 2.
            if(gameOver&&failedAt>=0&&now-failedAt>=3)
            {
                gameOver=false;
                playing=false;
                runDistance=0;
                runSeconds=0;
                speed=160;
                obstacleX=Width+40;
                nextObstacleX=obstacleX+215;
                obstacleHeight=14;
                nextObstacleHeight=12;
                obstacleKind=random.Next(3);
                nextObstacleKind=random.Next(3);
                jumpTime=-1;
                jumpQueuedUntil=-1;
                failedAt=-1;
            }
            if(!gameOver)
            {
                if(playing)
                {
                    runSeconds+=delta;
                    // Speed rises by 18 per game second, from 186 to its cap of 260 after about
                    // 4.1 s.
                    speed=186+Math.Min(74,runSeconds*18);
                    // Distance grows by speed/20 per second, so at 186 the run gains 9.3 m per
                    // second.
                    runDistance+=speed*delta/20.0;
                }
                offset+=speed*delta;obstacleX-=speed*delta;nextObstacleX-=speed*delta;
                // Once the current obstacle passes x -90, the next one takes its place and a new
                // next obstacle is generated.
                if(obstacleX<-90)
                {
                    obstacleX=nextObstacleX;
                    obstacleHeight=nextObstacleHeight;
                    obstacleKind=nextObstacleKind;
                    // During a run the gap is 1.35 seconds of travel minus up to 36, shrinking by
                    // 12 per game second. At runSeconds 2 and speed 222 that is 299 - 24 = 275,
                    // plus 0..35. The demo uses a gap of 215.
                    int gap=playing?(int)(speed*1.35)-(int)Math.Min(36,runSeconds*12):215;
                    nextObstacleX=obstacleX+gap+random.Next(36);
                    nextObstacleKind=random.Next(playing?4:3);
                    // Kind 3 appears only during runs and is always 24 high. Other obstacles are
                    // 34 to 40 high in a run and 10 to 17 in the demo.
                    nextObstacleHeight=nextObstacleKind==3?24:random.Next(playing?34:10,playing?41:18);
                    if(!playing)speed=156+random.Next(15);
                }
                // In the demo the character jumps automatically when an obstacle enters x 58..94,
                // with a slightly randomized length and height.
                if(!playing&&jumpTime<0&&obstacleX<94&&obstacleX>58){jumpTime=0;jumpLength=.88+random.NextDouble()*.1;jumpHeight=49+random.NextDouble()*5;}
            }
            if(jumpTime>=0){jumpTime+=delta;if(jumpTime>=jumpLength)jumpTime=-1;}
            // This consumes a buffered press on landing.
            if(playing&&!gameOver&&jumpTime<0&&elapsed<jumpQueuedUntil)
            {
                jumpTime=0;
                jumpQueuedUntil=-1;
                jumpLength=.94;
                jumpHeight=54;
            }
            // The character's hitbox spans x 52..80, and each post is 15 wide.
            bool obstacleOverlap=obstacleX<80&&obstacleX+15>52;
            if(obstacleKind==3)obstacleOverlap|=obstacleX+70<80&&obstacleX+85>52;
            if(playing&&!gameOver&&obstacleOverlap)
            {
                double progress=jumpTime<0?0:jumpTime/jumpLength;
                // The height follows the parabola 4h·p(1-p), which peaks at h when p is 0.5. With
                // h 54 and p 0.2 it gives 34.56, which clears an obstacle 34 high (threshold 33)
                // but not one 36 high (threshold 35).
                double charHeight=jumpTime<0?0:4*jumpHeight*progress*(1-progress);
                if(charHeight<Math.Max(6,obstacleHeight-1))
                {
                    gameOver=true;
                    failedAt=now;
                    SaveBest();
                }
            }
            // A blink lasting 0.12 game seconds is scheduled every 2 to 6 game seconds.
            if(elapsed>blinkAt){blinkUntil=elapsed+.12;blinkAt=elapsed+2+random.NextDouble()*4;}
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.None;
            int ground=Height-14;
            using(Pen pen=new Pen(Color.FromArgb(28,28,28),2))
            {
                g.DrawLine(pen,0,ground,Width,ground);
                // Specks scroll at 0.72 of the ground speed, wrap across the width, and are 2 to 7
                // pixels wide.
                foreach(Point f in flecks){int px=(int)((f.X-offset*.72)%Width);if(px<0)px+=Width;g.FillRectangle(Brushes.Black,px,ground+f.Y,2+f.X%6,1);}
                DrawObstacle(g,pen,(int)obstacleX,ground,obstacleHeight,obstacleKind);
                DrawObstacle(g,pen,(int)nextObstacleX,ground,nextObstacleHeight,nextObstacleKind);
                double p=jumpTime<0?0:jumpTime/jumpLength;
                // This is the same parabola the collision check uses, so what is drawn matches
                // what is hit.
                int height=jumpTime<0?0:(int)(4*jumpHeight*p*(1-p));
                int y=ground-28-height,cx=49;
                // The idle bob applies only while the character is on the ground.
                int bob=jumpTime<0?(int)(Math.Sin(elapsed*12)*1.2):0;y+=bob;
                g.FillRectangle(Brushes.White,cx+8,y+15,15,11);
                g.DrawRectangle(pen,cx+8,y+15,15,11);
                Point[] cap={new Point(cx,y+16),new Point(cx+2,y+8),new Point(cx+8,y+2),new Point(cx+16,y),new Point(cx+25,y+3),new Point(cx+31,y+10),new Point(cx+32,y+16)};
                g.FillPolygon(Brushes.White,cap);g.DrawPolygon(pen,cap);
                g.FillRectangle(Brushes.Black,cx+8,y+8,4,3);g.FillRectangle(Brushes.Black,cx+20,y+5,3,4);
                if(elapsed<blinkUntil){g.DrawLine(pen,cx+12,y+20,cx+15,y+20);g.DrawLine(pen,cx+19,y+20,cx+22,y+20);}
                else{g.FillRectangle(Brushes.Black,cx+12,y+19,2,3);g.FillRectangle(Brushes.Black,cx+19,y+19,2,3);}
                // While running the feet alternate every 1/8 game second, and they stay spread
                // while airborne.
                int feetSpread=jumpTime>=0?3:(((int)(elapsed*8))%2==0?0:3);
                g.DrawLine(pen,cx+10,y+28,cx+14-feetSpread,y+28);g.DrawLine(pen,cx+20,y+28,cx+24+feetSpread,y+28);
                // Dust marks are drawn during the first 18% of a jump.
                if(jumpTime>=0&&p<.18){g.DrawLine(pen,37,ground-1,41,ground-4);g.DrawLine(pen,33,ground-7,37,ground-7);}
            }
            TextRenderer.DrawText(g,playing?"本次 "+(int)runDistance+" m":"点击 / 空格开始",captionFont,new Point(0,2),Color.FromArgb(100,100,100),Color.White);
            // The best shown includes the current run, so a new record appears before it is saved.
            TextRenderer.DrawText(g,"最远 "+Math.Max(bestDistance,(int)runDistance)+" m",captionFont,new Rectangle(Width-115,1,115,18),Color.FromArgb(100,100,100),TextFormatFlags.Right);
            // The countdown is the number of whole seconds until the demo returns, never below 0.
            if(gameOver)TextRenderer.DrawText(g,"点击/空格重开 · "+Math.Max(0,(int)Math.Ceiling(3-(clock.Elapsed.TotalSeconds-failedAt)))+" 秒后演示",captionFont,new Rectangle(118,40,Width-120,24),Color.Black,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        }
        private static void DrawObstacle(Graphics g,Pen pen,int x,int ground,int height,int kind)
        {
            // Kind 3 draws two posts, kind 0 draws a box with a mark, kind 1 draws a sloped
            // outline, and any other kind draws a post with side branches.
            if(kind==3){g.DrawRectangle(pen,x,ground-height,13,height);g.DrawRectangle(pen,x+70,ground-height,13,height);return;}
            if(kind==0){g.DrawRectangle(pen,x,ground-height,13,height);g.DrawLine(pen,x+5,ground-height+5,x+9,ground-height+5);return;}
            if(kind==1){g.DrawLines(pen,new[]{new Point(x,ground),new Point(x+2,ground-height+5),new Point(x+9,ground-height),new Point(x+17,ground-5),new Point(x+17,ground)});return;}
            g.DrawLine(pen,x+8,ground,x+8,ground-height);g.DrawLines(pen,new[]{new Point(x+2,ground-8),new Point(x+2,ground-14),new Point(x+8,ground-10),new Point(x+14,ground-16),new Point(x+14,ground-10)});
        }
        protected override void Dispose(bool disposing)
        {
            // SaveBest here keeps a record from a run still in progress when the control is
            // disposed.
            if(disposing){timer.Stop();timer.Dispose();clock.Stop();captionFont.Dispose();SaveBest();}
            base.Dispose(disposing);
        }
    }
}
