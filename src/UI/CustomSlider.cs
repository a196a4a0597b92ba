/*
 * Hand-drawn horizontal slider made of a track inset by a fixed padding on each side, a filled
 * part up to the value, and a round handle. Pressing the primary button starts a drag; each move
 * and the release map the pointer's x to a value. The Value setter clamps that value, repaints,
 * and raises ValueChanged only when the stored value actually changes. Setting MinValue or
 * MaxValue repaints but does not re-clamp the current value.
 */
using Eto.Drawing;
using Eto.Forms;

namespace ChonkRhino8.UI;

public class CustomSlider : Drawable
{
    private int maxValue = 100;
    private int minValue;
    /// <summary>
    /// Horizontal inset of the track from each edge, shared by hit-testing and painting so the
    /// handle stays under the pointer.
    /// </summary>
    private readonly float padding = 20f;
    private bool isDragging;
    private int value = 50;

    public CustomSlider()
    {
        Size = new Size(300, 30);
        BackgroundColor = Colors.Transparent;

        MouseDown += OnMouseDown;
        MouseUp += OnMouseUp;
        MouseMove += OnMouseMove;

        Paint += OnPaint;
    }

    public int MinValue
    {
        get => minValue;
        set
        {
            minValue = value;
            Invalidate();
        }
    }

    public int MaxValue
    {
        get => maxValue;
        set
        {
            maxValue = value;
            Invalidate();
        }
    }

    public int Value
    {
        get => value;
        set
        {
            // Clamps into the range, so with the defaults 0 and 100 setting 130 stores 100; when
            // the clamped result equals the current value, no repaint or event happens.
            var clampedValue = Math.Max(minValue, Math.Min(maxValue, value));
            if (this.value != clampedValue)
            {
                this.value = clampedValue;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler<EventArgs> ValueChanged;

    private void OnMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Buttons == MouseButtons.Primary)
        {
            isDragging = true;
            UpdateValueFromPosition(e.Location);
        }
    }

    private void OnMouseUp(object sender, MouseEventArgs e)
    {
        if (isDragging)
        {
            isDragging = false;
            UpdateValueFromPosition(e.Location);
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (isDragging) UpdateValueFromPosition(e.Location);
    }

    private void UpdateValueFromPosition(PointF point)
    {
        // Example with a width of 300 and padding 20: x = 160 gives (160 - 20) / 260 ≈ 0.538, so
        // Value becomes 53; an x beyond either end of the track is clamped to that end first.
        var x = Math.Max(padding, Math.Min(Width - padding, point.X));
        var normalizedX = (x - padding) / (Width - 2 * padding);
        // The cast truncates, so MaxValue is reached only when the pointer is at or past the right
        // end of the track.
        Value = (int)(MinValue + normalizedX * (MaxValue - MinValue));
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        float trackHeight = 4;
        float handleSize = 10;

        var activeColor = Eto.Drawing.Color.FromArgb(0, 122, 255, 255);

        var activeBrush = Enabled ? new SolidBrush(activeColor) : Brushes.GhostWhite;
        var handleBrush = Enabled ? Brushes.White : Brushes.GhostWhite;

        var centerY = Height / 2 - trackHeight / 2;
        var trackRect = new RectangleF(padding, centerY, Width - 2 * padding, trackHeight);
        g.FillRectangle(Brushes.GhostWhite, trackRect);

        var activeRect = new RectangleF(padding, centerY,
            (Value - MinValue) / (float)(MaxValue - MinValue) * (Width - 2 * padding), trackHeight);
        g.FillRectangle(activeBrush, activeRect);
        // Only the brush created here is disposed; the shared GhostWhite brush from Brushes is
        // left alone.
        if (Enabled) activeBrush.Dispose();

        var normalizedValue = (Value - MinValue) / (float)(MaxValue - MinValue);
        var handleX = padding + normalizedValue * (Width - 2 * padding);
        var handleCenter = new PointF(handleX, Height / 2);

        // Draws five shadow discs whose radii grow from 12 to 20 and whose alpha falls as 40 × (20
        // - 4i) / 100, giving 6, 4, 3, 1 and 0.
        if (Enabled)
            for (var i = 1; i <= 5; i++)
            {
                var currentHandleSize = handleSize + i * 2;
                var currentAlpha = (20 - i * 4) / 100f;
                using var shadow = new SolidBrush(Eto.Drawing.Color.FromArgb(0, 0, 0, (int)(40f * currentAlpha)));
                var currentShadowRect = new RectangleF(handleCenter.X - currentHandleSize,
                    handleCenter.Y - currentHandleSize,
                    currentHandleSize * 2, currentHandleSize * 2);


                g.FillEllipse(shadow, currentShadowRect);
            }

        var handleRect = new RectangleF(handleCenter.X - handleSize, handleCenter.Y - handleSize,
            handleSize * 2, handleSize * 2);
        g.FillEllipse(handleBrush, handleRect);
    }
}
