/*
 * Shows a VolumeControl filling a plain window until the window is closed.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            form.Controls.Add(new VolumeControl { Dock = DockStyle.Fill });
            Application.Run(form);
        }
    }
}
