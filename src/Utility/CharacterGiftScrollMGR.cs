/*
 * Shows one scrollable entry for each character that still has an unbought beginner gift, with the
 * soonest-ending gift first. RefreshCharacterGiftScroll reduces the product list to the earliest
 * EndTime per character and sorts it. It then compares a signature string with the one from the
 * last build, and skips the rebuild when the list is unchanged and every shown actor is still
 * active. Entries are CharacterGiftActor instances from a pool that only grows: a rebuild
 * deactivates the whole pool and reactivates one actor per character. OnClickView collapses the
 * view to a short fixed height or expands it again, and Reset restores the expanded layout and
 * forgets the signature.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    public class CharacterGiftScrollMGR : MonoBehaviour
    {
        /// <summary>
        /// Number of hidden actors that each PreloadCharacterGiftItems call adds to the pool.
        /// </summary>
        private const int CHARACTER_GIFT_PRELOAD_COUNT = 5;
        /// <summary>
        /// ITEM_TARGET is split on this separator and must yield at least two parts; the character
        /// ID is read from the second part, so "a-12" gives 12.
        /// </summary>
        private const char CHARACTER_TARGET_SEPARATOR = '-';
        private const int CHARACTER_TARGET_PART_COUNT = 2;

        [SerializeField] private GameObject _characterGiftPrefab;
        [SerializeField] private Transform _characterGiftScrollContent;
        [SerializeField] private GameObject _btnArrow;
        [SerializeField] private RectTransform _rectArrow;
        [SerializeField] private RectTransform _rectView;
        [SerializeField] private GameObject _imgHint;
        [SerializeField] private Text _txtGiftCount;
        /// <summary>
        /// Arrow positions: the end position goes with the expanded view (arrow flipped), the start
        /// position with the collapsed view.
        /// </summary>
        private Vector3 _arrowEndPos = new Vector3(-20f, -373.5f, 0f);
        private Vector3 _arrowStartPos = new Vector3(-20f, 96f, 0f);
        [SerializeField] private ScrollRect _scrollRect;

        /// <summary>
        /// Every actor ever created; actors are deactivated rather than destroyed and are reused by
        /// GetOrCreateCharacterGiftActor.
        /// </summary>
        private readonly List<CharacterGiftActor> _characterGiftPool = new List<CharacterGiftActor>();
        /// <summary>
        /// Shown actors keyed by character ID, filled in the same pass and order as
        /// _activeCharacterOrder.
        /// </summary>
        private readonly Dictionary<int, CharacterGiftActor> _activeCharacterGiftActors = new Dictionary<int, CharacterGiftActor>();
        private readonly List<int> _activeCharacterOrder = new List<int>();

        public int GetActiveCharacterOrderCount()
        {
            return _activeCharacterOrder.Count;
        }

        /// <summary>
        /// Position of a character in the displayed order (soonest ending first), or -1 when it has
        /// no shown entry.
        /// </summary>
        public int IndexOfCharacter(int id)
        {
            return _activeCharacterOrder.IndexOf(id);
        }

        // ----------------------------------------------------------------
        // Signature cache：
        //   1. 組出 sorted list（依 EndTime、再依角色 ID 排序）
        //   2. 以「signature（list 內容 + EndTime）」比對，若與上次相同且現有 actor 都還 active 則直接 return
        //   3. 內容有變才 HideAll + Clear + rebuild
        // ----------------------------------------------------------------
        private string _activeGiftSignature;
        /// <summary>
        /// Encodes each pair as "|ID:EndTime" in list order, so [(3,100),(1,200)] gives
        /// "|3:100|1:200"; a changed end time or a changed order both change the result.
        /// </summary>
        private string BuildGiftSignature(List<KeyValuePair<int, long>> sorted)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sorted.Count; i++)
            {
                sb.Append('|').Append(sorted[i].Key).Append(':').Append(sorted[i].Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// False when any shown actor was destroyed (Unity null) or was deactivated elsewhere,
        /// which forces a rebuild even when the signature matches.
        /// </summary>
        private bool IsActiveGiftViewIntact()
        {
            foreach (CharacterGiftActor actor in _activeCharacterGiftActors.Values)
            {
                if (actor == null || !actor.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Safe to repeat only in the sense that nothing breaks: each call appends another five
        /// inactive actors.
        /// </summary>
        public void PreloadCharacterGiftItems()
        {
            if (_characterGiftPrefab == null || _characterGiftScrollContent == null)
            {
                return;
            }

            for (int i = 0; i < CHARACTER_GIFT_PRELOAD_COUNT; ++i)
            {
                CharacterGiftActor actor = CreateCharacterGiftActor();
                if (actor != null)
                {
                    actor.gameObject.SetActive(false);
                }
            }
        }

        public void RefreshCharacterGiftScroll(List<BeginnerGiftProductInfo> products)
        {
            if (_characterGiftPrefab == null || _characterGiftScrollContent == null)
            {
                return;
            }

            // A null list means there is nothing to show; clearing the signature makes the next
            // non-null list rebuild.
            if (products == null)
            {
                HideAllCharacterGiftActors();
                _activeCharacterGiftActors.Clear();
                _activeCharacterOrder.Clear();
                _activeGiftSignature = null;
                UpdateRaycastBlock();
                return;
            }

            // 先算出當前應該展示的 sorted list + signature，跟上次比對；一致就跳出。
            Dictionary<int, long> desiredEndTimeByCharacterId = new Dictionary<int, long>();
            // Bought products are skipped, as are products whose store row or ITEM_TARGET yields
            // no character ID. When several products map to one character, the earliest EndTime
            // wins: EndTimes 500 then 300 for character 7 leave 7 mapped to 300.
            for (int i = 0; i < products.Count; ++i)
            {
                BeginnerGiftProductInfo info = products[i];
                if (info == null || info.BuyStatus == (int)BuyStatus.Bought)
                {
                    continue;
                }

                StoreClass storeData = StoreTable.Inst.FindDataByID(info.StoreID);
                if (storeData == null || !TryParseCharacterId(storeData.ITEM_TARGET, out int characterId))
                {
                    continue;
                }

                if (!desiredEndTimeByCharacterId.TryGetValue(characterId, out long endTime) || info.EndTime < endTime)
                {
                    desiredEndTimeByCharacterId[characterId] = info.EndTime;
                }
            }

            List<KeyValuePair<int, long>> sorted = new List<KeyValuePair<int, long>>(desiredEndTimeByCharacterId);
            // Sorts by ascending EndTime, then by ascending character ID for ties, so equal input
            // always produces the same order and signature.
            sorted.Sort((KeyValuePair<int, long> a, KeyValuePair<int, long> b) =>
            {
                int cmp = a.Value.CompareTo(b.Value);
                if (cmp == 0)
                {
                    return a.Key.CompareTo(b.Key);
                }
                return cmp;
            });

            string newSignature = BuildGiftSignature(sorted);
            if (newSignature == _activeGiftSignature && IsActiveGiftViewIntact())
            {
                // 資料沒變且現有 actor 都還 active → 直接跳出
                return;
            }
            _activeGiftSignature = newSignature;

            // Deactivating the whole pool first lets GetOrCreateCharacterGiftActor hand out
            // inactive entries in order. Each entry is activated right after it is handed out, so
            // no entry is returned twice in one rebuild.
            HideAllCharacterGiftActors();
            _activeCharacterGiftActors.Clear();
            _activeCharacterOrder.Clear();

            for (int i = 0; i < sorted.Count; ++i)
            {
                KeyValuePair<int, long> pair = sorted[i];
                // Null only when the prefab has no CharacterGiftActor; that character is then left
                // out of both collections.
                CharacterGiftActor actor = GetOrCreateCharacterGiftActor();
                if (actor == null)
                {
                    continue;
                }

                actor.SetData(pair.Key, GetCharacterDisplayName(pair.Key), pair.Value);
                actor.SetVisible(true);
                actor.gameObject.SetActive(true);
                _activeCharacterGiftActors[pair.Key] = actor;
                _activeCharacterOrder.Add(pair.Key);
            }

            // Shows the entry count minus one, floored at zero: 3 entries display "2", and 0
            // entries display "0".
            _txtGiftCount.text = string.Format("{0}", Mathf.Max(0, _activeCharacterGiftActors.Count-1));
            // The arrow toggle appears at four or more entries. With fewer entries the toggle is
            // hidden, so a collapsed view is expanded again through OnClickView.
            if (_activeCharacterGiftActors.Count >= 4)
            {
                _btnArrow.SetActive(true);
            }
            else
            {
                _btnArrow.SetActive(false);
                if (isCloseView )
                {
                    OnClickView();
                }
            }

            UpdateRaycastBlock();
        }

        /// <summary>
        /// 空狀態時关掉自身與 ScrollRect viewport 的 raycastTarget。
        /// </summary>
        private void UpdateRaycastBlock()
        {
            // With no entries, neither this object's graphic nor the viewport graphic catches
            // raycasts, so clicks reach whatever lies beneath; either graphic may be absent.
            bool hasGift = _activeCharacterGiftActors.Count > 0;

            Graphic selfGraphic = GetComponent<Graphic>();
            if (selfGraphic != null)
            {
                selfGraphic.raycastTarget = hasGift;
            }

            Graphic viewportGraphic = _scrollRect != null && _scrollRect.viewport != null
                ? _scrollRect.viewport.GetComponent<Graphic>() : null;
            if (viewportGraphic != null)
            {
                viewportGraphic.raycastTarget = hasGift;
            }
        }
        
        /// <summary>
        /// Puts the view into the same expanded state as OnClickView's open branch, scrolls to the
        /// top, and drops the signature so the next refresh rebuilds even for identical data.
        /// </summary>
        public void Reset()
        {
            _activeGiftSignature = null;
            isCloseView = false;
            _imgHint.SetActive(false);
            _rectArrow.localScale = new Vector3(1, -1, 1);
            _rectArrow.localPosition = _arrowEndPos;
            _rectView.sizeDelta = new Vector2(300, VIEW_FULL_HEIGHT);
            _scrollRect.verticalNormalizedPosition = 1f;
            _scrollRect.enabled = true;
        }

        /// <summary>
        /// True while collapsed, when the view is VIEW_SORT_HEIGHT (210) tall instead of
        /// VIEW_FULL_HEIGHT (675); the width stays 300 in both states.
        /// </summary>
        bool isCloseView;
        private const float VIEW_FULL_HEIGHT = 675f;
        private const float VIEW_SORT_HEIGHT = 210f;
        /// <summary>
        /// Flips the collapsed flag and applies the matching layout. Collapsing scrolls to the top
        /// before disabling the ScrollRect, so the first entries stay in the short view; the arrow
        /// is mirrored by a y scale of -1 or 1 and moved between its two positions.
        /// </summary>
        public void OnClickView()
        {
            isCloseView = !isCloseView;
            if (!isCloseView)
            {
                _scrollRect.enabled = true;
                _imgHint.SetActive(false);
                _rectArrow.localScale = new Vector3(1, -1, 1);
                _rectArrow.localPosition = _arrowEndPos;
                _rectView.sizeDelta = new Vector2(300, VIEW_FULL_HEIGHT);
            }
            else
            {
                _scrollRect.verticalNormalizedPosition = 1f;
                _scrollRect.enabled = false;
                _imgHint.SetActive(true);
                _rectArrow.localScale = new Vector3(1, 1, 1);
                _rectArrow.localPosition = _arrowStartPos;
                _rectView.sizeDelta = new Vector2(300, VIEW_SORT_HEIGHT);
            }
        }

        private void HideAllCharacterGiftActors()
        {
            for (int i = 0; i < _characterGiftPool.Count; ++i)
            {
                CharacterGiftActor actor = _characterGiftPool[i];
                if (actor != null)
                {
                    actor.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Returns the first live, inactive pool entry, and creates and pools a new one only when
        /// every entry is in use.
        /// </summary>
        private CharacterGiftActor GetOrCreateCharacterGiftActor()
        {
            for (int i = 0; i < _characterGiftPool.Count; ++i)
            {
                CharacterGiftActor actor = _characterGiftPool[i];
                if (actor != null && !actor.gameObject.activeSelf)
                {
                    return actor;
                }
            }

            return CreateCharacterGiftActor();
        }

        /// <summary>
        /// The instance is created under the scroll content, or destroyed again with null returned
        /// if the prefab has no CharacterGiftActor. Each new actor's click is routed to
        /// OnClickCharacterGift before it joins the pool.
        /// </summary>
        private CharacterGiftActor CreateCharacterGiftActor()
        {
            if (_characterGiftPrefab == null || _characterGiftScrollContent == null)
            {
                return null;
            }

            GameObject obj = GameObject.Instantiate(_characterGiftPrefab, _characterGiftScrollContent);
            CharacterGiftActor actor = obj.GetComponent<CharacterGiftActor>();
            if (actor == null)
            {
                GameObject.Destroy(obj);
                return null;
            }

            actor.OnClickCall = OnClickCharacterGift;
            _characterGiftPool.Add(actor);
            return actor;
        }

        /// <summary>
        /// Shows the waiting indicator, asks the lobby to CloneBeginnerGift, and ends waiting and
        /// raises ShowCanvas with the clicked ID only in that call's completion callback.
        /// </summary>
        private void OnClickCharacterGift(int characterId)
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            //先呼叫 CloneBeginnerGift，回應後再開 Canvas
            LobbyCreate.Inst.CloneBeginnerGift(() =>
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                BeginnerGiftEvent.Trigger(BeginnerGiftEventType.ShowCanvas, characterId);
            });
        }

        /// <summary>
        /// Only the second part is parsed and later parts are ignored: "a-12-x" gives 12, while
        /// "12", "a-" or "a-b" return false with characterId left at 0.
        /// </summary>
        private static bool TryParseCharacterId(string itemTarget, out int characterId)
        {
            characterId = 0;
            if (string.IsNullOrEmpty(itemTarget))
            {
                return false;
            }

            string[] parts = itemTarget.Split(CHARACTER_TARGET_SEPARATOR);
            if (parts.Length < CHARACTER_TARGET_PART_COUNT)
            {
                return false;
            }

            return int.TryParse(parts[1], out characterId);
        }

        /// <summary>
        /// Falls back to the ID digits when the character table has no row for the ID.
        /// </summary>
        private static string GetCharacterDisplayName(int characterId)
        {
            CharacterClass characterData = CharacterTable.Inst.FindDataByID(characterId);
            if (characterData != null)
            {
                return MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(characterData.CHARACTERS_NAME_ID.ToString());
            }

            return characterId.ToString();
        }
    }
}
