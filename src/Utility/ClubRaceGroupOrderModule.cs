/*
 * Drives the three-slot order picker for a club race group screen. The local player taps the
 * 1P/2P/3P slots to set an order, and the other players' slots show numbers 1 to 3. InitializeUI
 * looks up every object by name under a root through Utilities.Select, then resets the player
 * display, the character display and the order-group state. InitializeClickEvents must run after
 * it, because it wires handlers onto the mask objects InitializeUI found. A tap adds or removes an
 * index in _clickOrder, renumbers the slots after a removed one, and unlocks Ready only when all
 * three slots are ordered.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using System.Linq;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 俱樂部RACE群組中對手順位模組
    /// </summary>
    public class ClubRaceGroupOrderModule
    {
        // Order text objects
        private Text[] _playerOrderTexts = new Text[3];
        /// <summary>
        /// Glow copy of each pending order number. OnPlayerMatchClick writes the same text here as
        /// into _playerOrderTexts at the same index.
        /// </summary>
        private Text[] _playerOrderTextsLight = new Text[3];
        /// <summary>
        /// Confirmed-order labels filled by DisplayPlayerOrderFromCharacterIDs when isSelf is true;
        /// index 0..2 is the 1P..3P slot.
        /// </summary>
        private Text[] _playerConfirmOrderTexts = new Text[3];
        /// <summary>
        /// Order labels for the other-player slots; they are reset to "?" and later numbered 1..3.
        /// </summary>
        private Text[] _characterOrderTexts = new Text[3];
        
        // Order mark objects (question marks)
        private GameObject[] _playerOrderMarkList = new GameObject[3];
        /// <summary>
        /// Question-mark objects for the character slots. ResetCharacterOrderDisplay hides them
        /// because a "?" text takes their place there.
        /// </summary>
        private GameObject[] _characterOrderMarkList = new GameObject[3];
        
        // Hit light objects
        private SkeletonGraphic[] _characterHitLightList = new SkeletonGraphic[3];
        /// <summary>
        /// Spine glow animations for each player slot. This class only hides them
        /// (HideAllPlayerHitLights); otherwise callers reach them through the read-only properties
        /// below.
        /// </summary>
        private SkeletonGraphic[] _playerHitLightList = new SkeletonGraphic[3];

        // Click order for character selection
        private List<int> _clickOrder = new List<int>();
        /// <summary>
        /// Player slot indices (0=1P, 1=2P, 2=3P) in the order they were tapped; position i in the
        /// list is shown as order i+1. It is exposed read-only so callers can read the final order
        /// once Ready is enabled.
        /// </summary>
        public IReadOnlyList<int> ClickOrder => _clickOrder;

        // Order group UI elements
        private Button[] _character1OrderButtons = new Button[3];
        /// <summary>
        /// Per-character arrays of order buttons, selection highlights and fade groups, each
        /// indexed by order. UpdateOrderGroupVisuals reads the images and canvas groups and skips
        /// null entries.
        /// </summary>
        private Button[] _character2OrderButtons = new Button[3];
        private Button[] _character3OrderButtons = new Button[3];
        private GameObject[] _character1SelectImages = new GameObject[3];
        private GameObject[] _character2SelectImages = new GameObject[3];
        private GameObject[] _character3SelectImages = new GameObject[3];
        private CanvasGroup[] _character1CanvasGroups = new CanvasGroup[3];
        private CanvasGroup[] _character2CanvasGroups = new CanvasGroup[3];
        private CanvasGroup[] _character3CanvasGroups = new CanvasGroup[3];
        
        // Order group state
        private int[] _characterOrderSelection = new int[3] { -1, -1, -1 };
        
        // 1P/2P/3P player match buttons
        private ButtonScaleEffect _mask1pMatchBtnScaleEffect;
        private ButtonScaleEffect _mask2pMatchBtnScaleEffect;
        private ButtonScaleEffect _mask3pMatchBtnScaleEffect;
        /// <summary>
        /// Button components cached from the mask objects; SetReadyMatchOrderBtnStatus toggles
        /// their interactable flag.
        /// </summary>
        private Button _btn1pMatch;
        private Button _btn2pMatch;
        private Button _btn3pMatch;
        private GameObject _mask1pMatch;
        private GameObject _mask2pMatch;
        private GameObject _mask3pMatch;
        
        // Ready button
        private Button _btnReady;
        /// <summary>
        /// Overlay shown while Ready is locked; it is hidden only while all three slots are
        /// ordered.
        /// </summary>
        private GameObject _readyOff;
        public SkeletonGraphic[] CharacterHitLightList => _characterHitLightList;
        public SkeletonGraphic[] PlayerHitLightList => _playerHitLightList;

        /// <summary>
        /// 初始化順位顯示UI元素
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root)
        {
            // Ready button
            _btnReady = Utility.Other.Utilities.Select(cache, root, "btn_Ready")?.GetComponent<Button>();
            _readyOff = Utility.Other.Utilities.Select(cache, root, "ReadyOff");
            
            // Click object references
            _mask1pMatch = Utility.Other.Utilities.Select(cache, root, "mask_1pMatch");
            _mask2pMatch = Utility.Other.Utilities.Select(cache, root, "mask_2pMatch");
            _mask3pMatch = Utility.Other.Utilities.Select(cache, root, "mask_3pMatch");

            // Cache ButtonScaleEffect components
            _mask1pMatchBtnScaleEffect = _mask1pMatch?.GetComponent<ButtonScaleEffect>();
            // The scale effect and the Button both come from the same mask object, so a missing
            // mask leaves both related fields null.
            _mask2pMatchBtnScaleEffect = _mask2pMatch?.GetComponent<ButtonScaleEffect>();
            _mask3pMatchBtnScaleEffect = _mask3pMatch?.GetComponent<ButtonScaleEffect>();
            
            // Cache button components
            _btn1pMatch = _mask1pMatch?.GetComponent<Button>();
            _btn2pMatch = _mask2pMatch?.GetComponent<Button>();
            _btn3pMatch = _mask3pMatch?.GetComponent<Button>();
            
            // Initialize player order texts and marks (1P, 2P, 3P)
            InitializePlayerOrderTexts(cache, root);
            
            // Initialize character order texts and marks
            InitializeCharacterOrderTexts(cache, root);
            
            // 初始化順位選擇狀態
            ResetOrderGroupStates();
        }

        /// <summary>
        /// 初始化點擊事件
        /// </summary>
        public void InitializeClickEvents()
        {
            // Player order buttons - 1P/2P/3P player match click detection
            if (_mask1pMatch != null)
            {
                // A Button is added when the mask has none, so the slot can still be tapped.
                var btn = _mask1pMatch.GetComponent<Button>();
                if (btn == null) btn = _mask1pMatch.AddComponent<Button>();
                // Clearing the listeners first stops repeated calls from stacking handlers.
                // Stacked handlers would toggle a slot twice per tap and undo the selection.
                btn.onClick.RemoveAllListeners();
                // Each lambda captures a constant slot index: 0 for 1P, 1 for 2P, 2 for 3P.
                btn.onClick.AddListener(() => OnPlayerMatchClick(0));
            }
            if (_mask2pMatch != null)
            {
                var btn = _mask2pMatch.GetComponent<Button>();
                if (btn == null) btn = _mask2pMatch.AddComponent<Button>();
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => OnPlayerMatchClick(1));
            }
            if (_mask3pMatch != null)
            {
                var btn = _mask3pMatch.GetComponent<Button>();
                if (btn == null) btn = _mask3pMatch.AddComponent<Button>();
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => OnPlayerMatchClick(2));
            }

        }

        /// <summary>
        /// 設置Ready Match順位按鈕狀態
        /// </summary>
        public void SetReadyMatchOrderBtnStatus(bool isOpen)
        {
            // Control ButtonScaleEffect components
            _mask1pMatchBtnScaleEffect.enabled = isOpen;
            // All six cached components are used without null checks, so InitializeUI must have
            // found every mask with both components before this is called.
            _mask2pMatchBtnScaleEffect.enabled = isOpen;
            _mask3pMatchBtnScaleEffect.enabled = isOpen;

            // Control mask Button components
            _btn1pMatch.interactable = isOpen;
            _btn2pMatch.interactable = isOpen;
            _btn3pMatch.interactable = isOpen;
        }

        /// <summary>
        /// 設置Ready按鈕初始狀態
        /// </summary>
        public void SetReadyButtonInitialState()
        {
            // Disable ready button scale effect
            if (_btnReady != null)
            {
                // Only the scale effect is turned off here. OnPlayerMatchClick sets the button's
                // interactable flag once three slots are ordered.
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = false;
            }
            
            // Show ready off
            if (_readyOff != null) _readyOff.SetActive(true);
        }

        /// <summary>
        /// Resets display of player order texts and marks for battle start
        /// </summary>
        public void ResetPlayerOrderDisplay()
        {
            // Clearing the order here means any taps made so far are forgotten along with the
            // display.
            _clickOrder.Clear();
            
            for (int i = 0; i < _playerOrderTexts.Length; i++)
            {
                if (_playerOrderTexts[i] != null)
                {
                    // The text's parent object is hidden, not the text itself; it is the same
                    // object OnPlayerMatchClick shows again.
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
            
            for (int i = 0; i < _playerOrderMarkList.Length; i++)
            {
                if (_playerOrderMarkList[i] != null)
                {
                    // A visible question mark marks a slot that has no order yet.
                    _playerOrderMarkList[i].SetActive(true);                    
                }
            }
        }

        /// <summary>
        ///  Resets display of character order texts and marks for battle start
        /// </summary>
        public void ResetCharacterOrderDisplay()
        {
            // _clickOrder is shared with the player display, so calling either reset discards the
            // local player's taps.
            _clickOrder.Clear();
            
            for (int i = 0; i < _characterOrderTexts.Length; i++)
            {
                if (_characterOrderTexts[i] != null)
                {
                    _characterOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    // The character slots show a literal "?" text with their mark objects hidden,
                    // whereas the player slots use the mark objects.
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
        /// Displays player order in UI texts from character IDs based on isSelf flag
        /// </summary>
        public void DisplayPlayerOrderFromCharacterIDs(List<int> characterIDs, bool isSelf, int[] selectedCharacterIDs = null)
        {
            // Null or empty input returns before any UI change, leaving the current display as it
            // is.
            if (characterIDs == null || characterIDs.Count == 0)
            {
                return;
            }

            // With isSelf the confirm texts of the player slots are filled; otherwise the
            // character slots are numbered.
            if (isSelf)
            {
                // Self version: Show sequential order regardless of selected characters
                for (int i = 0; i < characterIDs.Count && i < 3; i++)
                {
                    // Show specific player confirm order texts
                    _playerConfirmOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    // Numbers follow position in the list: the first ID gets "1", and at most
                    // three slots are filled, so five IDs fill slots 1..3. Every array is used
                    // here without null checks, so all three slots must have been found at init.
                    _playerConfirmOrderTexts[i].text = (i + 1).ToString();
                   
                    // Hide question mark for selected characters
                    _playerOrderMarkList[i].SetActive(false);

                    // And player order to hide
                    _playerOrderTexts[i].transform.parent.gameObject.SetActive(false);

                    int selectedID = characterIDs[i];
                    if (selectedID != 0 && selectedCharacterIDs != null)
                    {
                        // Find which character this order corresponds to
                        for (int j = 0; j < selectedCharacterIDs.Length; j++)
                        {
                            if (selectedCharacterIDs[j] == selectedID)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Other player version: Simply display 1, 2, 3 sequentially for each slot
                for (int i = 0; i < characterIDs.Count && i < 3; i++)
                {
                    // Only as many character slots as there are IDs get numbers; with two IDs, the
                    // third keeps the "?" set by ResetCharacterOrderDisplay.
                    _characterOrderTexts[i].transform.parent.gameObject.SetActive(true);
                    _characterOrderTexts[i].text = (i + 1).ToString();
                }
            }
        }

        /// <summary>
        /// Hide all player hit lights
        /// </summary>
        public void HideAllPlayerHitLights()
        {

            // Only the player hit lights are hidden; the character hit lights keep their current
            // state.
            for (int i = 0; i < _playerHitLightList.Length; i++)
            {
                if (_playerHitLightList[i] != null)
                {
                    _playerHitLightList[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Initialize player order texts and marks (1P, 2P, 3P)
        /// </summary>
        private void InitializePlayerOrderTexts(Dictionary<string, GameObject> cache, Transform root)
        {
            // Get player match objects directly from cache
            GameObject player1p = Utility.Other.Utilities.Select(cache, root, "1p_PlayerMatch");
            // The three slot roots are found under root, and each slot's children are looked up
            // relative to that slot. The same child name, such as "hitlight", therefore resolves
            // to a different object in each slot.
            GameObject player2p = Utility.Other.Utilities.Select(cache, root, "2p_PlayerMatch");
            GameObject player3p = Utility.Other.Utilities.Select(cache, root, "3p_PlayerMatch");
            
            // 1P objects
            if (player1p != null)
            {
                // 1P objects (1p_PlayerMatch)
                _playerConfirmOrderTexts[0] = Utility.Other.Utilities.Select(cache, player1p.transform, "1pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                // The pending order text and its light copy share a parent object. That parent is
                // what the reset and click code shows and hides.
                _playerOrderTexts[0] = Utility.Other.Utilities.Select(cache, player1p.transform, "1pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[0] = Utility.Other.Utilities.Select(cache, player1p.transform, "1pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[0] = Utility.Other.Utilities.Select(cache, player1p.transform, "questionＭark");
                // If a slot root is missing, all five of that slot's entries stay null, and the
                // null-checked reset loops skip them.
                _playerHitLightList[0] = Utility.Other.Utilities.Select(cache, player1p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // 2P objects (2p_PlayerMatch)
            if (player2p != null)
            {
                _playerConfirmOrderTexts[1] = Utility.Other.Utilities.Select(cache, player2p.transform, "2pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                _playerOrderTexts[1] = Utility.Other.Utilities.Select(cache, player2p.transform, "2pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[1] = Utility.Other.Utilities.Select(cache, player2p.transform, "2pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[1] = Utility.Other.Utilities.Select(cache, player2p.transform, "questionＭark");
                _playerHitLightList[1] = Utility.Other.Utilities.Select(cache, player2p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // 3P objects (3p_PlayerMatch)
            if (player3p != null)
            {
                _playerConfirmOrderTexts[2] = Utility.Other.Utilities.Select(cache, player3p.transform, "3pPlayerConfirmOrder")?.GetComponentInChildren<Text>();
                _playerOrderTexts[2] = Utility.Other.Utilities.Select(cache, player3p.transform, "3pPlayerOrder/Text (Legacy)")?.GetComponent<Text>();
                _playerOrderTextsLight[2] = Utility.Other.Utilities.Select(cache, player3p.transform, "3pPlayerOrder/txt_light")?.GetComponent<Text>();
                _playerOrderMarkList[2] = Utility.Other.Utilities.Select(cache, player3p.transform, "questionＭark");
                _playerHitLightList[2] = Utility.Other.Utilities.Select(cache, player3p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // Reset initial display state
            ResetPlayerOrderDisplay();
        }

        /// <summary>
        /// Initialize character order texts and marks
        /// </summary>
        private void InitializeCharacterOrderTexts(Dictionary<string, GameObject> cache, Transform root)
        {
            // Get character match objects directly from cache
            GameObject character1p = Utility.Other.Utilities.Select(cache, root, "1p_CharacterMatch");
            // Each character slot root is looked up the same way, with its children found relative
            // to it.
            GameObject character2p = Utility.Other.Utilities.Select(cache, root, "2p_CharacterMatch");
            GameObject character3p = Utility.Other.Utilities.Select(cache, root, "3p_CharacterMatch");
            
            // 1P objects
            if (character1p != null)
            {
                _characterOrderTexts[0] = Utility.Other.Utilities.Select(cache, character1p.transform, "1pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[0] = Utility.Other.Utilities.Select(cache, character1p.transform, "questionＭark");
                _characterHitLightList[0] = Utility.Other.Utilities.Select(cache, character1p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // 2P objects
            if (character2p != null)
            {
                _characterOrderTexts[1] = Utility.Other.Utilities.Select(cache, character2p.transform, "2pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[1] = Utility.Other.Utilities.Select(cache, character2p.transform, "questionＭark");
                _characterHitLightList[1] = Utility.Other.Utilities.Select(cache, character2p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // 3P objects
            if (character3p != null)
            {
                _characterOrderTexts[2] = Utility.Other.Utilities.Select(cache, character3p.transform, "3pCharacterOrder")?.GetComponentInChildren<Text>();
                _characterOrderMarkList[2] = Utility.Other.Utilities.Select(cache, character3p.transform, "questionＭark");
                _characterHitLightList[2] = Utility.Other.Utilities.Select(cache, character3p.transform, "hitlight")?.GetComponent<SkeletonGraphic>();
            }
            
            // Reset initial display state
            ResetCharacterOrderDisplay();
        }

        /// <summary>
        /// Handles player match button clicks (self only) and toggles order management
        /// </summary>
        private void OnPlayerMatchClick(int playerIndex)
        {
            // Validate player index (0=1P, 1=2P, 2=3P)
            if (playerIndex < 0 || playerIndex >= 3)
            {
                // Indices outside 0..2 are ignored, which keeps every lookup inside the
                // three-element arrays.
                return;
            }

            // Check if this player is already selected
            if (_clickOrder.Contains(playerIndex))
            {
                // Tapping a slot that is already in the order toggles it off: it leaves the list,
                // and the slots after it move up by one.
                SoundEvent.Trigger(SoundEventType.ButtonAudio, SceneType.Lobby_Four, SoundStateType.Lobby_Four_Ready, "unselect_button");

                // Remove this player from click order
                int clickIndex = _clickOrder.IndexOf(playerIndex);
                // IndexOf must run before Remove, because after removal the tapped slot's position
                // can no longer be found.
                _clickOrder.Remove(playerIndex);
                
                // Update remaining players' order numbers
                for (int i = clickIndex; i < _clickOrder.Count; i++)
                {
                    // Only entries from the removed position onward are renumbered. Example: order
                    // [0,2,1] shows 1P=1, 3P=2, 2P=3; tapping 3P leaves [0,1], and the loop sets
                    // 2P to 2.
                    int remainingPlayerIndex = _clickOrder[i];

                    if (_playerOrderTexts[remainingPlayerIndex] != null)
                    {
                        _playerOrderMarkList[remainingPlayerIndex].SetActive(false);
                        _playerOrderTexts[remainingPlayerIndex].transform.parent.gameObject.SetActive(true);
                        _playerOrderTexts[remainingPlayerIndex].text = (i + 1).ToString();
                        _playerOrderTextsLight[remainingPlayerIndex].text = (i + 1).ToString();
                    }
                }
                
                // Hide the current player's text and show question mark
                if (_playerOrderTexts[playerIndex] != null)
                {
                    // The deselected slot goes back to a question mark, and both of its texts are
                    // cleared.
                    _playerOrderMarkList[playerIndex].SetActive(true);
                    _playerOrderTexts[playerIndex].transform.parent.gameObject.SetActive(false);
                    _playerOrderTexts[playerIndex].text = "";
                    _playerOrderTextsLight[playerIndex].text = "";
                }
            }
            else
            {

                SoundEvent.Trigger(SoundEventType.ButtonAudio, SceneType.Lobby_Four, SoundStateType.Lobby_Four_Ready, "select_button");

                // Player is not selected, add to click order
                _clickOrder.Add(playerIndex);
                
                // The new slot's number is the list length after adding, so the third tap shows 3.
                int clickOrder = _clickOrder.Count;
                
                // Show current player's order number
                if (_playerOrderTexts[playerIndex] != null)
                {
                    _playerOrderMarkList[playerIndex].SetActive(false);
                    _playerOrderTexts[playerIndex].transform.parent.gameObject.SetActive(true);
                    _playerOrderTexts[playerIndex].text = clickOrder.ToString();
                    _playerOrderTextsLight[playerIndex].text = clickOrder.ToString();
                }
            }

            // Check if all 3 players have been ordered, enable ready button
            if (_clickOrder.Count == 3)
            {
                // Ready unlocks only when all three slots are ordered, and any removal locks it
                // again. The scale effect and the ReadyOff overlay follow the same condition.
                _btnReady.interactable = true;
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = true;
                if (_readyOff != null) _readyOff.SetActive(false);
            }
            else
            {
                _btnReady.interactable = false;
                _btnReady.GetComponent<ButtonScaleEffect>().enabled = false;
                if (_readyOff != null) _readyOff.SetActive(true);
            }
        }


        /// <summary>
        /// Recomputes every highlight and fade in the three-by-three character/order grid from
        /// _characterOrderSelection alone. It holds no state of its own, so it can be rerun after
        /// any change.
        /// </summary>
        private void UpdateOrderGroupVisuals()
        {
            // Update each character's order state
            for (int charIndex = 0; charIndex < 3; charIndex++)
            {
                // -1 means no order is chosen. It matches no orderIndex, so none of that
                // character's highlights show.
                int selectedOrder = _characterOrderSelection[charIndex];
                
                // Update select image visibility for each character
                for (int orderIndex = 0; orderIndex < 3; orderIndex++)
                {
                    GameObject selectImage = null;
                    CanvasGroup canvasGroup = null;
                    
                    // Get the appropriate select image and CanvasGroup based on character
                    switch (charIndex)
                    {
                        case 0: selectImage = _character1SelectImages[orderIndex]; canvasGroup = _character1CanvasGroups[orderIndex]; break;
                        case 1: selectImage = _character2SelectImages[orderIndex]; canvasGroup = _character2CanvasGroups[orderIndex]; break;
                        case 2: selectImage = _character3SelectImages[orderIndex]; canvasGroup = _character3CanvasGroups[orderIndex]; break;
                    }
                    
                    // Show select image only if this order is selected
                    if (selectImage != null)
                    {
                        selectImage.SetActive(orderIndex == selectedOrder);
                    }
                    
                    // Update transparency: selected order = 100%, other orders selected by other characters = 50%, unselected orders = 100%
                    if (canvasGroup != null)
                    {
                        // Check if this sequence is selected by other characters but not by current character
                        bool selectedByOtherCharacter = false;
                        // The scan covers all three characters, including the current one; the
                        // check below then excludes the current character's own choice.
                        for (int otherChar = 0; otherChar < 3; otherChar++)
                        {
                            if (_characterOrderSelection[otherChar] == orderIndex)
                            {
                                selectedByOtherCharacter = true;
                                break;
                            }
                        }
                        
                        // Example: selections {1,-1,-1} give character 0's order 1 its highlight
                        // at full alpha, while characters 1 and 2 see order 1 at 0.5. Every other
                        // cell stays at 1.
                        if (selectedByOtherCharacter && _characterOrderSelection[charIndex] != orderIndex)
                        {
                            // This sequence is selected by another character but not by current character - set to 50% transparency
                            canvasGroup.alpha = 0.5f;
                            // Both branches leave the group interactable, so a faded order can
                            // still be tapped.
                            canvasGroup.interactable = true; // Keep interactable
                        }
                        else
                        {
                            canvasGroup.alpha = 1f; // Full visibility for unselected or current character's selection
                            canvasGroup.interactable = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 重置順位選擇組狀態
        /// </summary>
        private void ResetOrderGroupStates()
        {
            // Reset character order selection
            _characterOrderSelection[0] = -1;
            _characterOrderSelection[1] = -1;
            _characterOrderSelection[2] = -1;
            
            // With all selections at -1, this refresh hides every highlight and sets every alpha
            // to 1.
            UpdateOrderGroupVisuals();
        }
    }
}
