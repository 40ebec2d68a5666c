/*
 * Drives the pass level-up purchase popup. SetData scans the pass items for one whose SelfLevel
 * equals CurrentLevel and that still lacks experience. It stores the missing amount and the ticket
 * id, fills the cost and level texts, and shows the popup. The buy button starts the waiting
 * indicator and sends PassTicketBuyExp for the stored ticket, and both close buttons reset the
 * state. Initialization must run first, because it caches the CanvasGroup, the Character and the
 * text nodes, and it ends in Reset, which hides the popup.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class LevelBuyExpView : MonoBehaviour
    {
        private const string NodeTxtLevelExpTitle = "txt_LevelExpTitle";
        private const string NodeTxtLevelExpContent = "txt_LevelExpContent";
        private const string NodeTxtLevelBuyExp = "txt_LevelBuyExp";
        private const string NodeTxtLevelFrom = "txt_LevelFrom";
        private const string NodeTxtLevelTo = "txt_LevelTo";
        private const string NodeBtnBackground = "btn_Background";
        private const string NodeBtnLevelBuyExp = "btn_LevelBuyExp";
        private const string NodeBtnLevelBuyExpClose = "btn_LevelBuyExpClose";

        // Localization keys
        private const string LocKeyLevelExpTitle = "8434";     // 提升通行證等級
        private const string LocKeyLevelExpContent = "8435";    // 是否花費鑽石直接提升一級？
        
        /// <summary>
        /// Passed to every Utilities.Select call in Initialization.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        
        private UnityEngine.UI.Text _txtLevelExpTitle;
        private UnityEngine.UI.Text _txtLevelExpContent;
        private UnityEngine.UI.Text _txtLevelBuyExp;
        private UnityEngine.UI.Text _txtLevelFrom;
        private UnityEngine.UI.Text _txtLevelTo;

        private CanvasGroup _canvasGroup;
        private Character _character;
        
        private int _amount;
        private int _passTicketID;
        /// <summary>
        /// Both ShowCanvas and HideCanvas bump this counter, and a delayed hide completes only if
        /// the counter is unchanged after its wait.
        /// </summary>
        private int _visibilityVersion;
        
        // 隱藏動畫延遲時間（毫秒）
        private const int HideAnimationDelayMs = 200;

        // 初始化
        public void Initialization()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _character = GetComponent<Character>();
            _character.Initialization();

            _txtLevelExpTitle = Utilities.Select(RootTransformCache, transform, NodeTxtLevelExpTitle)
                .GetOrAddComponent<UnityEngine.UI.Text>();
            _txtLevelExpContent = Utilities.Select(RootTransformCache, transform, NodeTxtLevelExpContent)
                .GetOrAddComponent<UnityEngine.UI.Text>();
            _txtLevelBuyExp = Utilities.Select(RootTransformCache, transform, NodeTxtLevelBuyExp)
                .GetOrAddComponent<UnityEngine.UI.Text>();
            // The level texts are optional, so they are fetched with null-conditional lookups and
            // checked before they are written.
            _txtLevelFrom = Utilities.Select(RootTransformCache, transform, NodeTxtLevelFrom)?.GetComponent<UnityEngine.UI.Text>();
            _txtLevelTo = Utilities.Select(RootTransformCache, transform, NodeTxtLevelTo)?.GetComponent<UnityEngine.UI.Text>();
            var backGround =
                Utilities.Select(RootTransformCache, transform, NodeBtnBackground).GetOrAddComponent<ClickEventWithSound>();
            backGround.OnClickCall = OnBack;
            var btnBuyExp =
                Utilities.Select(RootTransformCache, transform, NodeBtnLevelBuyExp).GetOrAddComponent<ClickEventWithSound>();
            btnBuyExp.OnClickCall = OnClickLevel;
            var btnClose =
                Utilities.Select(RootTransformCache, transform, NodeBtnLevelBuyExpClose).GetOrAddComponent<ClickEventWithSound>();
            btnClose.OnClickCall = OnBack;

            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "txt_CloseHint"));

            // Reset zeroes the purchase state and hides the popup.
            Reset();
        }

        public void Reset()
        {
            _amount = 0;
            _passTicketID = 0;
            HideCanvas();
        }

        public void SetData(BattlePassInfo battlePassInfo = null)
        {
            if (battlePassInfo == null) return;
            // The state is zeroed before the scan, so if no item matches, the buy button's guard
            // refuses the purchase.
            _amount = 0;
            _passTicketID = 0;
            var levelUpCost = 0;
            var currentLevel = 0;
            foreach (var battlePassItemInfo in battlePassInfo.BattlePassItemInfos)
            {
                // Items are skipped unless they are at the current level with exp still missing,
                // and if several match, the last one wins. For example, TotalExp 500 and
                // CurrentExp 320 give _amount 180, which is priced by GetLevelUpCost(180).
                if (battlePassItemInfo.SelfLevel != battlePassItemInfo.CurrentLevel ||
                    battlePassItemInfo.CurrentExp >= battlePassItemInfo.TotalExp)
                    continue;
                currentLevel = battlePassItemInfo.CurrentLevel;
                _amount = battlePassItemInfo.TotalExp - battlePassItemInfo.CurrentExp;
                levelUpCost = battlePassItemInfo.GetLevelUpCost(_amount);
                _passTicketID = battlePassItemInfo.PassTicketID;
            }
            // With no match, the cost shows 0 and the levels show 0 to 1.
            _txtLevelBuyExp.text = levelUpCost.ToString();
            if (_txtLevelFrom) _txtLevelFrom.text = currentLevel.ToString();
            if (_txtLevelTo) _txtLevelTo.text = (currentLevel + 1).ToString();
            _txtLevelExpTitle.text = FallbackText.Get(LocKeyLevelExpTitle,
                "提升通行證等級", "提升通行证等级", "Level Up Pass");
            _txtLevelExpContent.text = FallbackText.Get(LocKeyLevelExpContent,
                "是否花費鑽石直接提升一級？", "是否花费钻石直接提升一级？", "Spend Diamonds to level up once?");
            ShowCanvas();
        }

        public void ShowCanvas()
        {
            var modules = _character.FindModules<CharacterScale>();
            foreach (var module in modules)
            {
                module.DoScale();
            }
            // Bumping the version cancels any hide that is still waiting, so a quick reopen stays
            // visible.
            _visibilityVersion++;
            _canvasGroup.alpha = 1;
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }

        /// <summary>
        /// Callers such as Reset do not await this, so the popup stays interactive during the 200
        /// ms wait.
        /// </summary>
        public async UniTaskVoid HideCanvas()
        {
            var modules = _character.FindModules<CharacterScale>();
            foreach (var module in modules)
            {
                module.DoScaleOut();
            }
            
            // 等待 DOTween 動畫完成
            var hideVersion = ++_visibilityVersion;
            await UniTask.Delay(HideAnimationDelayMs);
            if (hideVersion != _visibilityVersion) return;
            
            _canvasGroup.alpha = 0;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }

        private void OnClickLevel()
        {
            // Nothing is sent unless SetData found a matching item.
            if (_passTicketID == 0 || _amount == 0) return;
            
            // 顯示等待動畫
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
            
            // 發送請求
            ClientSend.Inst.PassTicketBuyExp(_passTicketID);

            // The popup resets and hides as soon as the request is sent, without waiting for a
            // reply.
            Reset();
        }
        
        private void OnBack()
        {
            Reset();
        }
    }
}
