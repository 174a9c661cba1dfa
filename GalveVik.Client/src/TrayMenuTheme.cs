/*
 * Restyles a tray ContextMenuStrip in dark brand colors. Apply sets the menu's colors, font and a
 * custom renderer, styles the items already present, and hooks ItemAdded so items added later are
 * styled the same way. The renderer pairs a color table that replaces the professional renderer's
 * menu colors with an override that picks the text color of each item.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalveVik.Client;

/// <summary>
/// Brand chrome for the tray ContextMenuStrip. WinForms draws its default light renderer unless told
/// otherwise, so the brand theme is applied here.
/// </summary>
internal static class TrayMenuTheme
{
    private static readonly Color Card = ColorTranslator.FromHtml("#1E222B");    // brand colors restated for System.Drawing
    private static readonly Color Ink = ColorTranslator.FromHtml("#EAEEF5");
    private static readonly Color Accent = ColorTranslator.FromHtml("#16B8A6");
    private static readonly Color Line = ColorTranslator.FromHtml("#2A303B");

    /// <summary>
    /// Each call adds one more ItemAdded handler, so calling it twice on the same menu styles every
    /// later item twice.
    /// </summary>
    public static void Apply(ContextMenuStrip menu)
    {
        menu.BackColor = Card;
        menu.ForeColor = Ink;
        menu.ShowImageMargin = false;
        menu.Font = new Font("Segoe UI", 9.75f);
        menu.Renderer = new BrandRenderer();

        foreach (ToolStripItem it in menu.Items)
            Style(it);
        menu.ItemAdded += (_, e) => Style(e.Item);
    }

    private static void Style(ToolStripItem it)
    {
        it.ForeColor = Ink;
        it.BackColor = Card;
        // The right padding (18) is wider than the left (10), which leaves room after the text.
        it.Padding = new Padding(10, 5, 18, 5);
    }

    private sealed class BrandColors : ProfessionalColorTable
    {
        /// <summary>
        /// Turns off system-color mode for the table entries that are not overridden below.
        /// </summary>
        public BrandColors() => UseSystemColors = false;

        public override Color ToolStripDropDownBackground => Card;
        public override Color ImageMarginGradientBegin => Card;
        public override Color ImageMarginGradientMiddle => Card;
        public override Color ImageMarginGradientEnd => Card;
        public override Color MenuBorder => Line;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => Accent;
        public override Color MenuItemSelectedGradientBegin => Accent;
        public override Color MenuItemSelectedGradientEnd => Accent;
        public override Color MenuItemPressedGradientBegin => Accent;
        public override Color MenuItemPressedGradientEnd => Accent;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Line;
    }

    private sealed class BrandRenderer : ToolStripProfessionalRenderer
    {
        public BrandRenderer() : base(new BrandColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // A selected item is drawn on the Accent fill from BrandColors, so its text turns
            // white; every other item keeps Ink.
            e.TextColor = e.Item.Selected ? Color.White : Ink;
            base.OnRenderItemText(e);
        }
    }
}
