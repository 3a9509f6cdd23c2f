using System;
using System.Drawing;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// A clickable surface: fills its <see cref="Backdrop"/> before drawing, shows the hand cursor,
    /// tracks the hover, and turns a button release inside it into <see cref="LeftClicked"/> or
    /// <see cref="RightClicked"/>. A disabled widget does not click.
    /// </summary>
    internal abstract class Widget : Surface
    {
        /// <summary>The colour behind the widget, read at paint time so it follows the theme.</summary>
        public Func<Color> Backdrop = () => Theme.P.Paper;

        public event EventHandler LeftClicked;
        public event EventHandler RightClicked;

        protected bool Hover { get; private set; }

        protected Widget()
        {
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.Fill(e.Graphics, ClientRectangle, Backdrop());
            base.OnPaint(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Hover = false;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!Enabled || !ClientRectangle.Contains(e.Location)) return;
            if (e.Button == MouseButtons.Left) OnLeftClick();
            else if (e.Button == MouseButtons.Right) RightClicked?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnLeftClick()
        {
            LeftClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
