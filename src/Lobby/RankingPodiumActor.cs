/*
 * Shows a single featured ranking entry using the same nickname sizing, score formatting, avatar
 * loading and profile opening as RankingItemActor. ConfigureCell with null hides the slot;
 * otherwise it fills the fields and rebinds the button.
 */
using UnityEngine;
using UnityEngine.UI;
using Lobby;
using Utility;
using Utility.Localization;

namespace Lobby
{
    public class RankingPodiumActor : MonoBehaviour
    {
        /// <summary>
        /// This is the localization key for the points caption. If the lookup returns empty, the
        /// text keeps its existing value.
        /// </summary>
        private const string LOC_KEY_POINT_LABEL = "182";

        [SerializeField] private Image _imgIcon = null;
        [SerializeField] private Text _txtNickName = null;
        [SerializeField] private Text _txtPoint = null;
        [SerializeField] private Text _txtPointLabel = null;
        [SerializeField] private Text _txtRankName = null;
        [SerializeField] private Button _btnClick = null;

        private RankingItemInfo _info = null;

        public void ConfigureCell(RankingItemInfo info)
        {
            _info = info;
            // A null entry hides the slot and stores null, so a later tap does nothing.
            gameObject.SetActive(info != null);
            if (info == null)
            {
                return;
            }

            LegacyTextSingleLine.Set(_txtNickName, info.NickName, RankingItemActor.NickNameMinFontSize);
            _txtPoint.text = RankingItemActor.FormatScore(info.Score);
            var pointLabel = LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_POINT_LABEL);
            if (!string.IsNullOrEmpty(pointLabel))
            {
                _txtPointLabel.text = pointLabel;
            }
            if (_txtRankName != null)
            {
                _txtRankName.text = info.RankName > 0 ? LocalizationMGR.Inst.GetLocalizedString(info.RankName.ToString()) : string.Empty;
            }

            // The listeners are cleared first because ConfigureCell may run repeatedly on the same
            // object, and one tap must open only one profile.
            _btnClick.onClick.RemoveAllListeners();
            _btnClick.onClick.AddListener(OnClick);

            // The getter returns _info, so an avatar reply meant for an older entry is ignored
            // after a rebind.
            RankingItemActor.LoadAvatar(this, _imgIcon, info, () => _info);
        }

        private void OnClick()
        {
            if (_info == null)
            {
                return;
            }

            RankingItemActor.OpenProfile(_info.Account);
        }
    }
}
