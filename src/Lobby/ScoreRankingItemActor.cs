/*
 * Fills one ranking row with a nickname, a formatted score, a rank number and two images that load
 * asynchronously. Tapping the row runs an injected override if one is set. Otherwise it opens the
 * tapped player's profile. Each async image callback checks that the row still shows the entry it
 * was started for, so a late load cannot overwrite a newer entry.
 */
using System;
using Utility;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class ScoreRankingItemActor : MonoBehaviour, PolyAndCode.UI.ICell, IOverallRankingItem
    {
        public Text txt_NickName;
        public Text txt_Score;
        public Text txt_Ranking;
        public Button btn_Touch;
        [NonSerialized]
        public Action ClickOverride;
        public Image img_Icon;
        public Image img_RankIcon;

        private OverallRankItemInfo _info;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        public void ConfigureCell(OverallRankItemInfo info, int cellIndex)
        {
            _info = info;
            // Old listeners are cleared before adding so a reused cell never stacks handlers, and
            // one tap calls OnClick once.
            btn_Touch.onClick.RemoveAllListeners();
            btn_Touch.onClick.AddListener(OnClick);

            txt_NickName.text = info.NickName;
            txt_Score.text = OverallRankingFormat.Score(info.Score);
            // A ranking of 0 or below shows "-" instead of a number.
            txt_Ranking.text = info.Ranking > 0 ? info.Ranking.ToString() : "-";

            // The entry is captured so callbacks can detect that this cell was destroyed (Unity's
            // null check) or reconfigured before the load finished.
            OverallRankItemInfo owner = info;
            ResourceService.Inst.GetAvatarSprite($"{info.Icon}",
                sprite =>
                {
                    if (this == null || _info != owner)
                        return;

                    img_Icon.sprite = sprite;
                });

            // The rank icon stays hidden until its load succeeds, so a reused cell does not
            // briefly show the previous entry's icon.
            img_RankIcon.enabled = false;
            string scoreIconPath = AccountUpLvTable.Inst.FindScoreIcon(info.Score);
            if (!string.IsNullOrEmpty(scoreIconPath))
            {
                TextureCacheData.Inst.LoadData(scoreIconPath, sprite =>
                {
                    if (this == null || _info != owner)
                        return;

                    img_RankIcon.sprite = sprite;
                    img_RankIcon.enabled = sprite != null;
                }, true);
            }
        }

        private void OnClick()
        {
            // An override replaces the profile action entirely.
            if (ClickOverride != null)
            {
                ClickOverride();
                return;
            }

            if (_info == null)
                return;

            // The account is copied now so the callback uses the entry that was tapped, even if
            // the cell is reconfigured meanwhile.
            string account = _info.Account;
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(account, 0, "OverallRanking");
            });
        }
    }
}
