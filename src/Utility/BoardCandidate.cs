namespace Utility
{
    /// <summary>A board effect in play: the board row, the release that cast it, and the alpha to show it with.</summary>
    public struct BoardCandidate
    {
        public BoardClass Board;
        public int ReleaseID;
        public float Alpha;

        public BoardCandidate(BoardClass board, int releaseID, float alpha)
        {
            Board = board;
            ReleaseID = releaseID;
            Alpha = alpha;
        }
    }
}
