namespace Utility
{
    /// <summary>Tutorial part 2 stages as stored in the tutorial status (see TutorialPart2Status).</summary>
    public enum TutorialStatus
    {
        PART_2_STAGE_FIRST = 1,
        PART_2_STAGE_SECOND_1 = 2
    }
}
