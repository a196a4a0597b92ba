/*
 * Thin line control that paints a 0.3-unit strip through the centre of its area, horizontal when
 * the control is at least as wide as it is tall and vertical otherwise. The colour defaults to
 * light grey. It repaints when its colour changes, when it is resized and after it loads.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace ChonkRhino8.UI;

public class Divider : Drawable
{
    Color m_color;
    const float width = 0.3f;
    public Color Color
    {
        get { return m_color; }
        set
        {
            if (m_color == value) return;
            m_color = value;
            Invalidate();
        }
    }

    public Orientation Orientation =>
        Width >= Height ? Orientation.Horizontal : Orientation.Vertical;

    public Divider(int width, int height)
    {
        m_color = Colors.LightGrey;
        this.Size = new Size(width, height);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Invalidate();
    }

    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Half the control's size gives the centre point, where the strip starts on its cross
        // axis.
        var centre = new PointF(Size / 2);
        e.Graphics.FillRectangle(Color, Orientation == Orientation.Horizontal
            ? new RectangleF(0, centre.Y, ClientSize.Width, width)
            : new RectangleF(centre.X, 0, width, ClientSize.Height));
    }
}
