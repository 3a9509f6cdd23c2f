/*
 * A widget that paints nothing itself, handing its colour function to Backdrop and keeping the
 * default cursor.
 */
using System;
using System.Drawing;

namespace AzimuthMapper
{
    internal sealed class Rule : Widget
    {
        readonly Func<Color> color;

        public Rule(Func<Color> c)
        {
            color = c;
            Backdrop = c;
            Cursor = System.Windows.Forms.Cursors.Default;
        }

        protected override void Draw(Graphics g)
        {
        }
    }
}
