using System.Drawing;

class HytaleBlock
{
    public string Id, Name, Draw, Opacity, Model, Icon, StandInSource;
    public HytaleBlock TreeTextureSource;
    public string[] Faces = new string[6];
    public Color Color, Tint = Color.White;
    public bool Leaves, EmitsLight, DefaultLight, Fullbright;
    /// <summary>
    /// List text is the Name, two spaces, then the Id in brackets.
    /// </summary>
    public override string ToString() { return Name + "  [" + Id + "]"; }
}

class HytaleMatch { public HytaleBlock Block; public string Reason; public bool NeedsReview, UserChosen, TreeContext;
    /// <summary>The block's name, or the reason when there is no block.</summary>
    public string ShortText { get { return Block != null ? Block.Name : Reason; } } }

class HytaleVisual { public Image Plan; public ModelQuad[] Model; public bool Leaves, Posed, Fullbright; public Image[] Faces = new Image[6]; }

class HoverPause
{
    public bool Pending { get; private set; }
    public long Due { get; private set; }
    /// <summary>
    /// Every move restarts the wait, so Consume succeeds only once now is 220 past the latest move.
    /// </summary>
    public void Move(long now) { Pending = true; Due = now + 220; }
    // Returns true only when the existing hover has been still long enough.
    public bool Consume(long now)
    {
        // Fires once per pending pause. Later calls return false until the next Move.
        if (!Pending || now < Due) return false;
        Pending = false;
        return true;
    }
    public void Cancel() { Pending = false; }
}
