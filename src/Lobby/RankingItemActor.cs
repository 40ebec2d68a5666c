/*
 * Renders one row of a ranking list and provides helpers that the podium view also calls: score
 * formatting, asynchronous avatar loading guarded against recycled cells, and opening a player's
 * profile. The scroll view calls ConfigureCell each time it binds data to a pooled cell, so the
 * button listeners are cleared before new ones are added. Rank icons come from a serialized sprite
 * atlas and are kept in a static cache that every row shares until ClearRankIconCache runs.
 * RankingItemList holds the backing list for a list-bank base class, and RankingItemInfo is the
 * per-row data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using PolyAndCode.UI;
using Lobby;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    public class RankingItemActor : MonoBehaviour, ICell
    {
        private const string RESULT_STATISTICS_SOURCE = "RankingList";
        /// <summary>
        /// This is the minimum font size handed to LegacyTextSingleLine for nicknames; it is public
        /// so the podium uses the same value.
        /// </summary>
        public const int NickNameMinFontSize = 22;

        [FormerlySerializedAs("txt_NickName")]
        [SerializeField] private Text _txtNickName = null;
        [FormerlySerializedAs("txt_Point")]
        [SerializeField] private Text _txtPoint = null;
        [FormerlySerializedAs("txt_Ranking")]
        [SerializeField] private Text _txtRanking = null;
        [FormerlySerializedAs("img_Touch")]
        [SerializeField] private Button _imgTouch = null;
        [FormerlySerializedAs("img_icon")]
        [SerializeField] private Image _imgIcon = null;
        [FormerlySerializedAs("img_rankIcon")]
        [SerializeField] private Image _imgRankIcon = null;
        [FormerlySerializedAs("spriteAtlas_Rank")]
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _spriteAtlasRank = null;
        [SerializeField] private Text _txtRankName = null;

        private RankingItemInfo _rankingItemInfo = null;
        /// <summary>
        /// The cache is static and keyed by icon name, so a sprite looked up by one row is reused
        /// by every row and survives cell recycling.
        /// </summary>
        private static readonly Dictionary<string, Sprite> RankIconCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Required by ICell; nothing is prepared here.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        public void ConfigureCell(RankingItemInfo info, int cellIndex)
        {
            // Cells are recycled, so old listeners must go first, or one tap would open several
            // profiles.
            ResetCell();

            _rankingItemInfo = info;

            _imgTouch.onClick.AddListener(OnClick);

            LegacyTextSingleLine.Set(_txtNickName, info.NickName, NickNameMinFontSize);
            _txtPoint.text = FormatScore(info.Score);
            // A Ranking of 0 is shown as "-".
            _txtRanking.text = info.Ranking != 0 ? info.Ranking.ToString() : "-";
            if (_txtRankName != null)
            {
                // RankName is an integer localization key; a value of 0 or below gives empty text.
                _txtRankName.text = info.RankName > 0 ? LocalizationMGR.Inst.GetLocalizedString(info.RankName.ToString()) : string.Empty;
            }
            // A getter for the current info is passed instead of the value, so the callback can
            // tell whether this cell was rebound in the meantime.
            LoadAvatar(this, _imgIcon, info, () => _rankingItemInfo);
            var rankIconSprite = GetRankIconSprite(info.RankIcon);
            _imgRankIcon.enabled = rankIconSprite != null;
            if (rankIconSprite != null)
            {
                _imgRankIcon.sprite = rankIconSprite;
            }
        }

        public static void LoadAvatar(MonoBehaviour owner, Image image, RankingItemInfo info, Func<RankingItemInfo> current)
        {
            // The image stays hidden until the callback sets it, so a recycled cell does not keep
            // showing the previous player's avatar.
            image.enabled = false;
            ResourceService.Inst.GetAvatarSprite(info.Icon.ToString(), sprite =>
            {
                // The result is dropped if the owner was destroyed or now holds different data,
                // compared by reference. For example, if a cell is bound to A and then to B before
                // A's sprite arrives, A's sprite is ignored.
                if (owner == null || current() != info)
                {
                    return;
                }

                image.sprite = sprite;
                image.enabled = sprite != null;
            });
        }

        public static string FormatScore(int score)
        {
            // The score is capped at 999999 and thousands are grouped with commas in the invariant
            // culture: 4200 becomes "4,200" and 1234567 becomes "999,999".
            return Mathf.Min(score, 999999).ToString("N0", CultureInfo.InvariantCulture);
        }

        public static void OpenProfile(string account)
        {
            // The statistics request is sent from the callback given to CloneUserProfile, with 0
            // and the RankingList source tag.
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(account, 0, RESULT_STATISTICS_SOURCE);
            });
        }

        private void OnClick()
        {
            if (_rankingItemInfo == null)
            {
                return;
            }

            OpenProfile(_rankingItemInfo.Account);
        }

        public static void ClearRankIconCache()
        {
            // Each cached sprite object is destroyed and the cache is then emptied, so later
            // lookups go back to the atlas.
            foreach (var sprite in RankIconCache.Values)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
            }
            RankIconCache.Clear();
        }

        private Sprite GetRankIconSprite(string rankIcon)
        {
            if (string.IsNullOrEmpty(rankIcon) || _spriteAtlasRank == null)
            {
                return null;
            }

            Sprite cached;
            // A cached entry that Unity has destroyed compares equal to null, so it counts as a
            // miss and is fetched again.
            if (RankIconCache.TryGetValue(rankIcon, out cached) && cached != null)
            {
                return cached;
            }

            var sprite = _spriteAtlasRank.GetSprite(rankIcon);
            // Names the atlas lacks are not cached, so every request for an unknown name asks the
            // atlas again.
            if (sprite != null)
            {
                RankIconCache[rankIcon] = sprite;
            }
            return sprite;
        }

        private void ResetCell()
        {
            _imgTouch.onClick.RemoveAllListeners();
        }
    }

    public class RankingItemList : global::Utility.Other.ListBankBase<RankingItemInfo>
    {
        #region Member
        private List<RankingItemInfo> _rankingInfoList = null;

        private List<RankingItemInfo> RankingInfoList
        {
            get
            {
                // The list is created lazily and then replaced by InitListBankDataList, which
                // reads this property again. Because _rankingInfoList is already non-null at that
                // point, the call gets the new empty list back, clears it and returns it, so there
                // is no recursion.
                if (_rankingInfoList == null)
                {
                    _rankingInfoList = new List<RankingItemInfo>();
                    _rankingInfoList = InitListBankDataList();
                }
                return _rankingInfoList;
            }
            set
            {
                _rankingInfoList = value;
            }
        }
        #endregion

        public override List<RankingItemInfo> InitListBankDataList()
        {
            // The list is cleared in place, so any caller still holding this list reference sees
            // it emptied.
            RankingInfoList.Clear();
            return RankingInfoList;
        }

        public override int GetListLength()
        {
            return RankingInfoList.Count;
        }

        public override RankingItemInfo GetListBankData(int index)
        {
            // An index at or past the end returns null instead of throwing; for example, index 5
            // on 5 items gives null.
            if (RankingInfoList.Count <= index)
            {
                return null;
            }
            return RankingInfoList[index];
        }

        public override List<RankingItemInfo> LoopListBankDatas
        {
            get
            {
                return RankingInfoList;
            }
        }

        public override void SetListBankDatas(List<RankingItemInfo> newDatas)
        {
            // The caller's list reference itself is stored, so later changes to that list show up
            // here. Passing null makes the next read build a fresh empty list.
            RankingInfoList = newDatas;
        }
    }

    [Serializable]
    public class RankingItemInfo
    {
        public int SeasonID = 0;
        public int Ranking = 0;
        public string Account = null;
        public string NickName = null;
        public int Icon = 0;
        public int Score = 0;
        public string RankIcon = null;
        public int RankName = 0;
    }
}
