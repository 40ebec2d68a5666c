/*
 * Names localization tables by enum, with Default as the zero value an unset field holds.
 */
namespace Utility.Localization
{
    public enum LocalizeData
    {
        Default,
        MessageTable,
        StoryTable,
        BuffTable,
        SkillTable
    }
}
