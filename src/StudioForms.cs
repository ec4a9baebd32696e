/*
 * Provides a floating panel, a tooltip and a menu renderer that share the StudioTheme colours.
 * GlassRail is a borderless, semi-transparent form that holds one docked control. It clips its
 * window region to a rounded shape, optionally cut to a screen rectangle. StudioHints owner-draws
 * tooltips sized to their wrapped text, and StudioMenuRenderer paints strips flat with rounded
 * hover fills.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
class GlassRail : Form {
    /// <summary>
    /// Read through CreateParams, so it must be set before the window handle is created.
    /// </summary>
    public bool KeyboardInput;
    public Func<GraphicsPath> ShapeFactory;
    /// <summary>
    /// Given in screen coordinates and moved into form coordinates by UpdateClip, which is why
    /// moving the form rebuilds the region.
    /// </summary>
    private Rectangle? canvasClip;
    public void RefreshShape() { UpdateClip(); Invalidate(); }
    public void SetCanvasClip(Rectangle value) {
        // Skips rebuilding the region when the rectangle is unchanged.
        if (canvasClip.HasValue && canvasClip.Value == value) return;
        canvasClip = value;
        UpdateClip();
    }
    /// <summary>
    /// Skips forms smaller than 24 pixels. It disposes the previous Region only after the new one
    /// is assigned.
    /// </summary>
    private void UpdateClip() { if (Width < 24 || Height < 24) return; using (var path = ShapeFactory == null ? StudioTheme.Round(new RectangleF(0, 0, Width, Height), Math.Min(13, Math.Min(Width, Height) / 2f)) : ShapeFactory()) { var region = new Region(path); if (canvasClip.HasValue) { var rail = canvasClip.Value; rail.Offset(-Left, -Top); region.Intersect(rail); } var old = Region; Region = region; if (old != null) old.Dispose(); } }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); UpdateClip(); }
    /// <summary>
    /// Showing the rail does not take activation away from the window that is active.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 128; if (!KeyboardInput) p.ExStyle |= 0x8000000; return p; } }
    public GlassRail(Control content) { FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; BackColor = StudioTheme.Card; ForeColor = StudioTheme.Text; Opacity = 0.89; Padding = new Padding(1); Controls.Add(content); content.Dock = DockStyle.Fill; }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); UpdateClip(); }
    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var path = StudioTheme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 13)) using (var pen = new Pen(StudioTheme.Border)) e.Graphics.DrawPath(pen, path); }
}
class StudioHints : ToolTip {
    /// <summary>
    /// Popup sizes each tip to its text, wrapped at 340 pixels, plus 22 by 18 of padding. Draw
    /// insets the text by 11 and 9 pixels to match that padding.
    /// </summary>
    public StudioHints() { InitialDelay = 900; ReshowDelay = 900; AutoPopDelay = 12000; ShowAlways = true; OwnerDraw = true; BackColor = StudioTheme.Card; ForeColor = StudioTheme.Text; Popup += new PopupEventHandler((s, e) => { string text = activeText ?? GetToolTip(e.AssociatedControl); activeText = null; e.ToolTipSize = TextRenderer.MeasureText(text, SystemFonts.MessageBoxFont, new Size(340, 0), TextFormatFlags.WordBreak) + new Size(22, 18); }); Draw += new DrawToolTipEventHandler((s, e) => { using (var fill = new SolidBrush(StudioTheme.Card)) e.Graphics.FillRectangle(fill, e.Bounds); using (var pen = new Pen(StudioTheme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1); TextRenderer.DrawText(e.Graphics, e.ToolTipText, SystemFonts.MessageBoxFont, new Rectangle(11, 9, e.Bounds.Width - 22, e.Bounds.Height - 18), StudioTheme.Text, TextFormatFlags.WordBreak); }); }
    private string activeText;
    /// <summary>
    /// Stored so Popup measures the text passed to Show, which GetToolTip would not return. Popup
    /// clears it, so later hover tips measure their own text.
    /// </summary>
    public void ShowHint(string text, Control control, int x, int y) { activeText = text; Show(text, control, x, y, 12000); }
}
class StudioMenuRenderer : ToolStripProfessionalRenderer {
    public StudioMenuRenderer() { RoundedEdges = false; }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { using (var fill = new SolidBrush(StudioTheme.Card)) e.Graphics.FillRectangle(fill, e.AffectedBounds); }
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
    /// <summary>
    /// Menu bars get no border; drop-downs and other strips get a one-pixel frame.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { if (e.ToolStrip is MenuStrip) return; using (var pen = new Pen(StudioTheme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1); }
    /// <summary>
    /// Only selected, enabled items get the rounded fill, inset 4 pixels on each side.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) { if (!e.Item.Selected || !e.Item.Enabled) return; e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var p = StudioTheme.Round(new RectangleF(4, 1, e.Item.Width - 8, e.Item.Height - 2), 6)) using (var b = new SolidBrush(StudioTheme.Hover)) e.Graphics.FillPath(b, p); }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? StudioTheme.Text : StudioTheme.Muted; base.OnRenderItemText(e); }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { e.ArrowColor = StudioTheme.Muted; base.OnRenderArrow(e); }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) { using (var pen = new Pen(StudioTheme.Border)) e.Graphics.DrawLine(pen, 14, e.Item.Height / 2, e.Item.Width - 14, e.Item.Height / 2); }
    /// <summary>
    /// Draws the same tick at fixed coordinates for every checked item, ignoring the item's own
    /// check image.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var pen = new Pen(StudioTheme.Accent, 2)) e.Graphics.DrawLines(pen, new[] { new Point(9, 16), new Point(13, 20), new Point(20, 12) }); }
}
