/*
 * A custom-painted horizontal slider that keeps an integer Value between Minimum and Maximum and
 * raises ValueChanged only when the clamped value actually changes. The user moves it by
 * left-button dragging or with the Left, Right, Home and End keys. Painting and mouse mapping both
 * inset the track by 10 pixels at each end, so the knob is drawn where a click would place it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class StudioSlider : Control {
    private int maximum = 1, minimum, value;
    private TickStyle tickStyle;
    public int Minimum {
        get { return minimum; }
        set {
            // Minimum never goes below 0, and raising it past maximum pushes maximum up.
            // Reassigning Value then re-clamps the current value, for example from 2 up to a new
            // minimum of 5.
            minimum = Math.Max(0, value);
            if (maximum < minimum) maximum = minimum;
            Value = this.value;
            Invalidate();
        }
    }
    public TickStyle TickStyle {
        get { return tickStyle; }
        set { tickStyle = value; }
    }
    public int Maximum {
        get { return maximum; }
        set {
            // Maximum never falls below minimum, and value is lowered only when it exceeds the new
            // maximum.
            maximum = Math.Max(minimum, value);
            if (this.value > maximum) Value = maximum;
            Invalidate();
        }
    }
    public int Value {
        get { return value; }
        set {
            int clamped = Math.Max(minimum, Math.Min(maximum, value));
            // Returning here skips the repaint and the event when nothing changes, such as Value++
            // while already at Maximum.
            if (clamped == this.value) return;
            this.value = clamped;
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }
    public StudioSlider() {
        Height = 30;
        TabStop = true;
        AccessibleRole = AccessibleRole.Slider;
        AccessibleName = "Layer slider";
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float middle = Height / 2f;
        // The guard avoids dividing by zero when the range is empty, which puts the knob at the
        // left end.
        float range = maximum == minimum ? 0 : (float)(value - minimum) / (maximum - minimum);
        // With Width 220, range 0 to 10 and value 5, range is 0.5, so knobX = 10 + 200 × 0.5 =
        // 110.
        float knobX = 10 + (Width - 20) * range;
        using (Pen pen = new Pen(Color.FromArgb(12, 20, 28), 8))
        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, 10, middle, Width - 10, middle); }
        using (Pen pen = new Pen(StudioTheme.Border, 4))
        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, 10, middle, Width - 10, middle); }
        // The accent fill is drawn only when the control is enabled and the knob has moved off the
        // left end.
        if (Enabled && knobX > 10)
        using (Pen pen = new Pen(Color.FromArgb(66, 137, 130), 4))
        { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, 10, middle, knobX, middle); }
        using (SolidBrush shadow = new SolidBrush(Color.FromArgb(12, 22, 29))) g.FillEllipse(shadow, knobX - 9, middle - 8, 18, 18);
        using (SolidBrush brush = new SolidBrush(Enabled ? Color.FromArgb(34, 65, 66) : StudioTheme.Card)) g.FillEllipse(brush, knobX - 8, middle - 8, 16, 16);
        using (Pen pen = new Pen(Enabled ? StudioTheme.Accent : StudioTheme.Muted, 1.8f)) g.DrawEllipse(pen, knobX - 8, middle - 8, 16, 16);
        using (Pen pen = new Pen(Enabled ? StudioTheme.Accent : StudioTheme.Muted, 1.2f))
        { g.DrawLine(pen, knobX - 2, middle - 3, knobX - 2, middle + 3); g.DrawLine(pen, knobX + 2, middle - 3, knobX + 2, middle + 3); }
        if (Focused)
        using (Pen pen = new Pen(Color.FromArgb(110, StudioTheme.Accent))) g.DrawEllipse(pen, knobX - 11, middle - 11, 22, 22);
    }
    public event EventHandler ValueChanged;

    /// <summary>
    /// This inverts the knob formula: with Width 220 and x = 110, the fraction is 100 / 200 = 0.5,
    /// so Value = 0 + round(10 × 0.5) = 5. Clamping the fraction makes drags past either end stop
    /// at the limits, and Max(1, …) keeps narrow controls from dividing by zero.
    /// </summary>
    private void SetFromX(int x) { Value = minimum + (int)Math.Round((maximum - minimum) * Math.Max(0, Math.Min(1, (x - 10.0) / Math.Max(1, Width - 20)))); }
    /// <summary>
    /// Capturing the mouse keeps move events arriving while the pointer is dragged outside the
    /// control.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Focus(); Capture = true; SetFromX(e.X); } }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) SetFromX(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
    /// <summary>
    /// Claiming these keys makes them reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys key) { return key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End || base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) {
        // Each step goes through the Value setter, so pressing a key at either end does nothing.
        if (e.KeyCode == Keys.Left) Value--; if (e.KeyCode == Keys.Right) Value++;
        if (e.KeyCode == Keys.Home) Value = Minimum; if (e.KeyCode == Keys.End) Value = Maximum;
        base.OnKeyDown(e);
    }
}
