namespace Utility
{
    /// <summary>Tutorial part 2 progress values kept in CacheData.TutorialPart2Status (1 initialized, 2 and 3 set by steps 1 and 2, 99 after the battle: the nickname step, 0 done).</summary>
    public static class TutorialPart2Status
    {
        public const int Off = 0;
        public const int HallDoneGuideStep0 = 1;
        public const int HallDoneGuideStep1 = 2;
        public const int HallDoneGuideStep2 = 3;
        public const int HallDoneGuideStep5 = 99;
        public const int OpenShopStep6 = 6;
        public const int EndTutorial = 0;
    }
}
