/*
 * Opens a 372 by 100 window filled by an UpdateGame control and runs its message loop on a
 * single-threaded apartment thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenveVex
{
    internal static class UpdateGameExample
    {
        [STAThread]
        private static void Main()
        {
            Form form=new Form{Text="香菇头小游戏",ClientSize=new Size(372,100)};
            form.Controls.Add(new UpdateGame{Dock=DockStyle.Fill});
            Application.Run(form);
        }
    }
}
