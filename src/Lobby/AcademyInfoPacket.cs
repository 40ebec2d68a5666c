/*
 * Unpacks a JsonUtility-parsed academy|info response into the flat AcademyInfoReply that the UI
 * reads. ToReply first copies the error fields and builds the player card, then stops if the reply
 * reports failure. Otherwise it turns battle rows into records and keeps the story only when it is
 * complete. It also sorts bosses into daily and weekly lists by type string and maps collection
 * type strings to display categories. Null lists are read as empty, and unknown boss or collection
 * types are dropped.
 */
using UnityEngine;

namespace Lobby
{
    /// <summary>AcademyInfo 封包（academy|info）。e != 0 或 ErrString 非空視為查詢失敗。</summary>
    [System.Serializable]
    public class AcademyInfoPacket
    {
        public int e;
        public string ErrString = "";
        public string s;

        // 卡片資料集中在這裡，由 ToReply 拆成扁平的 AcademyCard
        public string PlayerAccount;
        public bool IsSelf;
        public bool IsPublic;
        public string PlayerNickname;
        public int PlayerIcon;

        /// <summary>玩家稱號 TitleID。
        /// -1（TitleFieldMissing）= JSon 不帶欄位，用來區分「沒帶欄位」與「帶 0」。</summary>
        public int TitleID = TitleFieldMissing;

        private const int TitleFieldMissing = -1;

        /// <summary>帶了稱號欄位（≠ -1）：TitleID 可信。</summary>
        public bool HasEquippedTitle => TitleID != TitleFieldMissing;

        public AcademyStory Story;
        public System.Collections.Generic.List<AcademyBattlePacket> Battles = new System.Collections.Generic.List<AcademyBattlePacket>();
        public System.Collections.Generic.List<AcademyBossPacket> Bosses = new System.Collections.Generic.List<AcademyBossPacket>();
        public System.Collections.Generic.List<AcademyCollectionPacket> Collections = new System.Collections.Generic.List<AcademyCollectionPacket>();
        public System.Collections.Generic.List<string> FailedSections = new System.Collections.Generic.List<string>();

        /// <summary>拆成扁平 reply。</summary>
        public AcademyInfoReply ToReply()
        {
            var reply = new AcademyInfoReply
            {
                e = e,
                ErrString = ErrString,
                IsSelf = IsSelf,
                IsHidden = !IsPublic,
                Card = new AcademyCard
                {
                    Account = PlayerAccount,
                    NickName = PlayerNickname,
                    Icon = PlayerIcon,
                    // 欄位存在才採用 TitleID，否則視為無稱號。
                    TitleID = HasEquippedTitle ? TitleID : 0,
                },
                FailedSections = FailedSections ?? new System.Collections.Generic.List<string>()
            };
            // When the reply is not successful, only the card and error fields are filled;
            // records, story, bosses and collections are left as they are.
            bool isIdError = !reply.IsSuccess;
            if (isIdError)
                return reply;

            foreach (var b in Battles ?? new System.Collections.Generic.List<AcademyBattlePacket>())
                reply.Records.Add(new AcademyRecord
                {
                    Type = b.CardRoomType,
                    Wins = b.Wins,
                    TotalGames = b.TotalGames,
                    HighestWinStreak = b.HighestWinStreak,
                    Score = b.Score,
                    ScoreMax = b.ScoreMax
                });
            // The story is passed on only when it has a chapter key and a scene ID above zero;
            // e.g. ChapterSceneID 0 or an empty key gives a null story.
            reply.Story = Story != null && !string.IsNullOrEmpty(Story.ChapterMainKey) && Story.ChapterSceneID > 0 ? Story : null;
            foreach (var bs in Bosses ?? new System.Collections.Generic.List<AcademyBossPacket>())
            {
                AcademyBossBest best = new AcademyBossBest 
                {
                    BossKey = bs.MonsterName, 
                    Best = bs.PersonalBest, 
                    World = bs.WorldBest
                };
                // BossType must match exactly; a boss whose type is neither the daily nor the
                // weekly string is dropped without a log.
                if (bs.BossType == BossTypeDay)
                    reply.DayBoss.Add(best);
                else if (bs.BossType == BossTypeWeek)
                    reply.WeekBoss.Add(best);
            }
            foreach (var c in Collections ?? new System.Collections.Generic.List<AcademyCollectionPacket>())
            {
                // A null category means the type was unknown and has already been logged, so the
                // entry is skipped.
                string t = AcademyCollectionTypes(c.CollectionType);
                if (t != null)
                    reply.Collection.Add(new AcademyCollection { Type = t, Owned = c.Owned, Total = c.Total });
            }
            return reply;
        }

        #region 收藏類型分流
        // 未對應的收藏類型記下來並略過。
        private const string BossTypeDay = "ClubDailyBoss";
        private const string BossTypeWeek = "ClubWeekBoss";
        private const string CollectionTypeSkill = "SkillID";
        private const string CollectionTypeTitle = "Title";
        private const string CollectionTypeTitleID = "TitleID";
        /// <summary>
        /// Maps a server collection type to its display category. Both Title and TitleID become
        /// Title, so rows of either type land under the same category. Anything else logs a warning
        /// and returns null.
        /// </summary>
        private static string AcademyCollectionTypes(string prizeType)
        {
            switch (prizeType)
            {
                case "CharacterID": return "Character";
                case "SkinID":      return "Skin";
                case CollectionTypeSkill:  return "Skill";
                case "Emoji":       return "Emoji";
                case CollectionTypeTitle:
                case CollectionTypeTitleID:  return CollectionTypeTitle;
                default:
                    Debug.LogWarning($"[AcademyInfo] 未對應的收藏類型 CollectionType={prizeType}，略過");
                    return null;
            }
        }
        #endregion
    }

    #region 封包子型別
    [System.Serializable]
    public class AcademyBattlePacket
    { public int CardRoomType; public int Wins; public int TotalGames; public int HighestWinStreak; public int Score; public int ScoreMax; }

    [System.Serializable]
    public class AcademyBossPacket
    { public string BossType; public string MonsterName; public long PersonalBest; public long WorldBest; }

    [System.Serializable]
    public class AcademyCollectionPacket
    { public string CollectionType; public int Owned; public int Total; }
    #endregion
}
