/*
 * Drives one season-signup card. Bind looks up the card's child nodes by name once. Apply then
 * turns the race group info into state 0, 1 or 2 and sets the title, skin or fill color, status
 * label, note and buttons. Bind has to come first: before binding, Apply only stores the info. The
 * stored _info is shared: Apply sets it, the auto-signup click reads it, and ApplyAutoSignup
 * writes into it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>公會賽「賽季報名」卡。狀態：0＝未開放、1＝未報名、2＝已報名。
    /// 場景有卡殼節點（img_SignupSkin*）就切換貼圖，沒有才退回按狀態填色的背景。</summary>
    public class SocietiesRaceGroupSignupCard
    {
        private static readonly Color ColorNotOpen = new Color32(30, 30, 36, 235);
        private static readonly Color ColorUnregistered = new Color32(42, 36, 22, 235);
        private static readonly Color ColorRegistered = new Color32(22, 38, 28, 235);
        private const string CheckMark = "✔";

        // 卡殼未安裝時的退路：按狀態把卡本身填色。
        private Image _background;
        private Text _title;
        private float _titleY;      // 標題原本的錨點高度
        private float _titleCenterY; // 標題沒有說明時的錨點高度（與 img_SignupBadge 置中對齊）
        private Text _desc;

        private GameObject _btnSignup;
        private Text _txtSignup;
        private GameObject _btnAuto;
        private Text _autoCheck;

        // 卡殼貼圖
        private Text _autoLabel;
        private GameObject _skinUnreg;
        private GameObject _skinNotOpen;

        // 狀態標籤
        private GameObject _status;
        private Text _txtStatus;

        // 未開放時的提醒文字
        private GameObject _note;
        private Text _txtNote;

        private GameObject _autoOn; // 自動報名已開啟
        private GameObject _regCheckOn; // 已報名勾選
        private SocietiesFlagImage _badge; // 公會徽章
        private SocietiesRaceGroupInfo _info;

        public Action OnClickSignup;
        /// enable：按下後的自動報名狀態。
        public Action<bool> OnClickAutoSignup;

        /// <summary>場景已鋪卡殼節點才走換貼圖，否則退回填色背景。</summary>
        private bool HasSkin => _skinUnreg != null || _skinNotOpen != null;

        /// <summary>
        /// Binding counts only if the root has an Image, so a root without one leaves Apply doing
        /// nothing even after Bind.
        /// </summary>
        public bool IsBound => _background != null;

        public void Bind(GameObject root)
        {
            // A null root leaves every cached field as it was.
            if (root == null) return;
            var t = root.transform;

            _background = root.GetComponent<Image>();
            _title = FindText(t, "txt_SignupTitle");
            _desc = FindText(t, "txt_SignupDesc");
            // Title positions are cached here, before any Apply moves the title, so
            // ApplyTitleLayout always starts from the layout in the scene.
            CacheTitleLayout(_title, Find(t, "img_SignupBadge"));

            _btnSignup = Find(t, "btn_SignupNow");
            _txtSignup = FindText(t, "txt_SignupNow");
            _btnAuto = Find(t, "btn_AutoSignup");
            _autoCheck = FindText(t, "txt_AutoCheck");
            _autoLabel = FindText(t, "txt_AutoLabel");
            _skinUnreg = Find(t, "img_SignupSkinUnreg");
            _skinNotOpen = Find(t, "img_SignupSkinNotOpen");
            _status = Find(t, "img_SignupStatus");
            _txtStatus = FindText(t, "txt_SignupStatus");
            _note = Find(t, "txt_SignupNote");
            // The note node is kept as a GameObject so it can be shown or hidden, and its Text is
            // kept separately so its wording can be set.
            _txtNote = _note != null ? _note.GetComponent<Text>() : null;
            _autoOn = Find(t, "img_AutoOn");
            _regCheckOn = Find(t, "img_RegCheckOn");

            var badgeImage = Find(t, "img_SignupBadge")?.GetComponent<Image>();
            if (badgeImage != null) {
                badgeImage.preserveAspect = true;
                _badge = new SocietiesFlagImage();
                _badge.Bind(badgeImage, null);
            }

            // txt_AutoNote is hidden once at bind time; nothing in Apply shows it again.
            SetActive(Find(t, "txt_AutoNote"), false);

            BindClick(_btnSignup, () => OnClickSignup?.Invoke());
            // The click reports the requested value, the inverse of the current _info.AutoSignup,
            // and changes nothing itself; before Apply has supplied info it does nothing.
            BindClick(_btnAuto, () => { if (_info != null) OnClickAutoSignup?.Invoke(!_info.AutoSignup); });
        }

        public void Apply(SocietiesRaceGroupInfo info)
        {
            _info = info;
            if (!IsBound) return;

            // Null info gives state 0 (not open) and no manage permission.
            var state = info?.SignupState ?? 0;
            var canManage = info != null && info.CanManage;
            // 已報名下一季時一律視為已報名。
            var nextSigned = SocietiesRaceGroupDefine.IsNextSeasonSigned(info);
            // For example, SignupState 1 with next season already signed becomes 2, so the card
            // shows registered and the signup button is hidden.
            if (nextSigned) state = 2;

            string title; string desc; Color cardColor;
            switch (state)
            {
                case 1:
                    title = SocietiesRaceGroupDefine.SignupUnregTitle.Get();
                    desc = "";
                    cardColor = ColorUnregistered;
                    break;
                case 2:
                    // Title precedence in state 2: next-season signed, then a mid-season join
                    // showing JoinFromRound, then the plain registered title.
                    title = nextSigned ? SocietiesRaceGroupDefine.SignupNextRegTitle.Get()
                          : SocietiesRaceGroupDefine.JoinsMidSeason(info) ? SocietiesRaceGroupDefine.SignupMidRegTitle.Format(info.JoinFromRound)
                          : SocietiesRaceGroupDefine.SignupRegTitle.Get();
                    desc = "";
                    cardColor = ColorRegistered;
                    break;
                default:
                    title = SocietiesRaceGroupDefine.SignupNotOpenTitle.Get();
                    // Round is clamped to at least 1, so null info or Round 0 both show round 1.
                    desc = SocietiesRaceGroupDefine.SignupNotOpenDesc.Format(Mathf.Max(1, info?.Round ?? 1));
                    cardColor = ColorNotOpen;
                    break;
            }
            SetText(_title, title);
            SetText(_desc, desc);
            // Only state 0 has a description, so states 1 and 2 move the title down to the
            // badge-centered height.
            ApplyTitleLayout(!string.IsNullOrEmpty(desc));
            var myInfo = SocietiesCache.MyInfo;
            // The badge comes from the cached own-club info, not from info; with no cache the
            // badge keeps whatever it showed before.
            if (_badge != null && myInfo != null) _badge.Apply(SocietiesFlagDefine.IndexOf(myInfo.BadgeID));

            // State 2 hides both skin nodes, so the registered look depends on what the card shows
            // beneath them.
            ApplySkin(state, cardColor);
            SetActive(_regCheckOn, state == 2);
            ApplyStatus(state);

            // 報名按鈕只在未報名且有管理權限時顯示。
            SetActive(_btnSignup, state == 1 && canManage);
            SetText(_txtSignup, SocietiesRaceGroupDefine.SignupNow.Get());

            // In state 0 the auto button is hidden and its check mark is left as it was.
            bool showAuto = state != 0;
            SetActive(_btnAuto, showAuto);
            if (showAuto) ApplyAutoSignup(info.AutoSignup);
        }

        /// <summary>更新自動報名的勾選狀態與文字。</summary>
        public void ApplyAutoSignup(bool enabled)
        {
            // Writing back into the shared info means the next auto-button click requests the
            // inverse of this new value.
            if (_info != null) _info.AutoSignup = enabled;
            SetText(_autoCheck, enabled ? CheckMark : "");
            SetActive(_autoOn, enabled);
            SetText(_autoLabel, SocietiesRaceGroupDefine.AutoSignup.Get());
        }

        /// 記下標題原本的高度，以及沒有說明時與徽章置中的高度。
        private void CacheTitleLayout(Text title, GameObject badge)
        {
            if (title == null) return;
            var rect = title.rectTransform;
            _titleY = rect.anchoredPosition.y;
            _titleCenterY = _titleY;
            if (badge == null) return;
            var badgeRect = (RectTransform)badge.transform;
            // Shifts the title by half the height difference from the badge's y; for example,
            // badge y -10, badge height 80 and title height 40 give -10 - (80 - 40) * 0.5 = -30.
            _titleCenterY = badgeRect.anchoredPosition.y - (badgeRect.rect.height - rect.rect.height) * 0.5f;
        }

        /// 有說明時標題在原位，沒有說明時下移置中。
        private void ApplyTitleLayout(bool hasDesc)
        {
            if (_title == null) return;
            var rect = _title.rectTransform;
            var pos = rect.anchoredPosition;
            pos.y = hasDesc ? _titleY : _titleCenterY;
            rect.anchoredPosition = pos;
        }

        /// <summary>依狀態切換卡殼貼圖；沒有卡殼節點時改用填色背景。</summary>
        private void ApplySkin(int state, Color color)
        {
            // With no skin nodes, the background takes the state color; with skins, the background
            // color is never touched.
            if (!HasSkin) { if (_background != null) _background.color = color; return; }
            SetActive(_skinUnreg, state == 1);
            SetActive(_skinNotOpen, state == 0);
        }

        /// <summary>狀態標籤與未開放時的提醒文字。</summary>
        private void ApplyStatus(int state)
        {
            string text;
            switch (state) {
            case 0: text = SocietiesRaceGroupDefine.SignupStatusNotOpen.Get(); break;
            case 2: text = SocietiesRaceGroupDefine.SignupStatusRegistered.Get(); break;
            // State 1 hides the label and clears its text.
            default: text = null; break;
            }
            SetActive(_status, text != null);
            SetText(_txtStatus, text ?? "");
            bool noted = state == 0;
            SetActive(_note, noted);
            // The note text is written only when the note is shown.
            if (noted) SetText(_txtNote, SocietiesRaceGroupDefine.SignupNotOpenNote.Get());
        }

        // ---- UI 小幫手 ----

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root.gameObject;
            for (int i = 0; i < root.childCount; i++) {
                var found = Find(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        private static Text FindText(Transform root, string name)
        {
            return Find(root, name)?.GetComponent<Text>();
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null) return;
            // An existing click component is reused, so calling Bind again replaces the callback
            // instead of adding a second one.
            var click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = SoundType.ButtonClick;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value) { if (target != null) target.text = value; }

        private static void SetActive(GameObject go, bool active)
        {
            // Skips SetActive when the node is already in the wanted state.
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }
    }
}
