/*
 * Shows the club boss rules panel, which opens on an OpenRule event and closes on its own
 * CloseRule event, when club info closes, or when the lobby removes its canvases. Opening fills
 * the fixed texts and up to SectionSlotCount rule sections from SocietiesBossRuleText, shows the
 * canvas, then rebuilds the scroll content layout at once. Each hide resets the scroll to the top.
 * The static IsOpened flag follows visibility. Each settlement-sequence slot icon is bound to show
 * item info for its prize type.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;


namespace Lobby {
///<summary>
/// 社團幫幫我規則說明
///</summary>
    public class CanvasSocietiesBossRule :BaseUIController ,Utility.Event.IEventListener<SocietiesBossRuleEvent>, Utility.Event.IEventListener<SocietiesEvent>, Utility.Event.IEventListener<Utility.LobbyEvent> {
        #region Property

        /// <summary>
        /// Number of RuleHead_/RuleBody_ slot pairs in the layout; ApplyTexts walks exactly this
        /// many, so any section past index 3 is never shown.
        /// </summary>
        private const int SectionSlotCount = 4;

        private const string NodeRuleScroll = "RuleScroll";

        /// <summary>
        /// Set after base.ShowCanvas and cleared after base.HideCanvas, so other code can test
        /// visibility without a reference to the instance.
        /// </summary>
        public static bool IsOpened { get; private set; }
        private const string NodeSequenceIcon = "img_Icon";

        // 三個獎勵結算順序對應的道具類型（由上到下）。
        private static readonly string[] SequencePrizeTypes = {
            "ClubRaidTicket", "ClubRaidCompensateTicket", "GammaCoin"
        };

        /// <summary>
        /// Index of the section whose visibility also drives img_RuleSequence; if Sections has only
        /// one entry, slot 1 is hidden and the sequence image goes with it.
        /// </summary>
        private const int SequenceSection = 1;

        /// <summary>
        /// Localization key passed to SocietiesBossDefine.Msg, with TxtCloseHint as the fallback
        /// text.
        /// </summary>
        private const int MsgCloseHint = 825;

        private const string TxtCloseHint = "點擊空白處關閉";

        #endregion

        #region IEventListener

        /// <summary>
        /// For OpenRule, texts are reapplied before showing and the layout is rebuilt last, so the
        /// rebuild measures the text that was just set.
        /// </summary>
        public void OnEventTrigger(SocietiesBossRuleEvent events) {
            switch (events.Type) {
                case SocietiesBossRuleEventType.OpenRule:
                    ApplyTexts();
                    ShowCanvas();
                    RebuildRuleLayout();
                    break;
                case SocietiesBossRuleEventType.CloseRule:
                    HideCanvas();
                    break;
            }
        }

        /// <summary> 社團資訊關閉時，連帶關閉本面板。 </summary>
        public void OnEventTrigger(SocietiesEvent events) {
            if (events.Type == SocietiesEventType.CloseInfo) {
                HideCanvas();
            }
        }

        /// <summary> 主大廳被移除/關閉時，連帶關閉本面板。 </summary>
        public void OnEventTrigger(Utility.LobbyEvent events) {
            if (events.Type == Utility.LobbyEventType.RemoveCanvasInLobby) {
                HideCanvas();
            }
        }

        #endregion

        #region InitUI

        public override void ShowCanvas() {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas() {
            base.HideCanvas();
            // HideCanvas also runs from InitializeData, so the scroll reset happens at startup as
            // well as on every close.
            IsOpened = false;

            // 捲軸關閉後重置回頂端
            ResetScroll();
        }

        /// <summary> 捲軸歸位：回到第一段規則。 </summary>
        private void ResetScroll() {
            var scroll = Select(NodeRuleScroll)?.GetComponent<ScrollRect>();
            if (scroll == null) {
                return;
            }
            // StopMovement clears any leftover inertia so the content does not drift after being
            // placed; a normalized vertical position of 1 is the top of the content.
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// 開啟時強制同步重建一次捲軸內容版面，確保規則內容撐開。
        /// </summary>
        private void RebuildRuleLayout() {
            var scrollObj = Select(NodeRuleScroll);
            var scroll = scrollObj != null ? scrollObj.GetComponent<ScrollRect>() : null;
            // Without a ScrollRect or its content there is nothing to rebuild, so the method
            // returns quietly.
            if (scroll == null || scroll.content == null) {
                return;
            }
            // Recalculates the content's layout synchronously in this frame, instead of waiting
            // for the next canvas update, so the rule text expands the content before it is
            // displayed.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        }

        #endregion

        #region Event

        protected override void InitializeUIClickEvent() {
            base.InitializeUIClickEvent();
            // The close button and the background mask both close the panel with the Cancel sound.
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            // Icon click bindings are set up once here, together with the other click handlers,
            // not on each open.
            BindSequenceItemInfo();
        }

        protected override void RegisterEvent() {
            base.RegisterEvent();
            // UnregisterEvent removes exactly these three subscriptions.
            Utility.Event.EventMGR.Subscribe<SocietiesBossRuleEvent>(this);
            Utility.Event.EventMGR.Subscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.Subscribe<Utility.LobbyEvent>(this);
        }

        protected override void UnregisterEvent() {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesBossRuleEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<SocietiesEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<Utility.LobbyEvent>(this);
        }

        #endregion

        #region PageData

        protected override void InitializeData() {
            base.InitializeData();
            // Texts are filled and the canvas hidden during init, so the panel starts closed with
            // IsOpened false.
            ApplyTexts();
            HideCanvas();
        }

        /// <summary> 依序填入標題、資訊欄、結算順序與各子規則。 </summary>
        private void ApplyTexts() {
            SetText(SelectText("txt_Title"), SocietiesBossRuleText.Title);
            SetText(SelectText("txt_InfoTimeMain"), SocietiesBossRuleText.TxtOpenDays);
            SetText(SelectText("txt_InfoTimeSub"), SocietiesBossRuleText.TxtSettleTime);
            SetText(SelectText("txt_InfoHpMain"), SocietiesBossRuleText.TxtSharedHp);
            SetText(SelectText("txt_InfoHpSub"), SocietiesBossRuleText.TargetText);
            SetText(SelectText("txt_Sequence_0"), SocietiesBossRuleText.TxtSeqTicket);
            SetText(SelectText("txt_Sequence_1"), SocietiesBossRuleText.TxtSeqCompensate);
            SetText(SelectText("txt_Sequence_2"), SocietiesBossRuleText.TxtSeqDiamond);
            SetText(SelectText("txt_CloseHint"), SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint));
            // Runs on every ApplyTexts call, which means once at init and again on each OpenRule.
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
            var template = Select("BulletTemplate");
            var sections = SocietiesBossRuleText.Sections;
            for (var i = 0; i < SectionSlotCount; i++) {
                // A slot is visible only if a section exists at that index and has at least one
                // line; for example, with three sections slot 3 hides, and a section with an empty
                // Lines list hides even when its Head is set.
                var visible = i < sections.Length && sections[i].Lines.Count > 0;
                SetActive(Select($"RuleHead_{i}"), visible);
                var body = Select($"RuleBody_{i}");
                SetActive(body, visible);
                if (i == SequenceSection) {
                    SetActive(Select("img_RuleSequence"), visible);
                }
                // Hidden slots, and slots with no body or bullet template, skip filling, so their
                // head and bullets are left as they were.
                if (!visible || body == null || template == null) {
                    continue;
                }
                SetHead($"txt_RuleHead_{i}", sections[i].Head);
                // The bullets are built under the slot's body from the shared BulletTemplate node.
                SocietiesRuleBullets.Fill(body.transform, template, sections[i].Lines);
            }
        }

        /// <summary> 版面可能是文字節點或整塊 SocietiesSectionHeader（底圖+文字）。 </summary>
        private void SetHead(string node, string text) {
            // Does nothing when the node is missing. A SocietiesSectionHeader component on the
            // node takes priority; otherwise the plain Text component is written.
            var headObj = Select(node);
            if (headObj == null) {
                return;
            }
            var header = headObj.GetComponent<SocietiesSectionHeader>();
            if (header != null) {
                header.SetText(text);
            } else {
                SetText(headObj.GetComponent<Text>(), text);
            }
        }

        /// <summary> 結算順序各欄的 img_Icon 點擊後顯示對應道具資訊。 </summary>
        private void BindSequenceItemInfo() {
            for (var i = 0; i < SequencePrizeTypes.Length; i++) {
                // prizeType is declared inside the loop, so each closure captures its own value
                // rather than the shared loop index.
                var prizeType = SequencePrizeTypes[i];
                // Slots without a SequenceSlot_i node or without an img_Icon child are skipped,
                // and their icons stay unbound.
                var icon = Select($"SequenceSlot_{i}")?.transform.Find(NodeSequenceIcon);
                if (icon == null) {
                    continue;
                }
                SocietiesAwardInfo.BindItemInfo(icon.gameObject,
                    () => SocietiesBossDefine.ShowRunCostItemInfo(prizeType));
            }
        }

        private static void SetActive(GameObject target, bool active) {
            if (target != null) {
                target.SetActive(active);
            }
        }

        #endregion

        #region Utils

        private GameObject Select(string node) {
            // Nodes are looked up by name through Utilities.Select, starting from the cached root
            // transform and this transform.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node) {
            return Select(node)?.GetComponent<Text>();
        }

        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick) {
            var target = Select(node);
            if (target == null) {
                return;
            }
            // GetOrAddComponent reuses an existing click component, so binding a node again
            // replaces its callback instead of adding a second handler.
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value) {
            if (target != null) {
                target.text = value;
            }
        }

        #endregion
    }
}
