/*
 * Decides what a skin selection screen shows for one character. The caller supplies the character
 * and equipped skin, the owned skin IDs, and optional callbacks for acquire routes and character
 * ownership. Select turns a list of skin IDs and an index into a SelectionResult: ownership,
 * equipped state, the action the button offers and how it looks. The first skin in a list counts
 * as owned whenever the character itself is owned.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 職業皮膚選擇決策器。
    /// 不負責取得擁有與裝備狀態，由呼叫端從各自的資料來源注入。
    /// </summary>
    public sealed class SkinSelectionController
    {
        /// <summary>
        /// Flat snapshot for the UI; an invalid result sets only IsValid to false and leaves every
        /// other field at its default.
        /// </summary>
        public struct SelectionResult
        {
            public bool IsValid;
            public int CharacterId;
            public int SelectedIndex;
            public int SelectedSkinId;
            public bool IsOwned;
            public bool IsEquipped;
            public bool ShowActionButton;
            public SkinActionKind Action;
            public bool IsActionInteractable;
            public bool IsActionDimmed;
            /// <summary>未擁有時的獲取途徑，已擁有時為 Owned</summary>
            public SkinAcquireInfo Acquire;

            /// <summary>
            /// Looked up on each read, so it follows the current language.
            /// </summary>
            public string ActionText => TextConst.Of(Action);
        }

        public static class TextConst
        {
            public static string Wear => LocalizationMGR.Inst.GetLocalizedString("7153");
            public static string Equipped => LocalizationMGR.Inst.GetLocalizedString("837");
            public static string NotOwned => LocalizationMGR.Inst.GetLocalizedString("8160");
            public static string GoAcquire => FallbackText.Get("8606", "前往獲取", "前往获取", "Get");

            /// <summary>
            /// Any kind not listed returns an empty string.
            /// </summary>
            public static string Of(SkinActionKind kind)
            {
                switch (kind)
                {
                    case SkinActionKind.Wear: return Wear;
                    case SkinActionKind.Equipped: return Equipped;
                    case SkinActionKind.GoAcquire: return GoAcquire;
                    case SkinActionKind.NotOwned: return NotOwned;
                    default: return string.Empty;
                }
            }
        }

        private int _characterId;
        private int _equippedSkinId;
        private int _selectedIndex;
        /// <summary>
        /// Both callbacks are optional. Without _resolveAcquire, every unowned skin gets Type None.
        /// Without _isCharacterOwned, no skin is equipped or owned through the first-skin rule.
        /// </summary>
        private readonly Func<int, SkinAcquireInfo> _resolveAcquire;

        private readonly Func<int, bool> _isCharacterOwned;
        /// <summary>
        /// A set, so duplicate IDs collapse into one.
        /// </summary>
        private readonly HashSet<int> _ownedSkinIds = new HashSet<int>();

        public SkinSelectionController(
            Func<int, SkinAcquireInfo> resolveAcquire = null,
            Func<int, bool> isCharacterOwned = null)
        {
            _resolveAcquire = resolveAcquire;
            _isCharacterOwned = isCharacterOwned;
        }

        public int CharacterId => _characterId;
        public int EquippedSkinId => _equippedSkinId;
        public int SelectedIndex => _selectedIndex;

        /// <summary>
        /// A character ID of zero means no character, and Select returns invalid until SetCharacter
        /// supplies a non-zero ID.
        /// </summary>
        public void Reset()
        {
            _characterId = 0;
            _equippedSkinId = 0;
            _selectedIndex = 0;
            _ownedSkinIds.Clear();
        }

        /// <summary>切換職業時帶入目前裝備的皮膚 ID</summary>
        public void SetCharacter(int characterId, int equippedSkinId)
        {
            // The owned set is not cleared here, so it still holds the previous character's IDs
            // until SetOwnedSkins runs.
            _characterId = characterId;
            _equippedSkinId = equippedSkinId;
        }

        /// <summary>覆寫已擁有的皮膚清單</summary>
        public void SetOwnedSkins(IEnumerable<int> ownedSkinIds)
        {
            // Null leaves the set empty, so only the first-skin rule can make a skin owned.
            _ownedSkinIds.Clear();
            if (ownedSkinIds == null)
                return;

            foreach (int ownedSkinId in ownedSkinIds)
                _ownedSkinIds.Add(ownedSkinId);
        }

        /// <summary>套用被點選的皮膚，回傳用來刷新 UI 的結果</summary>
        public SelectionResult Select(IReadOnlyList<int> skinIds, int index)
        {
            // Checked in order: no character, empty list, index out of range. None of these
            // changes _selectedIndex.
            if (_characterId == 0)
                return Invalid();
            if (skinIds == null || skinIds.Count == 0)
                return Invalid();
            if (index < 0 || index >= skinIds.Count)
                return Invalid();

            _selectedIndex = index;

            int skinId = skinIds[index];
            bool isOwned = IsOwnedByIndex(skinIds, index);
            bool isEquipped = IsEquippedByIndex(skinIds, index);

            // Acquire starts as Owned and is replaced only on the unowned path below.
            var result = new SelectionResult
            {
                IsValid = true,
                CharacterId = _characterId,
                SelectedIndex = index,
                SelectedSkinId = skinId,
                IsOwned = isOwned,
                IsEquipped = isEquipped,
                ShowActionButton = true,
                Acquire = new SkinAcquireInfo { Type = SkinAcquireType.Owned },
            };

            // Equipped wins over owned, and owned over acquirable. Example: owned set {12},
            // equipped 12, character owned, list [10, 12] and index 1 give Equipped, not
            // interactable. With equipped 0 the same input gives Wear.
            if (isEquipped)
            {
                result.Action = SkinActionKind.Equipped;
                result.IsActionInteractable = false;
                return result;
            }

            if (isOwned)
            {
                result.Action = SkinActionKind.Wear;
                result.IsActionInteractable = true;
                return result;
            }

            SkinAcquireInfo acquire = _resolveAcquire == null
                ? new SkinAcquireInfo { Type = SkinAcquireType.None }
                : _resolveAcquire(skinId);

            // Unknown from the resolver is folded into None, giving NotOwned: still interactable
            // but dimmed. Any other type offers GoAcquire.
            if (acquire.Type == SkinAcquireType.Unknown)
                acquire.Type = SkinAcquireType.None;

            result.Acquire = acquire;
            result.IsActionInteractable = true;
            if (acquire.Type == SkinAcquireType.None)
            {
                result.Action = SkinActionKind.NotOwned;
                result.IsActionDimmed = true;
            }
            else
            {
                result.Action = SkinActionKind.GoAcquire;
            }

            return result;
        }

        /// <summary>
        /// Example: list [10, 12] with 10 not in the owned set. Index 0 is owned when the character
        /// is owned; index 1 is not.
        /// </summary>
        public bool IsOwnedByIndex(IReadOnlyList<int> skinIds, int index)
        {
            if (skinIds == null || index < 0 || index >= skinIds.Count)
                return false;

            if (_ownedSkinIds.Contains(skinIds[index]))
                return true;

            // index=0 為職業預設皮膚，擁有職業即視為擁有
            return index == 0 && IsCharacterOwned();
        }

        public bool IsEquippedByIndex(IReadOnlyList<int> skinIds, int index)
        {
            if (skinIds == null || index < 0 || index >= skinIds.Count)
                return false;

            // An equipped ID of 0 never matches. A matching ID still needs both the skin and the
            // character owned.
            if (_equippedSkinId == 0 || skinIds[index] != _equippedSkinId)
                return false;

            return IsCharacterOwned() && IsOwnedByIndex(skinIds, index);
        }

        private bool IsCharacterOwned()
        {
            // False when no character is set or no ownership callback was given.
            return _characterId != 0
                && _isCharacterOwned != null
                && _isCharacterOwned(_characterId);
        }

        private static SelectionResult Invalid()
        {
            return new SelectionResult { IsValid = false };
        }
    }
}
