/*
 * A freehand drawing control that records each mouse press, drag and release as one stroke of
 * points, then repaints every stroke as a black antialiased polyline. The mouse handlers append
 * points to the shared Lines list and call Invalidate, which schedules OnPaint. Undo and Clear
 * edit the same list and repaint.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace AddinMenu
{
    public class DrawingSurface : Control
    {
        /// <summary>
        /// Each inner list is one stroke, with its points in the order they arrived; the last entry
        /// is the stroke being drawn.
        /// </summary>
        public List<List<Point>> Lines = new List<List<Point>>();
        /// <summary>
        /// Set on mouse down and cleared on mouse up, so moves with no press in progress add no
        /// points.
        /// </summary>
        private bool drawing;
        private System.ComponentModel.IContainer components;

        public DrawingSurface()
        {
            // Double buffering avoids flicker from the full repaint on every mouse move.
            this.DoubleBuffered = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Lines.Add(new List<Point>());
            Lines.Last().Add(e.Location);
            drawing = true;
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (drawing)
            {
                Lines.Last().Add(e.Location);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (drawing)
            {
                drawing = false;
                Lines.Last().Add(e.Location);
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (var line in Lines)
            {
                // A stroke just begun on mouse down holds one point until the mouse moves or is
                // released, and DrawLines needs at least two.
                if (line.Count > 1) e.Graphics.DrawLines(Pens.Black, line.ToArray());
            }
        }

        public void Undo()
        {
            // Removes the newest stroke; on an empty list it does nothing.
            if (Lines.Count > 0)
            {
                Lines.RemoveAt(Lines.Count - 1);
                Invalidate();
            }
        }

        public void Clear()
        {
            Lines.Clear();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
