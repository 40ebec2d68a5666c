/*
 * Defines the data for one society join request and the list-row component that shows it.
 * SocietiesApplyInfo is the serializable request record. SocietiesApplyItemActor binds one record
 * to a row: the name initial, the nickname, a score and join-time line, the avatar, and accept and
 * reject buttons. Both buttons report back through the callback given to SetInfo. Because a row
 * can be rebound while an avatar is still downloading, the row keeps the record it is showing and
 * checks that record when the download finishes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Utility;
using Utility.Extensions;
using Utility.Event;
using Utility.UI;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;

namespace Lobby
{
	[Serializable]
	public class SocietiesApplyInfo
    {
        public long PlayerID;
        public string Account;
        public string NickName;
        public string AvatarUrl;
        public int Icon;
        public int IconFrame;
        public int Level;
        public long GameScore;
        public string Status;
        public string Power;
        public long Contribution;
        public long JoinTime;
        public long LoginTime;

        // 申請的識別：以申請玩家的 ID 作為申請識別。
        public long ApplyID => PlayerID;

        /// <summary>
        /// First UTF-16 character of NickName, so "Alex" gives "A". A null or empty nickname gives
        /// "?".
        /// </summary>
        public string Initial
        {
            get
            {
                if (!string.IsNullOrEmpty(NickName))
                {
                    return NickName.Substring(0, 1);
                }

                return "?";
            }
        }

    }

    public class SocietiesApplyItemActor : MonoBehaviour
    {
        [SerializeField]
        private Image _imgAvatar;

        [SerializeField]
        private Text _txtInitial;

        [SerializeField]
        private Text _txtName;

        [SerializeField]
        private Text _txtSubInfo;

        [SerializeField]
        private Button _btnAccept;

        [SerializeField]
        private Button _btnReject;

        private SocietiesApplyInfo _info;

        /// <summary>
        /// Receives the bound record, with true for accept and false for reject.
        /// </summary>
        private Action<SocietiesApplyInfo, bool> _onReview;

        /// <summary>
        /// Sprite the prefab starts with, captured in Awake. UpdateIcon restores it before each
        /// load, so a rebound row never keeps the previous applicant's avatar.
        /// </summary>
        private Sprite _defaultAvatarSprite;

        private void Awake()
        {
            if (_imgAvatar != null)
            {
                _defaultAvatarSprite = _imgAvatar.sprite;
            }
        }

        /// <summary>
        /// The record and callback are stored before the null check. With a null info, the texts
        /// and button listeners from the previous call stay in place.
        /// </summary>
        public void SetInfo(SocietiesApplyInfo info, Action<SocietiesApplyInfo, bool> onReview)
        {
            _info = info;
            _onReview = onReview;

            if (info == null)
            {
                return;
            }

            SetText(_txtInitial, info.Initial);
            Utility.LegacyTextSingleLine.Set(_txtName, info.NickName, 22);
            UpdateIcon(info.Icon);
            SetText(_txtSubInfo, BuildSubInfo(info));

            // These lambdas read _info and _onReview when the button is clicked, not when it is
            // bound. A click therefore reports whatever record is bound at that moment.
            Bind(_btnAccept, () => { _onReview?.Invoke(_info, true); });
            Bind(_btnReject, () => { _onReview?.Invoke(_info, false); });

            SetButtonLabel(_btnAccept, TxtAccept);
            SetButtonLabel(_btnReject, TxtReject);
        }

        /// <summary>
        /// For GameScore 1234567 this gives the score label, then "1,234,567", then " · " and the
        /// join text. The invariant culture always uses comma grouping. When the join text is
        /// empty, only the score part is returned.
        /// </summary>
        private static string BuildSubInfo(SocietiesApplyInfo info)
        {
            string score = TxtScore + " " + info.GameScore.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            string join = SocietiesTimeText.ToDateTimeText(info.JoinTime);
            if (!string.IsNullOrEmpty(join))
            {
                return score + " · " + join;
            }

            return score;
        }

        private void UpdateIcon(int icon)
        {
            if (_imgAvatar == null)
            {
                return;
            }

            // The row is reset to the default avatar with the initial visible. It stays that way
            // when the skin lookup returns 0 or the download yields no sprite.
            _imgAvatar.sprite = _defaultAvatarSprite;
            SetInitialVisible(true);

            if (CharacterTable.Inst.FindSkinByID(icon) == 0)
            {
                return;
            }

            // 異步下載期間此格可能已改綁其他申請，完成時須驗證仍屬同一筆申請，
            // 否則會把舊申請的頭像貼上新格。
            var boundInfo = _info;
            ResourceService.Inst.GetAvatarSprite($"{icon}", (sprite) =>
            {
                // Unity's overloaded null check, which is true once the row has been destroyed.
                if (this == null || _imgAvatar == null)
                {
                    return;
                }

                // Compares instances, not contents. Rebinding the row to any other record object,
                // even one with equal fields, discards this sprite.
                if (!ReferenceEquals(_info, boundInfo) || sprite == null)
                {
                    return;
                }

                _imgAvatar.sprite = sprite;
                SetInitialVisible(false);
            });
        }

        private void SetInitialVisible(bool visible)
        {
            if (_txtInitial != null)
            {
                _txtInitial.enabled = visible;
            }
        }

        private static void Bind(Button button, UnityAction call)
        {
            if (button == null)
            {
                return;
            }

            // Clears listeners added at runtime before adding the new one, so repeated SetInfo
            // calls do not stack callbacks.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(call);
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetButtonLabel(Button button, string value)
        {
            if (button == null)
            {
                return;
            }

            // Passing true also finds an inactive Text under the button.
            SetText(button.GetComponentInChildren<Text>(true), value);
        }

        /// <summary>
        /// Looked up on every access, so each row built gets the text for the current language.
        /// </summary>
        private static string TxtScore
        {
            get
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("182");
            }
        }

        private static string TxtAccept
        {
            get
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("839");
            }
        }

        private static string TxtReject
        {
            get
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("840");
            }
        }
    }
}
