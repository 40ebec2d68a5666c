/*
 * Drives two plan-activation modals found by name under a shared root: a confirmation dialog and a
 * fund-shortage dialog. Bind must run first: it looks up both modals, wires their award rows and
 * buttons, and hides them; without it both Open methods return false. Each Open call first closes
 * whatever is showing, then fills its texts and awards, shows its modal and pushes that modal's
 * tap-to-close text onto SocietiesCloseHintStack, which Close later pops. Submitting the
 * confirmation closes it and passes the remembered plan to the callback given to Bind.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class SocietiesPlanActivateWindow
    {
        private const string NodeConfirm = "PlanConfirmModal";
        private const string NodeFundLack = "PlanFundLackModal";
        private const string NodeConfirmTapClose = "txt_ConfirmTapClose";
        private const string NodeFundLackTapClose = "txt_FundLackTapClose";
        /// <summary>
        /// Each modal has its own award row; both are bound once in Bind and cleared in every
        /// Close.
        /// </summary>
        private readonly SocietiesAwardRow _confirmAward = new SocietiesAwardRow();
        private readonly SocietiesAwardRow _fundLackAward = new SocietiesAwardRow();

        private GameObject _confirm;
        private GameObject _fundLack;
        private Action<SocietiesPlanInfo> _onConfirm;
        /// <summary>
        /// Plan shown by the confirmation modal; only OpenConfirm sets it and Close resets it to
        /// null, so a submit after Close does nothing.
        /// </summary>
        private SocietiesPlanInfo _plan;

        public bool IsOpen
        {
            get
            {
                // False before Bind, or when neither modal node was found.
                return (_confirm != null && _confirm.activeSelf) || (_fundLack != null && _fundLack.activeSelf);
            }
        }

        /// <summary>
        /// Nodes are searched anywhere under root, inactive ones included. If a modal is missing it
        /// is skipped, and its Open method then returns false; missing buttons or masks are just
        /// left unbound. The masks and cancel button close with the cancel sound, and submit runs
        /// OnClickSubmit. Both modals end hidden.
        /// </summary>
        public void Bind(Transform root, UnityEngine.U2D.SpriteAtlas frameAtlas, Sprite[] rarityFrames, Action<SocietiesPlanInfo> onConfirm)
        {
            _onConfirm = onConfirm;
            _confirm = Find(root, NodeConfirm);
            _fundLack = Find(root, NodeFundLack);
            if (_confirm != null)
            {
                Transform confirmRoot = _confirm.transform;
                _confirmAward.Bind(confirmRoot, frameAtlas);
                _confirmAward.SetRarityFrames(rarityFrames);
                _confirmAward.UseHexShardIcon();
                BindClick(Find(confirmRoot, "img_ConfirmMask"), Close, SoundType.Cancel);
                BindClick(Find(confirmRoot, "btn_ConfirmCancel"), Close, SoundType.Cancel);
                BindClick(Find(confirmRoot, "btn_ConfirmSubmit"), OnClickSubmit, SoundType.ButtonClick);
                _confirm.SetActive(false);
            }
            if (_fundLack != null)
            {
                Transform fundLackRoot = _fundLack.transform;
                _fundLackAward.Bind(fundLackRoot, frameAtlas);
                _fundLackAward.SetRarityFrames(rarityFrames);
                _fundLackAward.UseHexShardIcon();
                BindClick(Find(fundLackRoot, "img_FundLackMask"), Close, SoundType.Cancel);
                BindClick(Find(fundLackRoot, "btn_FundLackOk"), Close, SoundType.ButtonClick);
                _fundLack.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false without changing anything when unbound or when plan is null. The remaining
        /// line is fund minus cost in invariant N0 format: fund 12000 and cost 5000 show 7,000.
        /// Close runs first, so the other modal is hidden, its hint is popped and _plan is
        /// replaced.
        /// </summary>
        public bool OpenConfirm(SocietiesPlanInfo plan, long fund)
        {
            if (_confirm == null || plan == null)
            {
                return false;
            }

            Close();
            _plan = plan;
            Transform root = _confirm.transform;
            SetText(root, "txt_ConfirmTitle", TxtConfirmTitle);
            SetText(root, "txt_ConfirmName", SocietiesPlanDefine.DisplayName(plan.PlanLevel));
            _confirmAward.Show(SocietiesPlanDefine.AwardsOf(plan.PlanPrizeID));
            SetText(root, "txt_ConfirmAwardLabel", SocietiesPlanDefine.AwardHeader);
            SetText(root, "txt_ConfirmAward", SocietiesPlanDefine.AwardText(plan.PlanPrizeID));
            SetText(root, "txt_ConfirmCostLabel", TxtCostNow);
            SetText(root, "txt_ConfirmCost", plan.PlanCost.ToString("N0", CultureInfo.InvariantCulture));
            SetText(root, "txt_ConfirmRemain", string.Format(TxtRemainFormat, (fund - plan.PlanCost).ToString("N0", CultureInfo.InvariantCulture)));
            SetText(root, "txt_ConfirmNote", TxtNote);
            SetText(root, "txt_ConfirmCancel", TxtCancel);
            SetText(root, "txt_ConfirmSubmit", TxtSubmit);
            SetText(root, NodeConfirmTapClose, TxtTapClose);
            _confirm.SetActive(true);
            // Pushed after the modal is shown; Close pops the Text found by the same node name.
            SocietiesCloseHintStack.Push(TapCloseOf(_confirm, NodeConfirmTapClose));
            return true;
        }

        /// <summary>
        /// Same flow as OpenConfirm, but no plan is stored because this modal has no submit. The
        /// shortfall is clamped at zero: fund 3000 and cost 5000 show 2,000, while fund 6000 shows
        /// 0.
        /// </summary>
        public bool OpenFundLack(SocietiesPlanInfo plan, long fund)
        {
            if (_fundLack == null || plan == null)
            {
                return false;
            }

            Close();
            Transform root = _fundLack.transform;
            SetText(root, "txt_FundLackTitle", TxtFundLackTitle);
            SetText(root, "txt_FundLackHeading", TxtFundLackHeading);
            _fundLackAward.Show(SocietiesPlanDefine.AwardsOf(plan.PlanPrizeID));
            SetText(root, "txt_FundLackNeed", string.Format(TxtNeedFormat, SocietiesPlanDefine.DisplayName(plan.PlanLevel), plan.PlanCost.ToString("N0", CultureInfo.InvariantCulture)));
            SetText(root, "txt_FundLackShort", string.Format(TxtShortFormat, fund.ToString("N0", CultureInfo.InvariantCulture), Math.Max(0, plan.PlanCost - fund).ToString("N0", CultureInfo.InvariantCulture)));
            SetText(root, "txt_FundLackOk", TxtOk);
            SetText(root, NodeFundLackTapClose, TxtTapClose);
            _fundLack.SetActive(true);
            SocietiesCloseHintStack.Push(TapCloseOf(_fundLack, NodeFundLackTapClose));
            return true;
        }

        /// <summary>
        /// Hides both modals and pops both hint texts whichever was open, then clears both award
        /// rows and the stored plan. Both Open methods call it first, and every mask and cancel
        /// button is bound to it.
        /// </summary>
        public void Close()
        {
            if (_confirm != null)
            {
                _confirm.SetActive(false);
            }

            if (_fundLack != null)
            {
                _fundLack.SetActive(false);
            }

            SocietiesCloseHintStack.Pop(TapCloseOf(_confirm, NodeConfirmTapClose));
            SocietiesCloseHintStack.Pop(TapCloseOf(_fundLack, NodeFundLackTapClose));
            _confirmAward.Clear();
            _fundLackAward.Clear();
            _plan = null;
        }

        private void OnClickSubmit()
        {
            // Copied before Close because Close nulls _plan; reading the field afterwards would
            // give null and the callback would never run.
            SocietiesPlanInfo plan = _plan;
            Close();
            if (plan != null)
            {
                _onConfirm?.Invoke(plan);
            }
        }

        /// <summary>
        /// Null when the modal or its node is missing, or when the node has no Text.
        /// </summary>
        private static Text TapCloseOf(GameObject modal, string name)
        {
            return modal == null ? null : Find(modal.transform, name)?.GetComponent<Text>();
        }

        /// <summary>
        /// Returns the first name match in GetComponentsInChildren order, which includes root
        /// itself and inactive objects. The inactive flag matters because both Open methods fill
        /// texts while their modal is still hidden.
        /// </summary>
        private static GameObject Find(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name)
                {
                    return all[i].gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Silently skips a node that is absent or has no Text; a null value is written as an empty
        /// string.
        /// </summary>
        private static void SetText(Transform root, string name, string value)
        {
            GameObject go = Find(root, name);
            Text text = go != null ? go.GetComponent<Text>() : null;
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Reuses an existing ClickEventWithSound or adds one, then assigns sound and handler, so
        /// binding again replaces the handler rather than adding a component.
        /// </summary>
        private static void BindClick(GameObject go, Action call, SoundType sound)
        {
            if (go == null)
            {
                return;
            }

            ClickEventWithSound click = go.GetComponent<ClickEventWithSound>();
            if (click == null)
            {
                click = go.AddComponent<ClickEventWithSound>();
            }

            click.SoundType = sound;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Each property calls SocietiesPlanDefine.Localized on every read, with the literal as
        /// fallback when the message ID yields nothing.
        /// </summary>
        private static string TxtNote { get { return SocietiesPlanDefine.Localized("31414", "每週可啟用一項計畫，啟用後本週無法更換。"); } }
        private static string TxtFundLackHeading { get { return SocietiesPlanDefine.Localized("31424", "社團經費不足"); } }
        private static string TxtCancel { get { return SocietiesPlanDefine.Localized("14", "取消"); } }
        private static string TxtTapClose { get { return SocietiesPlanDefine.Localized("825", "點擊空白處關閉"); } }
        private static string TxtConfirmTitle { get { return SocietiesPlanDefine.Localized("31449", "確認啟用"); } }
        private static string TxtCostNow { get { return SocietiesPlanDefine.Localized("31450", "立即扣除經費"); } }
        private static string TxtRemainFormat { get { return SocietiesPlanDefine.Localized("31451", "啟用後剩餘 {0}"); } }
        private static string TxtSubmit { get { return SocietiesPlanDefine.Localized("31452", "確定啟用"); } }
        private static string TxtFundLackTitle { get { return SocietiesPlanDefine.Localized("31424", "經費不足"); } }
        private static string TxtNeedFormat { get { return SocietiesPlanDefine.Localized("31453", "啟用{0}需要 {1} 經費"); } }
        private static string TxtShortFormat { get { return SocietiesPlanDefine.Localized("31454", "目前經費 {0}，尚差 {1}"); } }
        private static string TxtOk { get { return SocietiesPlanDefine.Localized("31455", "知道了"); } }
    }
}
