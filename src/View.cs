/*
 * A panel that passes painting to the Draw callback with its client size. Setting GpuChild turns
 * double buffering off and repaints the panel.
 */
using System;using System.Drawing;using System.Windows.Forms;
class View:Panel{
 public Action<Graphics,Size> Draw;
 bool gpuChild;
 public bool GpuChild{get{return gpuChild;}set{if(gpuChild==value)return;gpuChild=value;DoubleBuffered=!value;Invalidate();}}
 protected override CreateParams CreateParams{get{var p=base.CreateParams;
 p.Style|=0x2000000;return p;}}// WS_CLIPCHILDREN
 public View(){DoubleBuffered=true;ResizeRedraw=true;BackColor=StudioTheme.Canvas;}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Draw!=null)Draw(e.Graphics,ClientSize);}
}
