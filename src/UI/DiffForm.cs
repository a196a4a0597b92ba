/*
 * Small window with an Other–Current slider that drives a DiffConduit's Percentage and redraws the
 * active view. The raw slider value passes through a cosine ease before it reaches the conduit. A
 * disabled slider still sits at the middle, and the conduit starts at 50 either way. Closing the
 * window disables the conduit and redraws all views so the overlay disappears.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace ChonkRhino8.UI;

internal class DiffForm : Form
{
    /// <summary>
    /// The conduit and document this form drives.
    /// </summary>
    private DiffConduit conduit;
    private RhinoDoc doc;

    /// <summary>
    /// Maps 0..100 onto 0..100 along half a cosine, slow near the ends and fast around 50; for
    /// example, 25 gives 50 × (1 - cos(π/4)) ≈ 14.6, which truncates to 14 on use, and 50 stays 50.
    /// </summary>
    public double SymmetricEaseInOut(int x)
    {
        var normalized = x / 100.0;
        return 50.0 * (1 - Math.Cos(Math.PI * normalized));
    }

    internal DiffForm(DiffConduit _conduit, RhinoDoc _doc, bool enableSlider)
    {
        conduit = _conduit;
        doc = _doc;

        Title = "Model Comparison";
        ClientSize = new Size(400, 100);
        Padding = new Padding(20);

        BackgroundColor = Colors.White;

        Font font = new(FontFamilies.Sans, 8, FontStyle.None);
        Color textColor = Colors.Gray;
        var left = new Label
        {
            Text = "Other",
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Font = font,
            TextColor = textColor
        };

        var right = new Label
        {
            Text = "Current",
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Font = font,
            TextColor = textColor
        };

        var slider = new CustomSlider
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 50,
            Width = 400,
            Height = 30
        };
        slider.Enabled = enableSlider; // When the models are identical disable. Materials and such are not diffed

        // The starting 50 is passed without easing, which matches because the ease also maps 50 to
        // 50.
        conduit.Percentage = slider.Value;
        doc.Views.ActiveView.Redraw();

        slider.ValueChanged += (sender, e) =>
        {
            // Each form compares against its own last value, starting at 50.
            if (slider.Value != lastPercentage)
            {
                conduit.Percentage = (int)SymmetricEaseInOut(slider.Value);
                doc.Views.ActiveView.Redraw();
                // Stores the raw slider value, not the eased Percentage.
                lastPercentage = slider.Value;
            }
        };
        var stackLayout = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(left, HorizontalAlignment.Left, false),
                new StackLayoutItem(slider, HorizontalAlignment.Center, true),
                new StackLayoutItem(right, HorizontalAlignment.Right, false)
            }
        };

        Content = stackLayout;
    }

    private int lastPercentage = 50;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The conduit is disabled before the redraw, so the redraw no longer shows its overlay.
        conduit.Enabled = false;
        doc.Views.Redraw();
    }
}
