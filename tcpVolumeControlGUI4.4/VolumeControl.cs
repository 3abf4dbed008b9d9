/*
 * A WinForms panel that draws an editable level graph and lets the user set four integers with the
 * mouse: A, B, Min and Max. Values live on a logical scale of GraphMin to GraphMax, and
 * YLogicaltoPhysical and YPhysicaltoLogical convert between that scale and pixel rows of the plot
 * area. On mouse down a hit test picks a handle, and the control swaps its MouseMove handler from
 * hover tracking to dragging until mouse up. OnPaint recomputes the hit rectangles from the
 * current values, so hit tests use the positions from the last paint. Params packs and unpacks the
 * four values as an AGCParams.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using static PELVELIX.Configuration;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// The plot area is inset GraphMargin pixels from every edge, with inner vertical lines
    /// EdgeMargin further in. A sits on the left inner line, B on the right inner line, and the Min
    /// and Max bars sit in the strip between the right inner line and the right edge.
    /// </summary>
    public class VolumeControl : Panel
    {
        /// <summary>
        /// These attributes hide Params from the property grid and keep the designer from writing
        /// it into generated code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PELVELIX.Configuration.AGCParams Params { get {
            // Each read builds a new AGCParams, so changing the returned object does not change
            // the control. Speed and type are always 100 and 0.
            return new AGCParams
            {
                A = A,
                B = B,
                max = Max,
                min = Min,
                speed = 100,
                type = 0
            };
        } set {
            // The setter goes through the public properties, so each of the four assignments calls
            // Invalidate. The incoming speed and type are ignored.
            A = value.A;
            B = value.B;
            Max = value.max;
            Min = value.min;
        } }

        /// <summary>
        /// Setting Title does not call Invalidate, so new text shows up at the next repaint.
        /// </summary>
        public string Title { get { return _title; } set { _title = value; } }
        /// <summary>
        /// These setters take any int. Only dragging clamps a value to GraphMin..GraphMax, so a
        /// value set in code can be drawn outside the plot area.
        /// </summary>
        public int A { get { return _A; } set { _A = value; Invalidate(); } }
        public int B { get { return _B; } set { _B = value; Invalidate(); } }
        public int Max { get { return _max; } set { _max = value; Invalidate(); } }
        public int Min { get { return _min; } set { _min = value; Invalidate(); } }

        /// <summary>
        /// These are the hit-test and drawing rectangles for the four handles. updateBounds
        /// rebuilds them from the current values.
        /// </summary>
        private Rectangle MinBounds, ABounds, BBounds, MaxBounds;
        private int _A, _B, _min, _max;
        private string _title;
        /// <summary>
        /// _hoverover is the handle under a free-moving cursor and gets an outline. _mouseon is the
        /// handle being dragged and gets filled.
        /// </summary>
        private Segment _hoverover, _mouseon;
        private IContainer components;

        /// <summary>
        /// These are static, so changing them moves the layout of every instance at its next paint.
        /// </summary>
        public static int GraphMargin = 20,
            EdgeMargin = 40;
        /// <summary>
        /// GraphMin..GraphMax (35..105) is the logical range mapped onto the plot height. Values at
        /// or below OffThreshold are labelled "Off", and that level is drawn as a grid line.
        /// </summary>
        private static int BoundMargin = 5,
            OffThreshold = 38,
            GraphMin = 35,
            GraphMax = 105;

        private enum Segment { Min, Max, A, B, None };

        public VolumeControl()
        {
            InitializeComponent();

            // With double buffering, each repaint during a drag is drawn off-screen first.
            DoubleBuffered = true;

            _hoverover = Segment.None;
            _mouseon = Segment.None;
            // The fields still hold zero here, so these rectangles only last until the first
            // OnPaint recomputes them.
            updateBounds();

            // Only one of the two MouseMove handlers is attached at a time. Mouse down and mouse
            // up swap them.
            MouseMove += VolumeControl_MouseMove;
            MouseDown += VolumeControl_MouseDown;
            MouseUp += VolumeControl_MouseUp;

            // The default Min is one above OffThreshold, so it starts as the lowest value that
            // gets a number instead of "Off".
            _A = 60; _B = 100; _max = 100; _min = OffThreshold + 1;
            _title = "";

            Invalidate();
        }

        /// <summary>
        /// Hover goes back to the handle that was just dragged, so it stays outlined after release.
        /// </summary>
        void VolumeControl_MouseUp(object sender, MouseEventArgs e)
        {
            _hoverover = _mouseon;
            _mouseon = Segment.None;
            MouseMove -= VolumeControl_MouseMoveSelected;
            MouseMove += VolumeControl_MouseMove;
        }

        /// <summary>
        /// A press anywhere switches to drag mode, even one that misses every handle. In that case
        /// _mouseon is None and dragging changes nothing.
        /// </summary>
        void VolumeControl_MouseDown(object sender, MouseEventArgs e)
        {
            MouseMove -= VolumeControl_MouseMove;
            MouseMove += VolumeControl_MouseMoveSelected;
            // Overlapping handles are resolved in this order: Min, then Max, then A, then B.
            if (MinBounds.Contains(e.Location))
                _mouseon = Segment.Min;
            else if (MaxBounds.Contains(e.Location))
                _mouseon = Segment.Max;
            else if (ABounds.Contains(e.Location))
                _mouseon = Segment.A;
            else if (BBounds.Contains(e.Location))
                _mouseon = Segment.B;
            else
                _mouseon = Segment.None;

            _hoverover = Segment.None;

            Invalidate();
        }

        /// <summary>
        /// The drag handler writes the backing fields directly, so it avoids the per-property
        /// Invalidate and repaints once at the end.
        /// </summary>
        void VolumeControl_MouseMoveSelected(object sender, MouseEventArgs e)
        {
            // Moves outside the client area are ignored, so the value keeps its last in-bounds
            // position.
            if (!ClientRectangle.Contains(e.Location))
                return;
            switch (_mouseon)
            {
                case Segment.A:
                    // Example with client height 240: y = 121 converts to 69, and the clamp keeps
                    // results within 35..105. Nothing keeps Min below Max or orders A against B.
                    _A = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.B:
                    _B = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.Max:
                    _max = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.Min:
                    _min = Math.Min(Math.Max(YPhysicaltoLogical(e.Y), GraphMin), GraphMax);
                    break;
                case Segment.None:
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Hover uses the same hit-test order as MouseDown. It repaints on every move, even when
        /// the hovered handle has not changed.
        /// </summary>
        void VolumeControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (MinBounds.Contains(e.Location))
                _hoverover = Segment.Min;
            else if (MaxBounds.Contains(e.Location))
                _hoverover = Segment.Max;
            else if (ABounds.Contains(e.Location))
                _hoverover = Segment.A;
            else if (BBounds.Contains(e.Location))
                _hoverover = Segment.B;
            else
                _hoverover = Segment.None;
            Invalidate();
        }

        /// <summary>
        /// Each handle is centred vertically on the pixel row of its value and is 2*BoundMargin
        /// tall.
        /// </summary>
        private void updateBounds()
        {
            // The Min and Max bars span from Right-50 to Right-20 with the default margins, which
            // is inside the strip right of the right inner line.
            MinBounds = new Rectangle(new Point(ClientRectangle.Right - GraphMargin - EdgeMargin + 2 * BoundMargin, YLogicaltoPhysical(_min) - BoundMargin),
                                        new Size(EdgeMargin - 2 * BoundMargin, 2 * BoundMargin));
            MaxBounds = new Rectangle(new Point(ClientRectangle.Right - GraphMargin - EdgeMargin + 2 * BoundMargin, YLogicaltoPhysical(_max) - BoundMargin),
                                        new Size(EdgeMargin - 2 * BoundMargin, 2 * BoundMargin));
            // A and B are 10x10 squares centred on the left and right inner lines. They are drawn
            // as circles.
            ABounds = new Rectangle(new Point(ClientRectangle.Left + GraphMargin + EdgeMargin - BoundMargin, YLogicaltoPhysical(_A) - BoundMargin),
                                        new Size(2 * BoundMargin, 2 * BoundMargin));
            BBounds = new Rectangle(new Point(ClientRectangle.Right - GraphMargin - EdgeMargin - BoundMargin, YLogicaltoPhysical(_B) - BoundMargin),
                                            new Size(2 * BoundMargin, 2 * BoundMargin));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            int minline = YLogicaltoPhysical(_min);
            int maxline = YLogicaltoPhysical(_max);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The bounds are refreshed on every paint, so they follow both value changes and
            // resizes.
            updateBounds();


            using (Brush blank = new SolidBrush(Color.White))
                e.Graphics.FillRectangle(blank, ClientRectangle);

            using (Pen grid = new Pen(Color.Gray, 1.0f))
            {
                //Draw grid lines
                Point p1 = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Top + GraphMargin),
                        p2 = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Top + GraphMargin);//top
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Bottom - GraphMargin);
                p2 = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Bottom - GraphMargin);//bottom
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Top + GraphMargin);
                p2 = new Point(ClientRectangle.Left + GraphMargin, ClientRectangle.Bottom - GraphMargin);//left
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Top + GraphMargin);
                p2 = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Bottom - GraphMargin);//left inner
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Top + GraphMargin);
                p2 = new Point(ClientRectangle.Right - GraphMargin, ClientRectangle.Bottom - GraphMargin);//right
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Top + GraphMargin);
                p2 = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Bottom - GraphMargin);//right inner
                e.Graphics.DrawLine(grid, p1, p2);

                p1 = new Point(ClientRectangle.Left + GraphMargin, YLogicaltoPhysical(OffThreshold));
                p2 = new Point(ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(OffThreshold));//off line
                e.Graphics.DrawLine(grid, p1, p2);
            }

            // The translucent grey band runs across the full width between the Max and Min rows.
            using (Brush shade = new SolidBrush(Color.FromArgb(100, 200, 200, 200)))
            {
                using (Pen ends = new Pen(Color.Black, 2.0f))
                {
                    //draw fade from max
                    e.Graphics.FillRectangle(shade, new Rectangle(0, maxline, ClientRectangle.Width, minline - maxline));

                    //draw slopes
                    Point p1 = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, minline);
                    // Short horizontal strokes in the right strip mark the Min and Max levels.
                    Point p2 = new Point(ClientRectangle.Right - GraphMargin, minline);
                    e.Graphics.DrawLine(ends, p1, p2);
                    p1 = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, maxline);
                    p2 = new Point(ClientRectangle.Right - GraphMargin, maxline);
                    e.Graphics.DrawLine(ends, p1, p2);

                    // This slope joins B on the right inner line to A on the left inner line. The
                    // axis labels below put A above "60" and B above "100".
                    p1 = new Point(ClientRectangle.Right - GraphMargin - EdgeMargin, YLogicaltoPhysical(_B));
                    p2 = new Point(ClientRectangle.Left + GraphMargin + EdgeMargin, YLogicaltoPhysical(_A));
                    e.Graphics.DrawLine(ends, p1, p2);


                    //draw A and B boxes circles
                    e.Graphics.DrawEllipse(ends, ABounds);
                    e.Graphics.DrawEllipse(ends, BBounds);

                    //outline active shape
                    using (Pen activedraw = new Pen(Color.Black, 2.0f))
                    {

                        // The hover outline is a rectangle even for the round A and B handles.
                        switch (_hoverover)
                        {
                            case Segment.A:
                                e.Graphics.DrawRectangle(activedraw, ABounds);
                                break;
                            case Segment.B:
                                e.Graphics.DrawRectangle(activedraw, BBounds);
                                break;
                            case Segment.Max:
                                e.Graphics.DrawRectangle(activedraw, MaxBounds);
                                break;
                            case Segment.Min:
                                e.Graphics.DrawRectangle(activedraw, MinBounds);
                                break;
                            case Segment.None:
                                break;
                        }

                        //fill mouseon shape
                        using (Brush filldraw = new SolidBrush(Color.Black))
                        {
                            // The dragged handle is filled in its own shape: circles for A and B,
                            // bars for Min and Max.
                            switch (_mouseon)
                            {
                                case Segment.A:
                                    e.Graphics.FillEllipse(filldraw, ABounds);
                                    break;
                                case Segment.B:
                                    e.Graphics.FillEllipse(filldraw, BBounds);
                                    break;
                                case Segment.Max:
                                    e.Graphics.FillRectangle(filldraw, MaxBounds);
                                    break;
                                case Segment.Min:
                                    e.Graphics.FillRectangle(filldraw, MinBounds);
                                    break;
                                case Segment.None:
                                    break;
                            }

                            //draw labels
                            using (Font f = new Font("Lucidia Console", 8))
                            {

                                //draw a label
                                using (Brush b = new SolidBrush(Color.Black))
                                {
                                    // Each value label is raised by BoundMargin so the text sits
                                    // roughly level with its handle.
                                    e.Graphics.DrawString(_getLabel(_A), f, b, GraphMargin, YLogicaltoPhysical(_A) - BoundMargin, new StringFormat());
                                    e.Graphics.DrawString(_getLabel(_B), f, b, ClientRectangle.Right - GraphMargin - EdgeMargin + BoundMargin,
                                                                                YLogicaltoPhysical(_B) - BoundMargin, new StringFormat());
                                    e.Graphics.DrawString(_getLabel(_min), f, b, ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(_min) - BoundMargin, new StringFormat());
                                    e.Graphics.DrawString("min", f, b, ClientRectangle.Right - GraphMargin - EdgeMargin - 25, YLogicaltoPhysical(_min) - BoundMargin, new StringFormat());

                                    e.Graphics.DrawString(_getLabel(_max), f, b, ClientRectangle.Right - GraphMargin, YLogicaltoPhysical(_max) - BoundMargin, new StringFormat());
                                    e.Graphics.DrawString("max", f, b, ClientRectangle.Right - GraphMargin - EdgeMargin - 25, YLogicaltoPhysical(_max) - BoundMargin, new StringFormat());

                                    // This centred format is reused for the remaining labels.
                                    // DirectionVertical is added only after the horizontal ones
                                    // are drawn, so this order matters.
                                    StringFormat middle = new StringFormat();
                                    middle.Alignment = StringAlignment.Center;
                                    e.Graphics.DrawString(_title ?? "", f, b, (ClientRectangle.Right - ClientRectangle.Left) / 2, ClientRectangle.Top, middle);

                                    e.Graphics.DrawString("60", f, b, ClientRectangle.Left + GraphMargin + EdgeMargin, ClientRectangle.Bottom - GraphMargin, middle);
                                    e.Graphics.DrawString("100", f, b, ClientRectangle.Right - GraphMargin - EdgeMargin, ClientRectangle.Bottom - GraphMargin, middle);

                                    e.Graphics.DrawString("Input (Ambient)", f, b, (ClientRectangle.Right - ClientRectangle.Left) / 2, ClientRectangle.Bottom - GraphMargin, middle);

                                    // The output axis label is drawn vertically at the left edge,
                                    // centred on half the client height.
                                    middle.FormatFlags |= StringFormatFlags.DirectionVertical;
                                    e.Graphics.DrawString("Output (Speaker)", f, b, ClientRectangle.Left, (ClientRectangle.Bottom - ClientRectangle.Top) / 2, middle);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Values at or below OffThreshold show as "Off". For example, 38 gives "Off" and 39 gives
        /// "39".
        /// </summary>
        private string _getLabel(int value)
        {
            String s = "Off";
            if (value > OffThreshold)
                s = value.ToString("D");
            return s;
        }

        /// <summary>
        /// This is a linear map in floating point, truncated to int. With a client rectangle of
        /// height 240 starting at 0, logical 35 gives row 220, 105 gives 20 and 70 gives 120.
        /// Values outside 35..105 land outside the plot.
        /// </summary>
        private int YLogicaltoPhysical(int logical)
        {
            double p = ClientRectangle.Bottom - 1.0 * GraphMargin - (ClientRectangle.Height - 2.0 * GraphMargin) * (logical - GraphMin) / (GraphMax - GraphMin);
            return (int)p;
        }

        /// <summary>
        /// This inverts YLogicaltoPhysical using integer arithmetic, so each division truncates.
        /// With height 240, row 120 gives 70*100/200 + 35 = 70, and row 121 gives 6930/200 = 34,
        /// plus 35 = 69.
        /// </summary>
        private int YPhysicaltoLogical(int physical)
        {
            double l = (GraphMax - GraphMin) * (ClientRectangle.Bottom - physical - GraphMargin) / (ClientRectangle.Height - 2 * GraphMargin) + GraphMin;
            return (int)l;
        }

        /// <summary>
        /// Only the components container is disposed here. The pens, brushes and fonts are scoped
        /// to OnPaint.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
