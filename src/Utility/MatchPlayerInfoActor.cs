/*
 * Drives one player's info panel in a match: nickname, rank or badge bar, score or club label,
 * guild label, title and match effect. InitializeUI must run first. It finds child nodes by name
 * through Utilities.Select, creates or finds the title and effect nodes, then calls Reset, which
 * needs img_Info_rank_bar. Assigning txt_Guild switches the panel to guild mode, where the score
 * and club setters leave txt_Score alone. The game type from CacheData.Inst.GetCardGameType picks
 * Reset's default bar sprite and gates SetScore.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;
using Spine.Unity;

namespace Utility
{
    public class MatchPlayerInfoActor : MonoBehaviour
    {
        /// <summary>
        /// Handed to each Utilities.Select lookup in this class.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private Text txt_name;
        private Text txt_name_back;
        private Text txt_score;
        private Image img_Info_rank_bar;
        private GameObject img_badge_box;
        public Sprite sprite_defaultCharacter;
        public Sprite sprite_defaultRank;
        public Sprite sprite_defaultScore;
        public Sprite sprite_unknownBadge;

        public Text txt_Guild;
        private GameObject img_Info_guild_bar;
        private const string GuildPlaceholder = "??????";
        private const string GuildNone = "-";

        // 称号文本与对局特效
        private Text txt_title;
        /// <summary>
        /// May stay null until SetMatchEffect creates the node under this transform.
        /// </summary>
        private SkeletonGraphic spine_matchEffect;
        /// <summary>
        /// Template for creating the effect node; without it SetMatchEffect can only reuse a node
        /// already found in InitializeUI.
        /// </summary>
        private SkeletonGraphic matchEffectSource;

        public const int NickNameMinFontSize = 28;

        public void InitializeUI()
        {
            img_badge_box = Utilities.Select(RootTransformCache, transform, "img_badge_box");
            txt_name = Utilities.Select(RootTransformCache, transform, "txt_name").GetComponent<Text>();
            txt_name_back = Utilities.Select(RootTransformCache, transform, "txt_name_back").GetComponent<Text>();
            img_Info_rank_bar = Utilities.Select(RootTransformCache, transform, "img_Info_rank_bar").GetComponent<Image>();

            //길드용
            if (txt_Guild != null)
            {
                // Looked up only in guild mode; otherwise it stays null and SetGuildVisible skips
                // it.
                img_Info_guild_bar = Utilities.Select(RootTransformCache, transform, "img_Info_guild_bar");
            }

            // The title is cloned below txt_name with no overlap, and the effect is looked up
            // under this transform by the default node name.
            txt_title = MatchCosmeticView.EnsureTitle(txt_name);
            spine_matchEffect = MatchCosmeticView.FindMatchEffect(transform);

            Reset();
        }

        /// <summary>
        /// 매치 이펙트 생성에 쓸 원본 스켈레톤을 지정한다
        /// </summary>
        public void SetMatchEffectSource(SkeletonGraphic source)
        {
            matchEffectSource = source;
        }

        public void SetTitle(int titleID)
        {
            MatchCosmeticView.SetTitle(txt_title, titleID);
        }

        public void SetMatchEffect(int effectID)
        {
            // Uses this transform as parent and the source from SetMatchEffectSource; the ref
            // keeps a newly created node in spine_matchEffect.
            MatchCosmeticView.SetMatchEffect(ref spine_matchEffect, transform, matchEffectSource, effectID);
        }

        // 점수 셋팅
        public void SetScore(int score)
        {
            // Only game type 5 writes a score, and only when no guild label is assigned; txt_Score
            // is looked up again on each call.
            if (CacheData.Inst.GetCardGameType() == 5)//팀경기
            {
                if (txt_Guild != null) return;

                txt_score = Utilities.Select(RootTransformCache, transform, "txt_Score").GetComponent<Text>();
                txt_score.text = ScoreFormatter.Format(score);
            }
        }

        public void SetClubName(string clubName)
        {
            if (txt_Guild != null) return;

            // Looked up lazily; the null-conditional lets a panel without txt_Score return
            // quietly.
            if (txt_score == null) txt_score = Utilities.Select(RootTransformCache, transform, "txt_Score")?.GetComponent<Text>();
            if (txt_score == null) return;

            float labelWidth = txt_score.rectTransform.rect.width;
            // With an empty name or a zero-width label the name goes in without Ellipsize, and a
            // null name becomes an empty string.
            txt_score.text = (!string.IsNullOrEmpty(clubName) && labelWidth > 0f)
                ? LegacyTextSingleLine.Ellipsize(txt_score, clubName, labelWidth)
                : (clubName ?? string.Empty);
        }

        public void SetMode()
        {
        }

        public void SetNickName(string nickName)
        {
            // Both labels get the same text with a minimum font size of 28.
            LegacyTextSingleLine.Set(txt_name, nickName, NickNameMinFontSize);
            LegacyTextSingleLine.Set(txt_name_back, nickName, NickNameMinFontSize);
        }

        public void SetGuildVisible(bool visible)
        {
            if (txt_Guild == null) return;
            txt_Guild.gameObject.SetActive(visible);
            if (img_Info_guild_bar != null) img_Info_guild_bar.SetActive(visible);
        }

        public void SetGuildScore(int score)
        {
            if (txt_Guild == null) return;
            txt_Guild.text = ScoreFormatter.Format(score);
        }

        public void SetGuild(string guildName)
        {
            if (txt_Guild != null)
            {
                if (string.IsNullOrEmpty(guildName))
                {
                    // An empty name shows "-", unlike the "??????" placeholder Reset writes.
                    txt_Guild.text = GuildNone;
                    return;
                }
                float labelWidth = txt_Guild.rectTransform.rect.width;
                txt_Guild.text = LegacyTextSingleLine.Ellipsize(txt_Guild, guildName, labelWidth);
            }
        }


        public void SetRank(Sprite sprite)
        {
            // Unity's object truth test skips the update when either the bar or the sprite is
            // missing.
            if (img_Info_rank_bar && sprite)
            {
                img_Info_rank_bar.sprite = sprite;
                img_Info_rank_bar.color = Color.white;
                // Rank sprites are stretched to the bar, while SetClubBadge keeps the badge's
                // aspect.
                img_Info_rank_bar.preserveAspect = false;
            }
        }

        // 클럽경기의 뱃지 표시용
        public void SetClubBadge(Sprite sprite)
        {
            // A null badge falls back to sprite_unknownBadge; if that is also unset, the bar is
            // left unchanged.
            if (sprite == null)
                sprite = sprite_unknownBadge;

            if (img_Info_rank_bar == null || sprite == null)
                return;

            img_Info_rank_bar.sprite = sprite;
            img_Info_rank_bar.color = Color.white;
            img_Info_rank_bar.preserveAspect = true;
        }

        // 랭크 바 표시 여부
        public void SetRankBarVisible(bool visible)
        {
            if (img_Info_rank_bar != null)
                img_Info_rank_bar.gameObject.SetActive(visible);
        }

        public void SetCharacter(Sprite sprite)
        {
        }

        public void Reset()
        {
            // Dereferences img_Info_rank_bar directly, so it must run after InitializeUI found the
            // bar.
            img_Info_rank_bar.gameObject.SetActive(true);

            // Only types 0, 1 and 5 replace the bar sprite; other types keep whatever sprite the
            // bar already holds.
            switch (CacheData.Inst.GetCardGameType())
            {
                case 0://주사위 게임
                    img_Info_rank_bar.sprite = sprite_defaultScore;
                    break;
                case 1://일반경기
                    img_Info_rank_bar.sprite = sprite_defaultRank;
                    break;
                case 2://카드십
                    break;
                case 3://토너먼트
                    break;
                case 4://클럽경기
                    break;
                case 5://팀경기
                    img_Info_rank_bar.sprite = sprite_defaultRank;
                    break;
                case 6://위클리 파이널
                    break;
            }

            SetNickName("? ? ? ? ?");

            if (txt_Guild != null)
            {
                txt_Guild.text = GuildPlaceholder;
            }

            // Does nothing when txt_Guild is unassigned.
            SetGuildVisible(true);

            // Clears the title and hides the effect if one exists.
            MatchCosmeticView.Clear(txt_title, spine_matchEffect);
        }
    }
}
