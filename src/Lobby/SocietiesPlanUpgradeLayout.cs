/*
 * Renders the plan upgrade modal from a SocietiesUpgradeSnapshot, with no separate confirm step.
 * Bind caches the modal and the submit button's image and text. SetContext stores the fund and
 * club level that Render compares against the next level's needs, so it should be called before
 * Render. Render shows the four requirement lines only when the snapshot has a valid next row,
 * colours each line by whether its need is met, and dims the submit button unless the button state
 * is Ready. Every text and node change finds its node by name through a full search of the modal.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    // Plan upgrade layout: no confirm step; shows club level and fund requirements.
    public class SocietiesPlanUpgradeLayout : ISocietiesUpgradeLayout
    {
        /// <summary>
        /// Label, two spaces, then current / required: a club at level 3 needing 5 shows
        /// "&lt;label&gt;  Lv.3 / 5".
        /// </summary>
        private const string RatioFormat = "{0}  {1} / {2}";
        private const string LevelFormat = "Lv.{0}";
        /// <summary>
        /// Alpha of the submit image while the snapshot is not Ready.
        /// </summary>
        private const float SubmitDisabledAlpha = 0.5f;

        private Transform _modal;
        private Image _submitImage;
        private Text _submitText;
        private long _fund;
        private int _clubLevel;

        private static string TxtUpToFormat { get { return SocietiesPlanDefine.Localized("31709", "升級至計畫 Lv{0}"); } }
        private static string TxtMaxed { get { return SocietiesPlanDefine.Localized("31422", "計畫等級已達上限"); } }
        private static string TxtClubLevel { get { return SocietiesPlanDefine.Localized("658", "社團等級"); } }
        private static string TxtFundNeed { get { return SocietiesPlanDefine.Localized("31793", "所需經費"); } }
        private static string TxtFundLack { get { return SocietiesPlanDefine.Localized("31424", "社團經費不足"); } }
        private static string TxtCancel { get { return SocietiesPlanDefine.Localized("14", "取消"); } }
        private static string TxtUnlockFormat { get { return SocietiesPlanDefine.Localized("31456", "解鎖 {0}"); } }
        private static string TxtRemainFormat { get { return SocietiesPlanDefine.Localized("31457", "升級後剩餘 {0} 經費"); } }
        private static string TxtSubmit { get { return SocietiesPlanDefine.Localized("31458", "確認升級"); } }

        private static readonly Color Ok = new Color32(52, 122, 99, 255);
        private static readonly Color Lack = new Color32(177, 91, 74, 255);
        private static readonly Color Note = new Color32(98, 128, 141, 255);
        private static readonly Color SubmitTxt = new Color32(53, 53, 53, 255);
        private static readonly Color SubmitDisabledTxt = new Color32(150, 158, 161, 255);

        public bool HasConfirmStep { get { return false; } }

        public void SetContext(long fund, int clubLevel)
        {
            _fund = fund;
            _clubLevel = clubLevel;
        }

        public void Bind(Transform modal)
        {
            _modal = modal;
            GameObject submit = Find(modal, "btn_UpgradeSubmit");
            _submitImage = submit != null ? submit.GetComponent<Image>() : null;
            _submitText = Text(modal, "txt_UpgradeSubmit");
        }

        public void Render(SocietiesUpgradeSnapshot snapshot, bool confirmStep)
        {
            // Does nothing until Bind has supplied a modal.
            if (_modal == null) return;
            SetText("txt_UpgradeBack", TxtCancel);
            // A NextIndex outside Rows gives no next row, which is treated as having no next
            // level.
            SocietiesUpgradeRow next = snapshot.NextIndex >= 0 && snapshot.NextIndex < snapshot.Rows.Count
                ? snapshot.Rows[snapshot.NextIndex] : null;
            bool ready = snapshot.Button == SocietiesUpgradeButton.Ready;
            bool bottom = next != null;

            SetActive("txt_PlanUpUnlock", bottom);
            SetActive("txt_PlanUpClubLevel", bottom);
            SetActive("txt_PlanUpFund", bottom);
            SetActive("txt_PlanUpRemain", bottom);
            // The submit look is applied before the early return, so a maxed or not-ready snapshot
            // still gets the dimmed button.
            ApplySubmitLook(ready);

            if (!bottom)
            {
                // No next level: caption carries the maxed note or the button text.
                SetText("txt_PlanUpTo", snapshot.Button == SocietiesUpgradeButton.Maxed ? TxtMaxed : snapshot.ButtonText);
                return;
            }
            SetText("txt_PlanUpTo", string.Format(TxtUpToFormat, next.Value));
            SetText("txt_PlanUpUnlock", string.Format(TxtUnlockFormat, SocietiesPlanDefine.DisplayName(next.Value)));

            // The level check uses the club level from SetContext, not anything in the snapshot.
            bool levelOk = _clubLevel >= next.NeedLevel;
            SetText("txt_PlanUpClubLevel", string.Format(RatioFormat, TxtClubLevel,
                string.Format(LevelFormat, _clubLevel), next.NeedLevel));
            SetColor("txt_PlanUpClubLevel", levelOk ? Ok : Lack);

            bool fundOk = _fund >= next.Cost;
            // Both amounts use invariant #,0 grouping: a fund of 12000 against a cost of 5000
            // reads "<label>  12,000 / 5,000".
            SetText("txt_PlanUpFund", string.Format(RatioFormat, TxtFundNeed,
                _fund.ToString("#,0", CultureInfo.InvariantCulture),
                next.Cost.ToString("#,0", CultureInfo.InvariantCulture)));
            SetColor("txt_PlanUpFund", fundOk ? Ok : Lack);
            // When affordable, the remaining line shows fund minus cost (7,000 in that example) in
            // the Note colour; otherwise it shows the shortage text in the Lack colour.
            SetText("txt_PlanUpRemain", fundOk
                ? string.Format(TxtRemainFormat, (_fund - next.Cost).ToString("#,0", CultureInfo.InvariantCulture))
                : TxtFundLack);
            SetColor("txt_PlanUpRemain", fundOk ? Note : Lack);
        }

        // Maxed / not-ready return no label; otherwise the button shows TxtSubmit.
        public string SubmitText(SocietiesUpgradeSnapshot snapshot, bool confirmStep)
        {
            if (snapshot.Button == SocietiesUpgradeButton.Maxed
                || snapshot.Button == SocietiesUpgradeButton.NotReady) return null;
            // confirmStep is ignored; every other button state gets the same submit label.
            return TxtSubmit;
        }

        private void ApplySubmitLook(bool ready)
        {
            if (_submitImage != null) _submitImage.color = new Color(1, 1, 1, ready ? 1f : SubmitDisabledAlpha);
            if (_submitText != null) _submitText.color = ready ? SubmitTxt : SubmitDisabledTxt;
        }

        private void SetText(string name, string value)
        {
            Text target = Text(_modal, name);
            // A null value clears the text rather than leaving the previous one.
            if (target != null) target.text = value ?? string.Empty;
        }

        private void SetColor(string name, Color color)
        {
            Text target = Text(_modal, name);
            if (target != null) target.color = color;
        }

        private void SetActive(string name, bool on)
        {
            GameObject target = Find(_modal, name);
            // Toggles only when the active state differs.
            if (target != null && target.activeSelf != on) target.SetActive(on);
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i].name == name) return all[i].gameObject;
            return null;
        }

        private static Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }
    }
}
