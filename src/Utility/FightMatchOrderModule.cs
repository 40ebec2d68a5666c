/*
 * Drives the fight-preparation screen's ordering UI for three slots: it looks up labels, question
 * marks, hit-light animations and buttons once through Utilities.Select, then updates them as the
 * player picks an order. InitializeUI must run first and InitializeClickEvents after it, since the
 * click handlers and the public methods read the cached references. Each click on a slot's match
 * mask toggles that slot in _clickOrder, renumbers the remaining picks, plays a select or unselect
 * sound, and enables the ready button only once all three slots are picked. The display methods
 * show either the player's confirmed order or the character order from a list of IDs, and the
 * per-character select-image groups are recomputed from _characterOrderSelection.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 战斗匹配顺序模块（角色顺序 + 玩家顺序）
    /// </summary>
    public class FightMatchOrderModule
    {
        #region 字段

        // 玩家顺序相关
        private Text[] _playerOrderTexts = new Text[3];
        /// <summary>
        /// Companion labels kept in step with _playerOrderTexts; OnPlayerMatchClick writes the same
        /// number or empty string to both and indexes this array without its own null check, so a
        /// slot with an order text also needs its light text.
        /// </summary>
        private Text[] _playerOrderTextsLight = new Text[3];
        private Text[] _playerConfirmOrderTexts = new Text[3];
        /// <summary>
        /// Holds slot indices 0 to 2 in the order they were clicked, with no duplicates because
        /// OnPlayerMatchClick removes an index already present instead of adding it again, so its
        /// count never exceeds 3. Both ResetPlayerOrderDisplay and ResetCharacterOrderDisplay clear
        /// it.
        /// </summary>
        private List<int> _clickOrder = new List<int>(); // 玩家选择顺序
        private GameObject[] _playerOrderMarkList = new GameObject[3];
        /// <summary>
        /// Filled per slot by the initializers and only exposed through properties here; entries
        /// stay null for slots whose container was not found.
        /// </summary>
        private SkeletonGraphic[] _characterHitLightList = new SkeletonGraphic[3];
        private SkeletonGraphic[] _playerHitLightList = new SkeletonGraphic[3];

        // 角色顺序相关
        private Text[] _characterOrderTexts = new Text[3];
        private GameObject[] _characterOrderMarkList = new GameObject[3];

        // 按钮引用
        private Button _btnReady;
        private GameObject _readyOff;
        private Button _btn1pMatch;
        private Button _btn2pMatch;
        private Button _btn3pMatch;
        private GameObject _mask1pMatch;
        private GameObject _mask2pMatch;
        private GameObject _mask3pMatch;
        private ButtonScaleEffect _mask1pMatchBtnScaleEffect;
        private ButtonScaleEffect _mask2pMatchBtnScaleEffect;
        private ButtonScaleEffect _mask3pMatchBtnScaleEffect;

        // 乱点模式的特殊按钮
        private Button[] _character1OrderButtons = new Button[3];
        private Button[] _character2OrderButtons = new Button[3];
        private Button[] _character3OrderButtons = new Button[3];
        private GameObject[] _character1SelectImages = new GameObject[3];
        private GameObject[] _character2SelectImages = new GameObject[3];
        private GameObject[] _character3SelectImages = new GameObject[3];
        private CanvasGroup[] _character1CanvasGroups = new CanvasGroup[3];
        private CanvasGroup[] _character2CanvasGroups = new CanvasGroup[3];
        private CanvasGroup[] _character3CanvasGroups = new CanvasGroup[3];

        // CharaX 独占选择状态
        private int[] _characterOrderSelection = { -1, -1, -1 }; // 每个 CharaX 选择的槽位 (0,1,2), -1 未选择

        #endregion

        #region 属性
        /// <summary>
        /// Read-only view over the live list, so callers see later clicks without copying; position
        /// i holds the slot picked (i+1)-th.
        /// </summary>
        public IReadOnlyList<int> ClickOrder => _clickOrder;
        public SkeletonGraphic[] CharacterHitLightList => _characterHitLightList;
        public SkeletonGraphic[] PlayerHitLightList => _playerHitLightList;

        #endregion

        #region 初始化

        /// <summary>
        /// 从缓存中查找并缓存所有匹配顺序相关的UI组件
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            // 缓存按钮
            _btnReady = Utilities.Select(cache, root, "btn_Ready")?.GetComponent<Button>();
            // Shown while the ready button is unavailable and hidden once three slots are picked;
            // null is tolerated everywhere it is used.
            _readyOff = Utilities.Select(cache, root, "ReadyOff");
            _mask1pMatch = Utilities.Select(cache, root, "mask_1pMatch");
            _mask2pMatch = Utilities.Select(cache, root, "mask_2pMatch");
            _mask3pMatch = Utilities.Select(cache, root, "mask_3pMatch");

            // SetReadyMatchOrderBtnStatus toggles these and the buttons below without null checks,
            // so each mask object is expected to carry both a ButtonScaleEffect and a Button.
            _mask1pMatchBtnScaleEffect = _mask1pMatch?.GetComponent<ButtonScaleEffect>();
            _mask2pMatchBtnScaleEffect = _mask2pMatch?.GetComponent<ButtonScaleEffect>();
            _mask3pMatchBtnScaleEffect = _mask3pMatch?.GetComponent<ButtonScaleEffect>();

            _btn1pMatch = _mask1pMatch?.GetComponent<Button>();
            _btn2pMatch = _mask2pMatch?.GetComponent<Button>();
            _btn3pMatch = _mask3pMatch?.GetComponent<Button>();

            // 初始化玩家顺序文本组件
            InitializePlayerOrderTexts(cache, root);

            // 初始化角色顺序文本组件
            InitializeCharacterOrderTexts(cache, root);

            // 初始化 CharaX 按钮组
            ResetOrderGroupStates();
        }

        /// <summary>
        /// 初始化按钮点击事件
        /// </summary>
        public void InitializeClickEvents()
        {
            // Each mask gets a Button if it lacks one, then its runtime listeners are cleared
            // before the handler is added, so calling this method twice does not fire
            // OnPlayerMatchClick twice per tap. Listeners wired in the Inspector are not removed
            // by RemoveAllListeners.
            if (_mask1pMatch != null)
            {
                Button btn1 = _mask1pMatch.GetComponent<Button>();
                if (btn1 == null)
                {
                    btn1 = _mask1pMatch.AddComponent<Button>();
                }
                btn1.onClick.RemoveAllListeners();
                // The lambda fixes the slot index: 0 for the first mask, 1 and 2 for the next two.
                btn1.onClick.AddListener(() => OnPlayerMatchClick(0));
            }

            if (_mask2pMatch != null)
            {
                Button btn2 = _mask2pMatch.GetComponent<Button>();
                if (btn2 == null)
                {
                    btn2 = _mask2pMatch.AddComponent<Button>();
                }
                btn2.onClick.RemoveAllListeners();
                btn2.onClick.AddListener(() => OnPlayerMatchClick(1));
            }

            if (_mask3pMatch != null)
            {
                Button btn3 = _mask3pMatch.GetComponent<Button>();
                if (btn3 == null)
                {
                    btn3 = _mask3pMatch.AddComponent<Button>();
                }
                btn3.onClick.RemoveAllListeners();
                btn3.onClick.AddListener(() => OnPlayerMatchClick(2));
            }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 设置匹配按钮的状态（动画和交互）
        /// </summary>
        public void SetReadyMatchOrderBtnStatus(bool isOpen)
        {
            // Turns the scale animation and the clickability of all three masks on or off
            // together; it needs InitializeUI to have found all three masks and their components,
            // or it throws NullReferenceException.
            _mask1pMatchBtnScaleEffect.enabled = isOpen;
            _mask2pMatchBtnScaleEffect.enabled = isOpen;
            _mask3pMatchBtnScaleEffect.enabled = isOpen;
            _btn1pMatch.interactable = isOpen;
            _btn2pMatch.interactable = isOpen;
            _btn3pMatch.interactable = isOpen;
        }

        /// <summary>
        /// 设置匹配UI的初始状态（准备按钮关闭，ReadyOff显示）
        /// </summary>
        public void SetReadyButtonInitialState()
        {
            if (_btnReady != null)
            {
                // Only the animation is disabled here; interactable is left as it is until
                // OnPlayerMatchClick sets both.
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = false;
            }

            if (_readyOff != null)
            {
                _readyOff.SetActive(true);
            }
        }

        /// <summary>
        /// 玩家顺序重置显示（只更新UI，不广播）
        /// </summary>
        public void ResetPlayerOrderDisplay()
        {
            // Clearing the pick list makes the next OnPlayerMatchClick number from 1 again; the
            // label texts are not cleared but hidden, and are overwritten on the next pick.
            _clickOrder.Clear();

            // 重置玩家顺序显示
            for (int i = 0; i < _playerOrderTexts.Length; i++)
            {
                if (_playerOrderTexts[i] != null)
                {
                    // Hiding the parent removes the whole label container, not just the text.
                    _playerOrderTexts[i].transform.parent.gameObject.SetActive(false);
                }
            }

            for (int i = 0; i < _playerConfirmOrderTexts.Length; i++)
            {
                if (_playerConfirmOrderTexts[i] != null)
                {
                    _playerConfirmOrderTexts[i].transform.parent.gameObject.SetActive(false);
                }
            }

            // Question marks return for every slot so each slot looks unpicked.
            for (int i = 0; i < _playerOrderMarkList.Length; i++)
            {
                if (_playerOrderMarkList[i] != null)
                {
                    _playerOrderMarkList[i].SetActive(true);
                }
            }
        }

        /// <summary>
        /// 角色顺序重置显示（只更新UI，不广播）
        /// </summary>
        public void ResetCharacterOrderDisplay()
        {
            // This list is shared with the player-order display, so calling this method also
            // discards any picks the player made.
            _clickOrder.Clear();

            // 重置角色顺序显示
            for (int i = 0; i < _characterOrderTexts.Length; i++)
            {
                if (_characterOrderTexts[i] != null)
                {
                    // Unlike the player labels, character labels stay visible and show "?" while
                    // their question-mark objects are hidden.
                    _characterOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    _characterOrderTexts[i].text = "?";
                }
            }

            for (int i = 0; i < _characterOrderMarkList.Length; i++)
            {
                if (_characterOrderMarkList[i] != null)
                {
                    _characterOrderMarkList[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// 根据角色ID列表显示顺序（自己显示玩家确认顺序，他人显示角色顺序）
        /// </summary>
        public void DisplayPlayerOrderFromCharacterIDs(List<int> characterIDs, bool isSelf, int[] selectedCharacterIDs = null)
        {
            // A null or empty list returns immediately, leaving the previous display untouched.
            if (characterIDs == null || characterIDs.Count == 0)
            {
                return;
            }

            // Labels come from list positions, not ID values: for three IDs the slots show 1, 2
            // and 3 whatever the IDs are, and only the first three entries are used. Neither
            // branch reads or changes _clickOrder.
            if (isSelf)
            {
                // 自己显示玩家确认顺序
                for (int i = 0; i < characterIDs.Count && i < 3; i++)
                {
                    // No null checks here, so every slot up to the list length needs its confirm
                    // text, question mark and order text found at initialization. The confirm
                    // label replaces both the question mark and the pending click-order label.
                    _playerConfirmOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    _playerConfirmOrderTexts[i].text = (i + 1).ToString();
                    _playerOrderMarkList[i].SetActive(false);
                    _playerOrderTexts[i].transform.parent.gameObject.SetActive(false);

                    // 检查当前元素是否在自己选择的角色列表中
                    int currentCharacterID = characterIDs[i];
                    if (currentCharacterID != 0 && selectedCharacterIDs != null)
                    {
                        for (int j = 0; j < selectedCharacterIDs.Length; j++)
                        {
                            if (selectedCharacterIDs[j] == currentCharacterID)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // 他人只显示角色顺序
                for (int i = 0; i < characterIDs.Count && i < 3; i++)
                {
                    // Only the character labels are touched; question marks and player labels keep
                    // their current state.
                    _characterOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    _characterOrderTexts[i].text = (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// 隐藏所有玩家受击灯效
        /// </summary>
        public void HideAllPlayerHitLights()
        {
            // Deactivating the whole object stops the Spine animation from showing; missing
            // entries are skipped.
            for (int i = 0; i < _playerHitLightList.Length; i++)
            {
                if (_playerHitLightList[i] != null)
                {
                    _playerHitLightList[i].gameObject.SetActive(false);
                }
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 初始化玩家顺序文本组件
        /// </summary>
        private void InitializePlayerOrderTexts(Dictionary<string, GameObject> cache, Transform root)
        {
            // Each player slot has its own container, and the same child names, including
            // "hitlight" and "questionＭark", are requested under each container's transform.
            GameObject playerMatch1 = Utilities.Select(cache, root, "1p_PlayerMatch");
            GameObject playerMatch2 = Utilities.Select(cache, root, "2p_PlayerMatch");
            GameObject playerMatch3 = Utilities.Select(cache, root, "3p_PlayerMatch");

            if (playerMatch1 != null)
            {
                // The confirm label is searched on its object and its children, while the pending
                // label and its light copy are addressed by a child path.
                _playerConfirmOrderTexts[0] = Utilities.Select(cache, playerMatch1.transform, "1pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                _playerOrderTexts[0] = Utilities.Select(cache, playerMatch1.transform, "1pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[0] = Utilities.Select(cache, playerMatch1.transform, "1pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[0] = Utilities.Select(cache, playerMatch1.transform, "questionＭark");
                _playerHitLightList[0] = Utilities.Select(cache, playerMatch1.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            if (playerMatch2 != null)
            {
                _playerConfirmOrderTexts[1] = Utilities.Select(cache, playerMatch2.transform, "2pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                _playerOrderTexts[1] = Utilities.Select(cache, playerMatch2.transform, "2pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[1] = Utilities.Select(cache, playerMatch2.transform, "2pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[1] = Utilities.Select(cache, playerMatch2.transform, "questionＭark");
                _playerHitLightList[1] = Utilities.Select(cache, playerMatch2.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            if (playerMatch3 != null)
            {
                _playerConfirmOrderTexts[2] = Utilities.Select(cache, playerMatch3.transform, "3pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                _playerOrderTexts[2] = Utilities.Select(cache, playerMatch3.transform, "3pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[2] = Utilities.Select(cache, playerMatch3.transform, "3pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[2] = Utilities.Select(cache, playerMatch3.transform, "questionＭark");
                _playerHitLightList[2] = Utilities.Select(cache, playerMatch3.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            // Ending with a reset leaves all slots showing question marks and clears any earlier
            // picks.
            ResetPlayerOrderDisplay();
        }

        /// <summary>
        /// 初始化角色顺序文本组件
        /// </summary>
        private void InitializeCharacterOrderTexts(Dictionary<string, GameObject> cache, Transform root)
        {
            // Mirrors InitializePlayerOrderTexts for the character row; a missing container leaves
            // that slot's entries null, which the reset and hide loops skip.
            GameObject characterMatch1 = Utilities.Select(cache, root, "1p_CharacterMatch");
            GameObject characterMatch2 = Utilities.Select(cache, root, "2p_CharacterMatch");
            GameObject characterMatch3 = Utilities.Select(cache, root, "3p_CharacterMatch");

            if (characterMatch1 != null)
            {
                _characterOrderTexts[0] = Utilities.Select(cache, characterMatch1.transform, "1pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[0] = Utilities.Select(cache, characterMatch1.transform, "questionＭark");
                _characterHitLightList[0] = Utilities.Select(cache, characterMatch1.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            if (characterMatch2 != null)
            {
                _characterOrderTexts[1] = Utilities.Select(cache, characterMatch2.transform, "2pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[1] = Utilities.Select(cache, characterMatch2.transform, "questionＭark");
                _characterHitLightList[1] = Utilities.Select(cache, characterMatch2.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            if (characterMatch3 != null)
            {
                _characterOrderTexts[2] = Utilities.Select(cache, characterMatch3.transform, "3pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[2] = Utilities.Select(cache, characterMatch3.transform, "questionＭark");
                _characterHitLightList[2] = Utilities.Select(cache, characterMatch3.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }

            // Leaves every character label visible with "?" and clears _clickOrder again, after
            // InitializePlayerOrderTexts already did.
            ResetCharacterOrderDisplay();
        }

        /// <summary>
        /// 玩家点击匹配按钮的处理
        /// </summary>
        private void OnPlayerMatchClick(int playerIndex)
        {
            // Guards against indexes outside the three slots so the arrays below are never read
            // out of range.
            if (playerIndex < 0 || playerIndex >= 3)
            {
                return;
            }

            // A second click on a picked slot unpicks it. Example: picks 2, 0, 1 give slot 2 label
            // 1, slot 0 label 2 and slot 1 label 3; clicking slot 0 again removes it at index 1,
            // leaving [2, 1], and the loop below relabels slot 1 as 2.
            if (_clickOrder.Contains(playerIndex))
            {
                // 播放取消选中音效
                SoundEvent.Trigger(SoundEventType.PlaySoundEffect, SceneType.Fight, SoundStateType.BattlePrepare, "unselect_button");

                // IndexOf must run before Remove, because only picks after this position shift
                // down and need new numbers; earlier picks keep theirs.
                int index = _clickOrder.IndexOf(playerIndex);
                _clickOrder.Remove(playerIndex);

                // 重新排序剩余的玩家
                for (int i = index; i < _clickOrder.Count; i++)
                {
                    // The null check covers only the order text; the question mark and light text
                    // of the same slot are used without checks.
                    int player = _clickOrder[i];
                    if (_playerOrderTexts[player] != null)
                    {
                        _playerOrderMarkList[player].SetActive(false);
                        _playerOrderTexts[player].transform.parent.gameObject.SetActive(true);
                        _playerOrderTexts[player].text = (i + 1).ToString();
                        _playerOrderTextsLight[player].text = (i + 1).ToString();
                    }
                }

                // 当前玩家未选中
                if (_playerOrderTexts[playerIndex] != null)
                {
                    // Restores the unpicked look: question mark on, label hidden and both texts
                    // emptied.
                    _playerOrderMarkList[playerIndex].SetActive(true);
                    _playerOrderTexts[playerIndex].transform.parent.gameObject.SetActive(false);
                    _playerOrderTexts[playerIndex].text = "";
                    _playerOrderTextsLight[playerIndex].text = "";
                }
            }
            else
            {
                // 播放选中音效
                SoundEvent.Trigger(SoundEventType.PlaySoundEffect, SceneType.Fight, SoundStateType.BattlePrepare, "select_button");

                // A new pick always goes to the end, so its number equals the new count: a first
                // pick shows 1, a third shows 3.
                _clickOrder.Add(playerIndex);
                int currentOrder = _clickOrder.Count;

                if (_playerOrderTexts[playerIndex] != null)
                {
                    _playerOrderMarkList[playerIndex].SetActive(false);
                    _playerOrderTexts[playerIndex].transform.parent.gameObject.SetActive(true);
                    _playerOrderTexts[playerIndex].text = currentOrder.ToString();
                    _playerOrderTextsLight[playerIndex].text = currentOrder.ToString();
                }
            }

            // 只有当玩家也选择了顺序时才能点击准备按钮
            if (_clickOrder.Count == 3)
            {
                // A count of 3 means every slot is picked, since duplicates cannot occur;
                // _btnReady is used without a null check, so InitializeUI must have found it.
                _btnReady.interactable = true;
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = true;
                if (_readyOff != null)
                {
                    _readyOff.SetActive(false);
                }
            }
            else
            {
                // Any count below 3, including after an unpick, disables the ready button and
                // shows ReadyOff again.
                _btnReady.interactable = false;
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = false;
                if (_readyOff != null)
                {
                    _readyOff.SetActive(true);
                }
            }
        }

        /// <summary>
        /// 更新所有 CharaX 组的视觉反馈：
        /// - 每个组中，当前 CharaX 已选中的 select_img 显示，其他隐藏
        /// - 已被其他 CharaX 选中的槽位半透明显示
        /// </summary>
        private void UpdateOrderGroupVisuals()
        {
            // Every group is recomputed from _characterOrderSelection alone, so the method can run
            // after any change and gives the same result for the same selections.
            for (int charaIdx = 0; charaIdx < 3; charaIdx++)
            {
                // -1 never equals a slot index, so a character with no choice shows no select
                // image.
                int selectedSlot = _characterOrderSelection[charaIdx];
                for (int slotIdx = 0; slotIdx < 3; slotIdx++)
                {
                    GameObject imgGo = null;
                    CanvasGroup cg = null;
                    // Each character has its own arrays, so the switch picks this character's row;
                    // null entries skip the matching step below.
                    switch (charaIdx)
                    {
                        case 0:
                            imgGo = _character1SelectImages[slotIdx];
                            cg = _character1CanvasGroups[slotIdx];
                            break;
                        case 1:
                            imgGo = _character2SelectImages[slotIdx];
                            cg = _character2CanvasGroups[slotIdx];
                            break;
                        case 2:
                            imgGo = _character3SelectImages[slotIdx];
                            cg = _character3CanvasGroups[slotIdx];
                            break;
                    }

                    if (imgGo != null)
                    {
                        imgGo.SetActive(slotIdx == selectedSlot);
                    }

                    if (cg != null)
                    {
                        // 检查这个插槽是否被“其他”角色选中（颜色反馈）
                        bool takenByOther = false;
                        // The scan also matches the current character's own choice; the check
                        // after the loop excludes that case, so only a slot held by a different
                        // character is dimmed.
                        for (int otherCharaIdx = 0; otherCharaIdx < 3; otherCharaIdx++)
                        {
                            if (_characterOrderSelection[otherCharaIdx] == slotIdx)
                            {
                                takenByOther = true; break;
                            }
                        }

                        // Example: selections {1, -1, -1} give characters 2 and 3 slot 1 at alpha
                        // 0.5, while character 1 sees slot 1 at full alpha with its select image
                        // on. Dimmed slots stay interactable in both branches, so the alpha is
                        // only a visual hint.
                        if (takenByOther && _characterOrderSelection[charaIdx] != slotIdx)
                        {
                            cg.alpha = 0.5f;
                            cg.interactable = true;
                        }
                        else
                        {
                            cg.alpha = 1f;
                            cg.interactable = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 重置各 CharaX 组的 select_img 显示状态（不激活任何 select_img）
        /// </summary>
        private void ResetOrderGroupStates()
        {
            // -1 marks no choice for each character; after the refresh below all select images are
            // hidden and every slot is at full alpha.
            _characterOrderSelection[0] = -1;
            _characterOrderSelection[1] = -1;
            _characterOrderSelection[2] = -1;

            UpdateOrderGroupVisuals();
        }

        #endregion
    }
}
