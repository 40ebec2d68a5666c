/*
 * Holds, as internal compile-time string constants, the key names used when reading season data
 * fields. Each long-form constant's value matches its identifier exactly. Only the short keys
 * differ: they are single uppercase names whose values are the lowercase letters "e", "m", "s" and
 * "t". Because the class is internal, these names are visible only within its own assembly.
 */
namespace Utility
{
    /// <summary>
    /// 社团祭（ThemeSeason）服务端 Json 字段名中心。
    /// </summary>
    internal static class ThemeSeasonField
    {
        /// <summary>
        /// A key's value must match the incoming field name character for character, so renaming a
        /// constant is safe, but editing its string changes which field is read.
        /// </summary>
        public const string ActiveMemberCount = "ActiveMemberCount";
        public const string Advances = "Advances";
        public const string Amount = "Amount";
        public const string Awards = "Awards";
        public const string Claimed = "Claimed";
        public const string ClubID = "ClubID";
        public const string ClubPoint = "ClubPoint";
        public const string ClubTarget = "ClubTarget";
        public const string Conf = "Conf";
        public const string ErrString = "ErrString";
        public const string EventClaimable = "EventClaimable";
        public const string EventMilestones = "EventMilestones";
        public const string Events = "Events";
        public const string MiniGameLevels = "MiniGameLevels";
        public const string MissionID = "MissionID";
        public const string Missions = "Missions";
        public const string Now = "Now";
        public const string ParentMissionID = "ParentMissionID";
        public const string PassTicketClaimable = "PassTicketClaimable";
        public const string PersonalPoint = "PersonalPoint";
        public const string ReadAt = "ReadAt";
        public const string SeasonClaimable = "SeasonClaimable";
        public const string Seasons = "Seasons";
        public const string Setting = "Setting";
        public const string Stories = "Stories";
        public const string StoryKey = "StoryKey";
        public const string TodayAmount = "TodayAmount";
        public const string TodayPersonalPoint = "TodayPersonalPoint";

        // 短键
        public const string E = "e";
        /// <summary>
        /// E, M, S and T are the only entries whose value differs from the identifier, in both case
        /// and length.
        /// </summary>
        public const string M = "m";
        public const string S = "s";
        public const string T = "t";
    }
}
