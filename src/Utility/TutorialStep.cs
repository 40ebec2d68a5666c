namespace Utility
{
    /// <summary>Steps of the tutorial battle (TutorialData.TutorialStep); at step 2 the main battle UI is shown.</summary>
    public enum TutorialStep
    {
        MainUiIntroduction = 2
    }
}
