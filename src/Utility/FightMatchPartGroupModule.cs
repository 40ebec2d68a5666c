/*
 * Keeps three teams ("parts") of three character IDs each and swaps them in and out of the slot
 * module's working selection. Switching parts saves the current selection, changes the index,
 * loads the new part and refreshes the buttons, group view and character list. Part 0 is kept in
 * step with UserEditorHandler's rank characters in both directions. Team names live in
 * UserEditorHandler and are edited through a single-line input field whose text is limited by
 * character kind and display width. Call order is constructor, then InitializeUI, then
 * InitializeClickEvents, because the click setup uses references that InitializeUI finds.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Part/team 編成モジュール
    /// 3チームのパート切り替え、キャラクター記憶・表示更新、グループ画面切り替え、チーム名編集を制御
    /// </summary>
    public class FightMatchPartGroupModule
    {
        // ==================== 定数 ====================

        /// <summary>未編集を表す NameCode 値</summary>
        private const int UNSET_NAME_CODE = -1;

        /// <summary>チーム名の入力上限（半角8 / 全角4 と数える表示幅）</summary>
        private const int PART_NAME_MAX_WIDTH = 8;

        /// <summary>選択中ボタンにチーム名が重なる幅を避けるための表示名シフト</summary>
        private const float SELECTED_PART_NAME_SHIFT_X = -34f;

        /// <summary>既定チーム名 NameCode（Team1 / Team2 / Team3）</summary>
        private static readonly int[] DEFAULT_PART_NAME_CODES = { 8205, 8206, 8207 };

        /// <summary>選択中パート名色</summary>
        private static readonly Color SELECTED_PART_NAME_COLOR = Color.white;

        /// <summary>未選択パート名色（#353535）</summary>
        private static readonly Color UNSELECTED_PART_NAME_COLOR = new Color32(0x35, 0x35, 0x35, 0xff);

        // ==================== フィールド ====================

        private readonly FightMatchCharacterSlotModule _slotModule;

        /// <summary>
        /// Index 0 to 2 of the active part; it indexes both _partCharacterIDs and the part button
        /// array built in UpdatePartButtonVisuals.
        /// </summary>
        private int _currentPartIndex = 0;
        public int CurrentPartIndex => _currentPartIndex;

        /// <summary>
        /// One array per part, filled with three entries each by InitializePartArrays; the inner
        /// arrays stay null until InitializeUI runs, so Load/Save must not be called before it.
        /// </summary>
        private int[][] _partCharacterIDs = new int[3][];

        // UI 参照
        private UnityEngine.UI.Button _btnPart1;
        private UnityEngine.UI.Button _btnPart2;
        private UnityEngine.UI.Button _btnPart3;
        private UnityEngine.UI.Button _btnTeamRename;
        private UnityEngine.UI.InputField _inputTeamRename;
        /// <summary>
        /// Entry i holds the label found as txt_group{i+1}, so part index 0 maps to txt_group1.
        /// </summary>
        private readonly UnityEngine.UI.Text[] _txtPartNames = new UnityEngine.UI.Text[3];
        private UnityEngine.UI.Button _btnSelectCharacter;
        private UnityEngine.UI.Button _btnChangeGroup;
        private UnityEngine.GameObject _selectCharacterUIObj;
        private UnityEngine.GameObject _groupUIObj;
        private UnityEngine.GameObject _imgBlockSelectCharacterBtn;
        private UnityEngine.GameObject _imgBlockChangeGroupBtn;

        /// <summary>編集中のチーム。未編集なら -1</summary>
        private int _renamingPart = -1;

        /// <summary>
        /// Only stores the slot module; UI references and part arrays are set later by
        /// InitializeUI.
        /// </summary>
        public FightMatchPartGroupModule(FightMatchCharacterSlotModule slotModule)
        {
            _slotModule = slotModule;
        }
        
        /// <summary>
        /// UI 参照を初期化
        /// </summary>
        /// <param name="cache">ボタンキャッシュ辞書</param>
        /// <param name="root">ルート Transform</param>
        public void InitializeUI(Dictionary<string, UnityEngine.GameObject> cache, UnityEngine.Transform root)
        {
            // The null-conditional lets a missing object leave the field null instead of throwing;
            // most later code checks these fields before use.
            _btnPart1 = Utilities.Select(cache, root, "btn_Part1")?.GetComponent<UnityEngine.UI.Button>();
            _btnPart2 = Utilities.Select(cache, root, "btn_Part2")?.GetComponent<UnityEngine.UI.Button>();
            _btnPart3 = Utilities.Select(cache, root, "btn_Part3")?.GetComponent<UnityEngine.UI.Button>();
            _btnTeamRename = Utilities.Select(cache, root, "btn_TeamRename")?.GetComponent<UnityEngine.UI.Button>();
            _inputTeamRename = Utilities.Select(cache, root, "input_TeamRename")?.GetComponent<UnityEngine.UI.InputField>();
            // Labels are looked up by 1-based name into 0-based slots, giving txt_group1 to
            // txt_group3.
            for (int i = 0; i < _txtPartNames.Length; i++)
            {
                _txtPartNames[i] = Utilities.Select(cache, root, $"txt_group{i + 1}")?.GetComponent<UnityEngine.UI.Text>();
            }

            _btnSelectCharacter = Utilities.Select(cache, root, "btn_SelectCharacter")?.GetComponent<UnityEngine.UI.Button>();
            _btnChangeGroup = Utilities.Select(cache, root, "btn_ChangeGroup")?.GetComponent<UnityEngine.UI.Button>();
            _selectCharacterUIObj = Utilities.Select(cache, root, "SelectCharacterUI");
            _groupUIObj = Utilities.Select(cache, root, "GroupUI");
            _imgBlockSelectCharacterBtn = Utilities.Select(cache, root, "img_BlockSelectCharacterBtn");
            _imgBlockChangeGroupBtn = Utilities.Select(cache, root, "img_BlockChangeGroupBtn");

            // Runs after the references are resolved, because InitializeTeamRenameInput configures
            // and hides the input field found above.
            InitializePartArrays();
            InitializeTeamRenameInput();
        }
        
        /// <summary>
        /// クリックイベントのセットアップ（パートボタン、グループ変更、キャラ選択）
        /// </summary>
        public void InitializeClickEvents()
        {
            // These two buttons are used without a null check, so InitializeUI must have found
            // both.
            _btnChangeGroup.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickChangeGroup;
            _btnSelectCharacter.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = OnClickSelectCharacter;

            // Each lambda captures a constant index, so button N always switches to part N-1.
            if (_btnPart1 != null)
                _btnPart1.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = () => SwitchToPart(0);
            if (_btnPart2 != null)
                _btnPart2.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = () => SwitchToPart(1);
            if (_btnPart3 != null)
                _btnPart3.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = () => SwitchToPart(2);
            if (_btnTeamRename != null)
                _btnTeamRename.gameObject.GetOrAddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = BeginTeamRename;
        }
        
        /// <summary>
        /// 現在のパートのキャラクター ID を UI にロード
        /// </summary>
        public void LoadCurrentPartCharacters()
        {
            // A copy is handed over so slot-module edits do not reach the stored part until
            // SaveCurrentPartCharacters runs.
            _slotModule.SelectedCharacterIDs = (int[])_partCharacterIDs[_currentPartIndex].Clone();
        }

        /// <summary>
        /// UI の SelectedCharacterIDs を現在のパートに保存
        /// </summary>
        public void SaveCurrentPartCharacters()
        {
            // Stored as a copy so the slot module can keep changing its own array without altering
            // the saved part.
            _partCharacterIDs[_currentPartIndex] = (int[])_slotModule.SelectedCharacterIDs.Clone();
            _slotModule.CheckIsSelectAllCharacters();

            // party1 の編成はユーザーエディタの rank と共有する
            if (_currentPartIndex == 0)
            {
                // Only part 0 is written back to the rank, matching InitializePartArrays, which
                // reads the rank only into part 0.
                Singleton<UserEditorHandler>.Inst.SetRankCharacters(_slotModule.SelectedCharacterIDs);
            }
        }

        /// <summary>
        /// 指定したパートに切り替え
        /// </summary>
        /// <param name="partIndex">パートインデックス (0-2)</param>
        public void SwitchToPart(int partIndex)
        {
            // Out-of-range indexes are ignored; passing the current index still runs the full
            // save, load and refresh.
            if (partIndex < 0 || partIndex >= 3) return;

            // An open rename is closed without saving, so it cannot be committed after the index
            // changes.
            EndTeamRename();

            // 現在のパートを保存
            SaveCurrentPartCharacters();

            // 新しいパートに切り替え
            _currentPartIndex = partIndex;

            // 新しいパートをロード
            LoadCurrentPartCharacters();

            // キャラクター UI を更新
            _slotModule.RestoreSelectedCharacters();
            // Button visuals are refreshed after the index change, so the highlight, name colours
            // and rename-button parent follow the new part.
            UpdatePartButtonVisuals();
            UpdateAllGroupCharacterItems();

            // キャラクターリストを更新
            _slotModule.RefreshCharacterListUI();
        }
        
        /// <summary>
        /// パートボタンの表示を現在選択中のインデックスに合わせて更新
        /// </summary>
        public void UpdatePartButtonVisuals()
        {
            // Array order matches part indexes, so buttons[i] belongs to part i.
            var buttons = new[] { _btnPart1, _btnPart2, _btnPart3 };

            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null)
                {
                    // ボタンの色を更新 - 選択状態をハイライト
                    var btnImage = buttons[i].GetComponent<UnityEngine.UI.Image>();
                    if (btnImage != null)
                    {
                        // The selected part's button image gets a yellow-orange tint and every
                        // other part's image is set back to white.
                        btnImage.color = (i == _currentPartIndex) ? new UnityEngine.Color(1f, 0.8f, 0f, 1f) : UnityEngine.Color.white;
                    }
                }

                // Names are refreshed even when the button itself is missing, since the label is a
                // separate reference.
                RefreshPartName(i);
            }

            // rename ボタンを選択中パートボタンの子に付け替え
            var selectedButton = buttons[_currentPartIndex];
            // The rename button is reparented with worldPositionStays false, so it keeps the same
            // local offset inside whichever part button is selected.
            if (_btnTeamRename != null && selectedButton != null)
            {
                _btnTeamRename.transform.SetParent(selectedButton.transform, false);
            }
        }
        
        /// <summary>
        /// 全グループキャラクターアイテムの表示を更新
        /// </summary>
        public void UpdateAllGroupCharacterItems()
        {
            // Without the group view there is nothing to fill; each group is updated by index 0 to
            // 2.
            if (_groupUIObj == null) return;

            for (int i = 0; i < 3; i++)
            {
                UpdateGroupCharacterItem(i);
            }
        }

        /// <summary>
        /// キャラ選択タブを表示し、パート編成用ボタンを非表示にする
        /// 対戦相手のキャラ情報を表示する場合に使用
        /// </summary>
        public void ShowSelectCharacterTab()
        {
            // Same end state as OnClickSelectCharacter, but public so other code can force the
            // character tab.
            EndTeamRename();

            _selectCharacterUIObj.SetActive(true);
            _groupUIObj.SetActive(false);

            _imgBlockChangeGroupBtn.gameObject.SetActive(true);
            _imgBlockSelectCharacterBtn.gameObject.SetActive(false);
        }

        /// <summary>
        /// パートキャラクター配列を初期化
        /// </summary>
        private void InitializePartArrays()
        {
            for (int i = 0; i < 3; i++)
            {
                // Every part starts as three 0 entries.
                _partCharacterIDs[i] = new int[3];
            }

            // party1 はユーザーエディタの rank と共有し、エディタで編成してから大会に行ったときに
            // 反映されるようにする
            int[] rank = Singleton<UserEditorHandler>.Inst.GetRankCharacters();
            // Only a rank of exactly three IDs is copied into part 0; otherwise part 0 keeps its
            // three zeros.
            if (rank != null && rank.Length == 3)
            {
                _partCharacterIDs[0] = (int[])rank.Clone();
            }
        }

        
        /// <summary>
        /// 指定したインデックスのグループキャラクターアイテムを更新
        /// </summary>
        /// <param name="groupIndex">グループインデックス (0-2)</param>
        private void UpdateGroupCharacterItem(int groupIndex)
        {
            // Guards against a missing view or an index past the number of parts.
            if (_groupUIObj == null || _partCharacterIDs == null || groupIndex >= _partCharacterIDs.Length) return;

            // グループオブジェクトを構築
            string groupName = $"Group{groupIndex + 1}";
            // For groupIndex 1 the path is "ScrollView/Viewport/Content/Group2".
            string itemPath = "ScrollView/Viewport/Content/" + groupName;
            var groupTransform = _groupUIObj.transform.Find(itemPath);
            if (groupTransform == null) return;

            // グループ内の全キャラクターアイテムを更新
            var items = groupTransform.GetComponentsInChildren<SelectCharacterItemActor>();
            // Items are matched to IDs in hierarchy order, so the group must hold no more than
            // three item actors, one per ID.
            int itemIndex = 0;

            foreach (var item in items)
            {
                int characterID = _partCharacterIDs[groupIndex][itemIndex];
                item.SetItemData(characterID);
                itemIndex++;
            }
        }

        /// <summary>
        /// グループ変更UI表示処理
        /// </summary>
        private void OnClickChangeGroup()
        {
            // Shows the group view and swaps which block image is active, the reverse of
            // OnClickSelectCharacter.
            _imgBlockSelectCharacterBtn.gameObject.SetActive(true);
            _imgBlockChangeGroupBtn.gameObject.SetActive(false);

            _selectCharacterUIObj.SetActive(false);
            _groupUIObj.SetActive(true);

            // Group items are rebuilt on every opening because the stored parts may have changed
            // while the character tab was shown.
            UpdateAllGroupCharacterItems();
        }

        /// <summary>
        /// キャラクター選択UI表示処理
        /// </summary>
        private void OnClickSelectCharacter()
        {
            EndTeamRename();

            _imgBlockSelectCharacterBtn.gameObject.SetActive(false);
            _imgBlockChangeGroupBtn.gameObject.SetActive(true);

            _selectCharacterUIObj.SetActive(true);
            _groupUIObj.SetActive(false);
        }

        /// <summary>
        /// パートボタンのチーム名表示を更新する
        /// 未選択パートは濃い灰色、選択中パートは左へずらした白色で表示する
        /// </summary>
        private void RefreshPartName(int partIndex)
        {
            // partIndex must be 0 to 2; a missing label is skipped.
            var text = _txtPartNames[partIndex];
            if (text == null) return;

            bool selected = partIndex == _currentPartIndex;
            text.text = GetPartDisplayName(partIndex);
            text.color = selected ? SELECTED_PART_NAME_COLOR : UNSELECTED_PART_NAME_COLOR;

            var rect = text.rectTransform;
            // The selected label moves left by SELECTED_PART_NAME_SHIFT_X and unselected labels
            // return to x 0; y is kept.
            rect.anchoredPosition = new Vector2(selected ? SELECTED_PART_NAME_SHIFT_X : 0f, rect.anchoredPosition.y);
        }

        /// <summary>
        /// パートの表示名を返す。編集済み名 → NameCode 解決 → 既定 NameCode の順
        /// </summary>
        private static string GetPartDisplayName(int partIndex)
        {
            // A non-empty custom name wins over any NameCode.
            string name = Singleton<UserEditorHandler>.Inst.GetRankTeamName(partIndex);
            if (!string.IsNullOrEmpty(name))
                return name;

            // A stored code of UNSET_NAME_CODE falls back to the part's default; for example, part
            // 2 with no custom name and code -1 looks up DEFAULT_PART_NAME_CODES[2].
            int nameCode = Singleton<UserEditorHandler>.Inst.GetRankTeamNameCode(partIndex);
            if (nameCode == UNSET_NAME_CODE)
                nameCode = DEFAULT_PART_NAME_CODES[partIndex];

            // The numeric code is turned into a string key for the localization lookup.
            return MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(nameCode.ToString());
        }

        /// <summary>
        /// チーム名入力欄を初期化する。編集欄は1行・8文字制限
        /// </summary>
        private void InitializeTeamRenameInput()
        {
            if (_inputTeamRename == null) return;

            // characterLimit counts characters, not width; the width-8 rule is kept by
            // ValidatePartNameChar and SanitizePartName.
            _inputTeamRename.characterLimit = PART_NAME_MAX_WIDTH;
            _inputTeamRename.onValidateInput = ValidatePartNameChar;
            _inputTeamRename.lineType = UnityEngine.UI.InputField.LineType.SingleLine;
            // Clearing listeners first means a second InitializeUI call does not register
            // OnTeamRenameEndEdit twice.
            _inputTeamRename.onEndEdit.RemoveAllListeners();
            _inputTeamRename.onEndEdit.AddListener(OnTeamRenameEndEdit);
            // Hidden until BeginTeamRename shows it.
            _inputTeamRename.gameObject.SetActive(false);
        }

        /// <summary>
        /// チーム名編集を開始する。rename ボタンの位置に表示し、フォーカスする
        /// </summary>
        private void BeginTeamRename()
        {
            // Needs both the field and the button, since the field is placed under the button's
            // parent.
            if (_inputTeamRename == null || _btnTeamRename == null) return;

            // 開始時点で編集対象のパートを固定する
            EndTeamRename();
            // The part is fixed now, so OnTeamRenameEndEdit saves to the part where editing began
            // even if _currentPartIndex changes later.
            _renamingPart = _currentPartIndex;

            // 編集欄を rename ボタンと同じ親に付け替える
            _inputTeamRename.transform.SetParent(_btnTeamRename.transform.parent, false);

            // Only a custom name is prefilled; a name that comes from a NameCode starts with an
            // empty field.
            _inputTeamRename.text = Singleton<UserEditorHandler>.Inst.GetRankTeamName(_renamingPart);
            _inputTeamRename.gameObject.SetActive(true);
            _inputTeamRename.ActivateInputField();
        }

        /// <summary>
        /// チーム名編集を終了する（他パートへの遷移時。保存はしない）
        /// </summary>
        private void EndTeamRename()
        {
            // Does nothing when the field is already hidden, so it is safe to call when no edit is
            // open; it never saves.
            if (_inputTeamRename == null || !_inputTeamRename.gameObject.activeSelf) return;

            _inputTeamRename.DeactivateInputField();
            _renamingPart = -1;
            _inputTeamRename.gameObject.SetActive(false);
        }

        /// <summary>
        /// 編集終了時に新しい名前を保存する。キャンセル時は保存せず、空入力時は既定名に戻す
        /// </summary>
        private void OnTeamRenameEndEdit(string input)
        {
            // The part is copied and cleared first, so a second end-edit event for the same
            // session finds -1 and returns.
            int rename_part = _renamingPart;
            _renamingPart = -1;
            _inputTeamRename.gameObject.SetActive(false);

            // Nothing is saved when no session is open or when the edit was cancelled.
            if (rename_part < 0
                || _inputTeamRename.wasCanceled)
            {
                return;
            }

            // The final string is filtered and cut to width 8 again, so both the comparison below
            // and the stored name use the same sanitized text.
            string sanitized = SanitizePartName(input);
            // An unchanged name causes no write.
            if (sanitized == Singleton<UserEditorHandler>.Inst.GetRankTeamName(rename_part))
            {
                return;
            }

            // 空入力時は既定 NameCode、入力ありなら NameCode 未設定にする
            string name = string.Empty;
            int nameCode = DEFAULT_PART_NAME_CODES[rename_part];
            if (!string.IsNullOrEmpty(sanitized))
            {
                name = sanitized;
                nameCode = UNSET_NAME_CODE;
            }

            Singleton<UserEditorHandler>.Inst.SetRankTeamName(rename_part, name, nameCode);
            RefreshPartName(rename_part);
        }

        /// <summary>
        /// 名前に使える文字か判定する（漢字 / 英数字）
        /// </summary>
        private static bool IsPartNameChar(char c)
        {
            // The first range is the CJK unified ideographs block; every other allowed character
            // is ASCII.
            if (c >= 0x4E00 && c <= 0x9FA5) return true; // 漢字
            if (c >= 'a' && c <= 'z') return true; // 英小文字
            if (c >= 'A' && c <= 'Z') return true; // 英大文字
            if (c >= '0' && c <= '9') return true; // 数字
            return false;
        }

        /// <summary>
        /// 文字の表示幅を返す（漢字は2、それ以外は1）
        /// </summary>
        private static int GetPartNameCharWidth(char c)
        {
            // Characters in that block count 2 and all allowed others count 1, so the limit of 8
            // fits four such characters or eight letters.
            return c >= 0x4E00 && c <= 0x9FA5 ? 2 : 1;
        }

        /// <summary>
        /// 入力文字を文字種と表示幅の上限でバリデーション
        /// </summary>
        private char ValidatePartNameChar(string text, int charIndex, char addedChar)
        {
            // Returning '\0' tells the InputField to drop the typed character.
            if (!IsPartNameChar(addedChar))
                return '\0';

            // The existing text's width plus the new character must stay at or under 8; for
            // example, three CJK characters (6) plus a letter (1) gives 7 and is accepted, while
            // seven letters (7) plus a CJK character (2) gives 9 and is rejected.
            int width = GetPartNameCharWidth(addedChar);
            for (int i = 0; i < text.Length; i++)
                width += GetPartNameCharWidth(text[i]);
            return width <= PART_NAME_MAX_WIDTH ? addedChar : '\0';
        }
        
        /// <summary>
        /// IME 確定済み文字列を再度文字種・表示幅で検査して安全な名前にする
        /// </summary>
        private static string SanitizePartName(string input)
        {
            // Null and empty both yield an empty string, which OnTeamRenameEndEdit treats as a
            // reset to the default name.
            if (string.IsNullOrEmpty(input)) return string.Empty;

            var sb = new StringBuilder(input.Length);
            int width = 0;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Disallowed characters are skipped, and scanning goes on after them.
                if (!IsPartNameChar(c)) continue;

                int charWidth = GetPartNameCharWidth(c);
                // Scanning stops at the first character that would pass width 8, so seven letters
                // followed by a CJK character keep only the seven letters.
                if (width + charWidth > PART_NAME_MAX_WIDTH) break;
                width += charWidth;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
