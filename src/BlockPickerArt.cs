/*
 * Renders a 240x190 isometric picture of a block from its state text, and defines two small
 * WinForms pieces for the picker: a search box with a cue hint and a themed dialog base. Source
 * turns the block's shape and placement into boxes, projects each box corner to screen space and
 * paints the three visible faces of every box, textured when an image is given and flat grey
 * otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class BlockPickerArt
{
    public static Bitmap Source(string source, Image texture)
    {
        var bitmap = new Bitmap(240, 190);
        var shape = BlockShape.Read(source);
        var placement = BlockPlacement.Read(source);
        var boxes = shape.Boxes ?? new[] { new ShapeBox(0, 0, 0, 1, 1, 1) };
        // A top or bottom slab becomes one half-height box, raised by 0.5 for top; a double slab
        // keeps the shape's boxes.
        if (placement.Kind == "slab" && placement.Position != "double")
            boxes = new[] { new ShapeBox(0, placement.Position == "top" ? .5f : 0, 0, 1, .5f, 1) };
        // Stairs always become two boxes; upside down swaps which of them sits at height 0 and
        // which at 0.5, and facing is not applied here.
        if (placement.Kind == "stairs")
            boxes = new[]
            {
                new ShapeBox(0, placement.Position=="upside down"?.5f:0, 0, 1, .5f, 1),
                new ShapeBox(0, placement.Position=="upside down"?0:.5f, .5f, 1, .5f, .5f)
            };
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            if (shape.Kind == "web" && texture != null)
            {
                graphics.DrawImage(texture, new Rectangle(55, 24, 130, 130));
                return bitmap;
            }
            // Projection with origin (120,130): (0,0,0) maps to (120,130), (1,0,0) to (186,156),
            // (0,0,1) to (54,156) and (0,1,0) to (120,42), so a unit cube fits inside the bitmap.
            Func<float, float, float, PointF> project = (x, y, z) => new PointF(120 + (x - z) * 66f, 130 + (x + z) * 26f - y * 88f);
            // Painter's order: lower boxes are drawn first, and on one level boxes with smaller X+Z
            // lie further back and are drawn first.
            foreach (var b in boxes.OrderBy(b => b.Y).ThenBy(b => b.X + b.Z))
            {
                float x = b.X, y = b.Y, z = b.Z, w = b.W, h = b.H, d = b.D;
                var faces = new[]
                {
                    new[]{project(x,y+h,z+d),project(x+w,y+h,z+d),project(x+w,y,z+d),project(x,y,z+d)},
                    new[]{project(x+w,y+h,z+d),project(x+w,y+h,z),project(x+w,y,z),project(x+w,y,z+d)},
                    new[]{project(x,y+h,z),project(x+w,y+h,z),project(x+w,y+h,z+d),project(x,y+h,z+d)}
                };
                for (int f = 0; f < faces.Length; f++)
                {
                    PointF[] face = faces[f];
                    // Three destination points map the texture onto the parallelogram spanned by
                    // corners 0, 1 and 3; the fourth corner follows because every projected face
                    // is a parallelogram.
                    if (texture != null) graphics.DrawImage(texture, new[] { face[0], face[1], face[3] }, new RectangleF(0, 0, texture.Width, texture.Height), GraphicsUnit.Pixel);
                    else using (var brush = new SolidBrush(Color.FromArgb(148, 160, 170))) graphics.FillPolygon(brush, face);
                    // The two side faces get a translucent black overlay, lighter on the far-Z
                    // face (alpha 25) than on the far-X face (alpha 65); the top stays unshaded.
                    if (f < 2) using (var shade = new SolidBrush(Color.FromArgb(f == 0 ? 25 : 65, 0, 0, 0))) graphics.FillPolygon(shade, face);
                    using (var line = new Pen(Color.FromArgb(95, 22, 29, 36))) graphics.DrawPolygon(line, face);
                }
            }
        }
        return bitmap;
    }
}

class ReplacementSearchBox : TextBox
{
    const int EM_SETCUEBANNER=0x1501;
    [System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr parameter,string text);
    /// <summary>
    /// The cue banner needs the native handle, so it is sent here; a wParam of 1 keeps the hint
    /// visible while the box has focus.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);SendMessage(Handle,EM_SETCUEBANNER,new IntPtr(1),"Search by block name or ID…");}
}

class StudioDialog : Form
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

    public StudioDialog()
    {
        BackColor = StudioTheme.Background;
        ForeColor = StudioTheme.Text;
        Font = new Font("Segoe UI", 10f);
        ShowInTaskbar = false;
        // The icon is cloned because its stream-backed source is disposed when the using block
        // ends; a missing resource keeps the default icon.
        using (Stream icon = typeof(Desk).Assembly.GetManifestResourceStream("BrileDex.ico"))
            if (icon != null) using (Icon source = new Icon(icon)) Icon = (Icon)source.Clone();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The attribute call needs the native handle; any exception from it is swallowed so the
        // dialog still opens.
        try { int enabled = 1; DwmSetWindowAttribute(Handle, 20, ref enabled, 4); } catch { }
    }
}
