/// <summary>
/// Lists the three edges a panel value can take: left, right, bottom.
/// </summary>
internal enum PanelEdge {Left,Right,Bottom}
