/*
 * Clickable rounded panel that shows its text as a centred, bold, white label and changes colour
 * with the mouse: dark blue on enter, blue on leave and black on release.
 */
using Eto.Drawing;
using Eto.Forms;

namespace ChonkRhino8.UI;

public class ButtonWithRoundedCorners : PanelWithRoundedCorners
{
    public ButtonWithRoundedCorners(float x, float y, float width, float height, float radius, Color color, string text)
        : base(x, y, width, height, radius, color)
    {
        Text = text;
        var label = new Label
        {
            Text = text,
            TextAlignment = TextAlignment.Center,
            Font = new Font(FontFamilies.Sans, 10, FontStyle.Bold),
            TextColor = Colors.White,
            Width = 200,
            Height = 30
        };
        Content = label;
    }


    /// <summary>
    /// Stored apart from the label, so setting it after construction does not change the text on
    /// screen.
    /// </summary>
    public string Text { get; set; }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Color = Colors.Black;
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        Color = Colors.DarkBlue;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        Color = Colors.Blue;
    }
}
