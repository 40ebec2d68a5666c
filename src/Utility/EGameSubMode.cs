namespace Utility
{
    /// <summary>Card game types of the competition (points) and rank sub-modes.</summary>
    public enum EGameSubMode
    {
        Competition = 0,
        Rank = 1
    }
}
