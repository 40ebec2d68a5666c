/*
 * Holds the warning-skill record used by Ether workshop events and the shared workshop constants.
 * Two helpers turn keys and character ids into localized text.
 */
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    [System.Serializable]
    public class EtherWarningSkillClass
    {
        public int CharacterID;
        public int SkillID;
        public long Currency;
        public int Level;
        public int LockCurrency;
        public int DecompositionCount;
        public SkillClass SkillClass;
        public int MoreCurrency;
    }

    public static class EtherWorkshopConst
    {
        public const string ExchangeKeyGold = "gold";
        public const string ExchangeKeyItem = "item";
        public const string ExchangeKeySkill = "skill";
        public const string LocKeyEtherHint = "498";
        public const int WarningLevelThreshold = 10;
        public const int MaxSkillLevel = 10;

        /// <summary>
        /// Returns the fallback without calling the localization manager when the key is empty. It
        /// also returns the fallback when the lookup gives null or empty text.
        /// </summary>
        public static string LocalizeOrDefault(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return fallback;
            }

            var localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(localized))
            {
                return localized;
            }

            return fallback;
        }

        /// <summary>
        /// Formats the row's name id as a string key for the lookup. An unknown character id
        /// returns an empty string without any lookup.
        /// </summary>
        public static string GetCharacterName(int characterID)
        {
            var characterClass = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (characterClass != null)
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}");
            }

            return string.Empty;
        }
    }
}
