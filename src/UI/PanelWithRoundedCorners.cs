/*
 * A Drawable that paints a rounded rectangle in Color, inset 10 pixels from each edge, over a
 * GhostWhite background. It repaints when the color, size or load state changes.
 */
using System;
using Eto.Forms;
using Eto.Drawing;

namespace ChonkRhino8.UI
{
	public class PanelWithRoundedCorners : Drawable
	{
		protected float radius = 0.0F;

		Color m_color;

		public Color Color
		{
			get { return m_color; }

			set
			{
				// Assigning the same color is a no-op, which avoids a needless repaint.
				if (m_color == value)
					return;

				m_color = value;

				Invalidate();
			}
		}

		public PanelWithRoundedCorners(float x, float y, float width, float height, float radius, Color color)
		{
			this.radius = radius;
			Size = new Size((int)width, (int)height);
			m_color = color;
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
			var graphics = e.Graphics;

			graphics.FillRectangle(Colors.GhostWhite, 0, 0, Size.Width, Size.Height);

			// For example, at 200 × 50 the rounded rectangle is (10, 10, 180, 30), with radius as
			// the corner radius.
			IGraphicsPath path = GraphicsPath.GetRoundRect(new RectangleF(10, 10, Size.Width - 20, Size.Height - 20), radius);

			graphics.SetClip(path);

			// Clear only affects the clipped region, so the color fills just the rounded shape.
			graphics.Clear(new SolidBrush(Color));
		}
	}
}
