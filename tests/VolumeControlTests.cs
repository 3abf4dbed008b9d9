/*
 * Drives VolumeControl inside a real window. A subclass feeds mouse down, moves and up straight
 * into the control's handlers to drag a curve handle. The tests check the dragged value and its
 * clamping at the top of the graph, and that Params returns the AGC curve it was given.
 */
using System.Drawing;
using System.Windows.Forms;
using PELVELIX;
using WindowsFormsApplication1;
using Xunit;

public class VolumeControlTests
{
    // raises the control's own mouse events, as the window does
    class Mouse : VolumeControl
    {
        /// <summary>
        /// Presses at fromY, moves through each toY in turn, then releases at the last one; toY
        /// needs at least one value.
        /// </summary>
        public void Drag(int x, int fromY, params int[] toY)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, fromY, 0));
            foreach (int y in toY)
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, toY[toY.Length - 1], 0));
        }
    }

    [Fact]
    public void DraggingAHandleMovesItsValueClampedToTheGraph()
    {
        var control = new Mouse { Dock = DockStyle.Fill };
        using (var form = new Form { ClientSize = new Size(300, 320) })
        {
            form.Controls.Add(control);
            // The window is shown, its pending messages handled and the control repainted before
            // dragging, so the drag works on the laid-out control.
            form.Show();
            Application.DoEvents();
            control.Refresh();

            // 4 pixels a step from 35 at y = 300 up to 105 at y = 20; handle A stands at x = 60
            control.Drag(60, 300 - 4 * (60 - 35), 300 - 4 * (80 - 35));
            Assert.Equal(80, control.A);

            control.Refresh();
            // y = 5 lies above the graph's top at y = 20, so A stops at 105.
            control.Drag(60, 300 - 4 * (80 - 35), 5);
            Assert.Equal(105, control.A);
            Assert.Equal(100, control.B);
        }
    }

    [Fact]
    public void ParamsShowsAndReturnsTheAgcCurve()
    {
        var control = new VolumeControl { Params = new Configuration.AGCParams { A = 50, B = 90, min = 45, max = 95, speed = 7, type = 2 } };
        Assert.Equal(new[] { 50, 90, 45, 95 }, new[] { control.A, control.B, control.Min, control.Max });

        Configuration.AGCParams p = control.Params;
        // speed 7 and type 2 do not come back: Params is expected to return speed 100 and type 0
        // whatever was set.
        Assert.Equal(new[] { 50, 90, 45, 95, 100, 0 }, new[] { p.A, p.B, p.min, p.max, p.speed, p.type });
    }
}
