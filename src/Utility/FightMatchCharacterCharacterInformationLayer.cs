/*
 * Fills the two player info panels of the match screen, 1p for the local player and 2p for the
 * opponent, through the MatchPlayerInfoActor children found in InitializeUI, which must run first.
 * The card game type, read from CacheData on each call, decides what each panel shows. The club
 * race group shows the club name and badge. Other modes show the score and a rank or score icon
 * chosen by GetRankSprite. SetCosmetic and SetMatchEffectSource hand title and match effect data
 * straight to the actors.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace Utility
{
    public class FightMatchCharacterCharacterInformationLayer : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public SpriteAtlas RankSprites;

        public SpriteAtlas ScoreSprites;

        private Character character;

        private MatchPlayerInfoActor matchPlayerInfoActor_1p;
        private MatchPlayerInfoActor matchPlayerInfoActor_2p;

        public void InitializeUI()
        {

            character = GetComponent<Character>();
            character.Initialization();

            matchPlayerInfoActor_1p = Other.Utilities.Select(RootTransformCache, transform, "1p_info").GetComponent<MatchPlayerInfoActor>();
            matchPlayerInfoActor_2p = Other.Utilities.Select(RootTransformCache, transform, "2p_info").GetComponent<MatchPlayerInfoActor>();

            matchPlayerInfoActor_1p.InitializeUI();
            matchPlayerInfoActor_2p.InitializeUI();
        }

        public void SetMode()
        {
            matchPlayerInfoActor_1p.SetMode();
            matchPlayerInfoActor_2p.SetMode();
        }

        // MOD(3785)：同一個 SkeletonGraphic 來源傳遞給左右兩個 MatchPlayerInfoActor（1p / 2p）
        public void SetMatchEffectSource(Spine.Unity.SkeletonGraphic source)
        {
            matchPlayerInfoActor_1p.SetMatchEffectSource(source);
            matchPlayerInfoActor_2p.SetMatchEffectSource(source);
        }

        // 把 RoomNormalPlayerInfo.TitleID / MatchEffectID 經 SeasonCosmeticPlaceholder 解析後寫入對應側 Actor（isSelf 為 1p）。
        public void SetCosmetic(QUAMEDOR.RoomNormalPlayerInfo player, bool isSelf)
        {
            // A null player leaves both actors untouched.
            if (player == null)
            {
                return;
            }
            MatchPlayerInfoActor actor = isSelf ? matchPlayerInfoActor_1p : matchPlayerInfoActor_2p;
            actor.SetTitle(SeasonCosmeticPlaceholder.ResolveTitleID(player.TitleID, player.Account));
            actor.SetMatchEffect(SeasonCosmeticPlaceholder.ResolveMatchEffectID(player.MatchEffectID, player.Account));
        }

        /// <summary>
        /// Each argument falls back to the local player's data: a null name uses the cached
        /// nickname, and a point of 0 uses NowCardGameScore. Because of this, an explicit score of
        /// 0 can't be distinguished from no score.
        /// </summary>
        public void SetSelfInfo(int setCharacterID = 0, string setPlayerName = null, int point = 0, QUAMEDOR.Guild club = null)
        {
            int characterID = UserEditorHandler.Inst.FightCharacterID;
            string playerName = CacheData.Inst.SelfInfo.NickName;

            if (setPlayerName != null)
            {
                playerName = setPlayerName;
            }

            int skinID = UserEditorHandler.Inst.LobbySkinID;

            if (point == 0)
            {
                point = CacheData.Inst.NowCardGameScore;
            }

            Sprite image = null;
            image = GetRankSprite(point);
            // SetScoreOrClub and SetActor both branch on the club race check, so together they set
            // the name, the score or club line, and the rank area.
            SetScoreOrClub(matchPlayerInfoActor_1p, point, club);
            SetActor(matchPlayerInfoActor_1p, playerName, point, image, club);
        }

        public void SetPlayerInfo(int characterID, string playerName, int point, QUAMEDOR.Guild club = null)
        {
            // The match sound plays each time an opponent is shown. Unlike SetSelfInfo, every
            // displayed value here comes from the arguments.
            SoundEvent.Trigger(SoundEventType.Stage, SceneType.Fight, SoundStateType.Redal, "match_bingo");
            int skinID = UserEditorHandler.Inst.LobbySkinID;

            Sprite image = null;
            image = GetRankSprite(point);
            SetScoreOrClub(matchPlayerInfoActor_2p, point, club);
            SetActor(matchPlayerInfoActor_2p, playerName, point, image, club);
        }

        private void SetActor(MatchPlayerInfoActor infoActor, string playerName, int point, Sprite rankSprite, QUAMEDOR.Guild club = null)
        {
            infoActor.SetNickName(playerName);
            infoActor.SetGuildVisible(true);
            // In club race mode the guild line shows the club name, or null when there is no club;
            // in any other mode it shows the score.
            if (IsClubRaceGroup())
            {
                infoActor.SetGuild(club != null ? club.ClubName : null);
            }
            else
            {
                infoActor.SetGuildScore(point);
            }

            if (IsClubRaceGroup())
            {
                // The badge comes from looking up the club's BadgeID index in SocietiesFlagDefine.
                // Without a club the badge is null, but the rank bar is still shown.
                Sprite badge = club != null ? Lobby.SocietiesFlagDefine.GetSprite(Lobby.SocietiesFlagDefine.IndexOf(club.BadgeID)) : null;
                infoActor.SetRankBarVisible(true);
                infoActor.SetClubBadge(badge);
            }
            else
            {
                //段位對戰（CardGameType 1/5）可能對戰未定級玩家，RankTable.FindDataByScore 會回 null；
                //      此時隱藏 rank bar；其餘遊戲模式仍維持舊行為。
                infoActor.SetRankBarVisible(!IsRankedMode() || rankSprite != null);
                // Outside ranked modes the bar stays visible even when the sprite is null, for
                // example in the beginner group when ScoreTable has no row for the score.
                infoActor.SetRank(rankSprite);
            }
        }

        //俱樂部對戰組以 club name 取代積分
        private static void SetScoreOrClub(MatchPlayerInfoActor actor, int point, QUAMEDOR.Guild club)
        {
            if (IsClubRaceGroup())
            {
                actor.SetClubName(club != null ? club.ClubName : null);
            }
            else
            {
                actor.SetScore(point);
            }
        }

        /// <summary>
        /// Both helpers read the game type fresh from CacheData, so their results follow any change
        /// made between calls.
        /// </summary>
        private static bool IsClubRaceGroup()
        {
            return CacheData.Inst.GetCardGameType() == CardGameType.ClubRaceGroup;
        }

        private static bool IsRankedMode()
        {
            int cardGameType = CacheData.Inst.GetCardGameType();
            // Only the quick ranked and ranked groups count as ranked; the club race and beginner
            // groups do not.
            return cardGameType == CardGameType.QuickRankedGroup || cardGameType == CardGameType.RankedGroup;
        }

        public void Reset()
        {
            matchPlayerInfoActor_1p.Reset();
            matchPlayerInfoActor_2p.Reset();
        }

        /// <summary>
        /// Returns null for any game type other than the beginner, quick ranked and ranked groups,
        /// and also when the table lookup finds no row. The beginner group maps the score through
        /// ScoreTable to a ScoreSprites icon. The ranked groups map it through RankTable for the
        /// current season to a RankSprites icon. A null icon name becomes an empty string before
        /// the atlas lookup.
        /// </summary>
        private Sprite GetRankSprite(int point)
        {
            Sprite rankSprite = null;

            if (CacheData.Inst.GetCardGameType() == CardGameType.BeginnerGroup)
            {
                ScoreClass scoreClass = ScoreTable.Inst.FindDataByScore(point);

                if (scoreClass != null)
                {
                    rankSprite = ScoreSprites.GetSprite(scoreClass.SCORE_ICON ?? "");
                }
                else
                {
                    Debug.LogWarning($"[MatchInfo] ScoreTable 查無 score={point} 的資料，略過積分圖示");
                }
            }

            // Only one of the two branches can match, because the beginner group is neither ranked
            // type.
            if (CacheData.Inst.GetCardGameType() == CardGameType.QuickRankedGroup || CacheData.Inst.GetCardGameType() == CardGameType.RankedGroup)
            {
                RankClass rankClass = RankTable.Inst.FindDataByScore(RankTable.Inst.GetCurrentSeasonID(), point);

                if (rankClass != null)
                {
                    rankSprite = RankSprites.GetSprite(rankClass.RANK_ICON ?? "");
                }
                else
                {
                    Debug.LogWarning($"[MatchInfo] RankTable 查無 season={RankTable.Inst.GetCurrentSeasonID()} score={point} 的資料，略過段位圖示");
                }
            }

            return rankSprite;
        }
    }
}
