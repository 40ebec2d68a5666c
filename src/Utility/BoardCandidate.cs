namespace Utility
{
    /// <summary>
    /// A board effect that may be drawn: its table row, the buff release that put it on the
    /// board, and the alpha to draw it with.
    /// </summary>
    public struct BoardCandidate
    {
        public BoardClass Board;
        public int ReleaseID;
        public float Alpha;
        /// <summary>End time in server ms (0 = no end).</summary>
        public long ExpireTime;
    }
}
