namespace Utility
{
    /// <summary>Entrance kinds of the club race group VS screen.</summary>
    public enum GroupInsert
    {
        MouseMagic,
        Sniper,
        Self_Car,
        Checker,
        Coach,
        FoulMan,
        Speeder,
        BallKidL
    }
}
