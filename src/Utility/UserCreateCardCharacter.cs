// User发牌盘发牌角色

using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine.Events;
using System;
using Cysharp.Threading.Tasks;
using System.Linq;
using System.Threading;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Animates the player's deal board. Temporary CardActor copies move or scale inside the
    /// cardCreateAni container while the matching TargetCardPoolCharacter slot stays closed. Each
    /// copy hands its card to that slot when its tween or scale finishes. Slot i of every card list
    /// lines up with child i of the targetCardPool object.
    /// </summary>
    public class UserCreateCardCharacter : CharacterModule
    {
        /// <summary>
        /// Lookup cache that Start passes to Utilities.Select when finding the named container
        /// objects.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();

        /// <summary>
        /// Rebound duration after the overshoot. SetSortCard overwrites it from GameData on each
        /// call, so later PlayCreateCardAni rebounds use the value the last sort wrote, not 0.15.
        /// </summary>
        private float ReboundTime = 0.15f;
        /// <summary>
        /// Default fall time for sorted cards. SetSortCard uses dropDuration[0] instead when it
        /// takes over a card that was still being dealt.
        /// </summary>
        private float selectDropTime = 0.5f;
        /// <summary>
        /// Overshoot distance: a card falls to its slot's y minus this amount, then rebounds up to
        /// the slot's y.
        /// </summary>
        private float exceedY = 60f;
        /// <summary>
        /// Latest card list passed to any public entry method. Tween and listener callbacks read it
        /// when they finish, not when they start. So a later call that replaces it changes what a
        /// card still in flight shows, or whether that card closes its slot.
        /// </summary>
        private List<CardInfo> _currentCardList = new List<CardInfo>();
        /// <summary>
        /// Local positions of the target pool's children, captured once in Start and indexed by
        /// slot.
        /// </summary>
        private List<Vector3> _targetPoolCardPosList = new List<Vector3>();
        /// <summary>
        /// Local y at which first-deal cards start before they fall.
        /// </summary>
        private float _startPosY = 760f;
        /// <summary>
        /// Slots with a sort animation still pending. All SetSortCard tweens share it, and
        /// SortCardPool and ResetCardList replace it. The completion callback that finds a count of
        /// 1 treats itself as the last one.
        /// </summary>
        private List<int> _openCardList = new List<int>();
        /// <summary>
        /// Parent of every card currently animating. SortCardPool, ResetCardList and the grey
        /// helpers find in-flight cards by walking its children.
        /// </summary>
        private GameObject _cardAniActiveList;
        private GameObject _selectCardPool;
        private SelectCardCharacter _selectCardCharacter;
        private GameObject _targetCardPool;
        public Transform ItemSpawnTarget;
        public GameObject CardItem;
        public float DropTime;
        public float DropMoveCount;
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Set while the first deal runs. SortCardPool checks it together with
        /// isPlaySkillCreateCard to decide whether falling cards must be taken over instead of
        /// started fresh.
        /// </summary>
        private bool isPlayCreateCard;
        private bool isPlaySkillCreateCard;
        private bool isPlaySortCard;
        // 结束技能回发牌盘, 清空发牌盘
        private bool isResetCardList;

        /// <summary>
        /// Pool of card sprites. Every copy under _cardAniActiveList comes from GetObject and goes
        /// back through ReturnObject.
        /// </summary>
        private Utility.Other.ObjectPool<CardActor> _cardItemPool;
        /// <summary>
        /// Set by SetDebuffGrey. While true, new and in-flight copies are grey, and every opened
        /// slot also gets SetSlideLockGray.
        /// </summary>
        private bool _isDebuffGrey;

        /// <summary>
        /// Looks up the three containers once: cardCreateAni under this object, and selectCard and
        /// targetCardPool under the parent. targetCardPool is used without a null check, so it must
        /// exist before any entry method runs.
        /// </summary>
        protected override void Start()
        {
            // Spawned sprites fall back to this object as parent when no spawn target was
            // assigned.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = this.transform;
            }
            _cardItemPool = new Utility.Other.ObjectPool<CardActor>(CardItem, 20, false, ItemSpawnTarget);
            _cardAniActiveList = Utilities.Select(RootTransformCache, this.transform, "cardCreateAni");
            _selectCardPool = Utilities.Select(RootTransformCache, transform.parent, "selectCard");
            // Stays null when selectCard is missing. Every finishing path calls OpenSelectStatus
            // on it, so selectCard must exist for callbacks to be reached.
            _selectCardCharacter = _selectCardPool != null ? _selectCardPool.GetComponent<SelectCardCharacter>() : null;
            _targetCardPool = Utilities.Select(RootTransformCache, transform.parent, "targetCardPool");
            _targetPoolCardPosList = new List<Vector3>();
            // Slot i's position comes from child i, so the child order under targetCardPool
            // defines the slot order for all animations.
            for (var i = 0; i < _targetCardPool.transform.childCount; i++)
            {
                _targetPoolCardPosList.Add(_targetCardPool.transform.GetChild(i).localPosition);
            }
        }
        // 变换类型发牌
        public void ChangeNormalCardAni(List<CardInfo> cardList,
                            GameObject TargetPool,
                            List<int> changeCardIdxList, Action callback = null)
        {
            // Scales in a copy on each slot listed in changeCardIdxList whose new card is
            // non-null. The slot closes, the copy appears on it, and when the scale finishes the
            // copy is pooled and the slot opens with the card. callback runs only from the last
            // finishing copy, so at least one listed slot must hold a card for it to fire.
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            _currentCardList = cardList;
            isResetCardList = false;
            isPlaySkillCreateCard = true;
            // Local count of copies still scaling. Each listener removes its own slot, and the one
            // that sees a count of 1 finishes the batch.
            var openCardList = new List<int>();

            // 没有可变换的牌
            if (changeCardIdxList.Count == 0)
            {
                // The flag is cleared and callback is fired only when a callback was given.
                // Without one the method just ends with isPlaySkillCreateCard still set.
                if (callback != null)
                {
                    isPlaySkillCreateCard = false;
                    callback();
                    return;
                }
            }
            else
            {
                for (int i = 0; i < cardList.Count; i++)
                {
                    if (cardList[i] != null && changeCardIdxList.Count > 0)
                    {
                        // Example: with changeCardIdxList [2, 5], only slots 2 and 5 animate; the
                        // other slots keep their current face.
                        if (changeCardIdxList.Contains(i))
                        {
                            // The slot stays closed until the listener below calls SetOpenCard, so
                            // the copy is the only thing visible there meanwhile.
                            targetPool.CloseOneCard(i);

                            var cardItem = GetObject();
                            var actor = cardItem.GetComponent<CardActor>();
                            var scale = cardItem.GetComponent<CharacterScale>();

                            // 设置父物体
                            cardItem.transform.SetParent(_cardAniActiveList.transform);
                            // The copy sits exactly on slot i, so only its scale changes during
                            // the animation.
                            cardItem.transform.localPosition = _targetPoolCardPosList[i];
                            actor.isSelf = true;
                            actor.CardInfoData = cardList[i];
                            actor.SetCardAttributes(cardList[i], false);
                            actor.index = i;

                            // Colour rule shared by the entry methods. Under the debuff, or for a
                            // card whose IsNormal is false, the copy is grey with no hint.
                            // Otherwise, while a card is selected (SelectCardIndex > -1), the copy
                            // is normal with the use hint only when its AttributesType matches the
                            // selected card's, and grey otherwise. With nothing selected it is
                            // normal with no hint.
                            if (_isDebuffGrey || (cardList[i] != null && !cardList[i].IsNormal))
                            {
                                actor.SetGrayColor(true);
                                actor.ClearCanUseHint();
                            }
                            else if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                            {
                                if (targetPool.GetSameCardAttributesType(Singleton<GameData>.Inst.SelectCardIndex) == cardList[i].AttributesType)
                                {
                                    actor.SetGrayColor(false);
                                    actor.ShowCanUseHint();
                                }
                                else
                                {
                                    actor.SetGrayColor(true);
                                    actor.ClearCanUseHint();
                                }
                            }
                            else
                            {
                                actor.SetGrayColor(false);
                                actor.ClearCanUseHint();
                            }

                            // cardList was stored into _currentCardList above, so this reads the
                            // same entry. DoScale starts the copy's animation, and the slot is
                            // counted as pending.
                            if (_currentCardList[i] != null)
                            {
                                actor.DoScale();
                                openCardList.Add(i);
                            }
                            else
                            {
                                cardItem.transform.localScale = new Vector3(0, 0, 0);
                            }

                            // Copied per iteration so the closure keeps this slot's index.
                            var openIndex = i;
                            // 发牌翻牌动画
                            scale?.OnComplete.AddListener((character) =>
                            {
                                {
                                    // Pools the copy first, after resetting its CharacterScale and
                                    // dropping all of its listeners, so each copy finishes only
                                    // once.
                                    OnScaleComplete(character);

                                    var index = openIndex;
                                    // Read at completion rather than at spawn. If a later call
                                    // replaced _currentCardList and this slot became empty, the
                                    // slot stays closed.
                                    if (_currentCardList[index] != null)
                                    {
                                        SetOpenCard(index, targetPool, actor.CardInfoData);
                                    }
                                    // 选择牌行为
                                    if (openCardList.Count == 1)
                                    {
                                        // Reached by the last pending copy, which sees a count of
                                        // 1 before its own removal below. Select status opens for
                                        // the whole list, then callback runs.
                                        isPlaySkillCreateCard = false;
                                        _selectCardCharacter.OpenSelectStatus(cardList);
                                        if (callback != null)
                                        {
                                            callback();

                                            // 选中状态下新发的牌置灰
                                            if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                                            {
                                                // While a card is selected, pool colours are reset
                                                // and SetSameCardColor is applied for the selected
                                                // index, so the newly opened cards follow the
                                                // selection.
                                                targetPool.ResetCardColor();
                                                // 设置选择牌信息
                                                var cardPool = Utility.Singleton.MonoSingleton<GameNormal.GameNormalServiceLocator>.Inst.GetService<Utility.CanvasUserCardPool>();
                                                cardPool.SetSameCardColor(Singleton<GameData>.Inst.SelectCardIndex, false);
                                            }
                                        }
                                    }
                                    // List<int>.Remove removes this slot value, not a position, so
                                    // the order in which listeners fire doesn't matter.
                                    openCardList.Remove(index);
                                }
                            });
                        }
                    }
                }
            }
        }

        // 升级后发牌
        public void CreateNormalCardAni(List<CardInfo> cardList,
                                        List<CardInfo> originalList,
                                        GameObject TargetPool, Action callback = null)
        {
            // Scales in cards that appear in previously empty slots. A slot animates only when
            // cardList[i] is non-null and originalList is either empty or has null at i. Example:
            // original [A, null, C] and new [A, B, C] animate slot 1 alone. A non-empty
            // originalList must have at least cardList.Count entries.
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            _currentCardList = cardList;
            isPlaySkillCreateCard = true;
            isResetCardList = false;
            var openCardList = new List<int>();

            // SequenceEqual compares entries with CardInfo's default equality. Equal lists mean
            // nothing new was added, so callback runs at once.
            if (cardList.SequenceEqual(originalList))
            {
                if (callback != null)
                {
                    isPlaySkillCreateCard = false;
                    callback();
                    return;
                }
            }
            else
            {
                for (int i = 0; i < cardList.Count; i++)
                {
                    if (cardList[i] != null)
                    {
                        if ((originalList.Count != 0 && originalList[i] == null) ||
                         originalList.Count == 0)
                        {
                            // No CloseOneCard here, unlike ChangeNormalCardAni, because the slot
                            // had no card in originalList.
                            var cardItem = GetObject();
                            var actor = cardItem.GetComponent<CardActor>();
                            var scale = cardItem.GetComponent<CharacterScale>();

                            // 设置父物体
                            cardItem.transform.SetParent(_cardAniActiveList.transform);
                            cardItem.transform.localPosition = _targetPoolCardPosList[i];
                            actor.isSelf = true;
                            actor.CardInfoData = cardList[i];
                            actor.SetCardAttributes(cardList[i], false);
                            actor.index = i;

                            if (_isDebuffGrey || (cardList[i] != null && !cardList[i].IsNormal))
                            {
                                actor.SetGrayColor(true);
                                actor.ClearCanUseHint();
                            }
                            else if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                            {
                                // Same selection colour rule as ChangeNormalCardAni.
                                if (targetPool.GetSameCardAttributesType(Singleton<GameData>.Inst.SelectCardIndex) == cardList[i].AttributesType)
                                {
                                    actor.SetGrayColor(false);
                                    actor.ShowCanUseHint();
                                }
                                else
                                {
                                    actor.SetGrayColor(true);
                                    actor.ClearCanUseHint();
                                }
                            }
                            else
                            {
                                actor.SetGrayColor(false);
                                actor.ClearCanUseHint();
                            }

                            if (_currentCardList[i] != null)
                            {
                                actor.DoScale();
                                openCardList.Add(i);
                            }
                            else
                            {
                                cardItem.transform.localScale = new Vector3(0, 0, 0);
                            }

                            var openIndex = i;
                            // 发牌翻牌动画
                            scale?.OnComplete.AddListener((character) =>
                            {
                                {
                                    OnScaleComplete(character);

                                    var index = openIndex;
                                    // Same late read of _currentCardList as in
                                    // ChangeNormalCardAni.
                                    if (_currentCardList[index] != null)
                                    {
                                        SetOpenCard(index, targetPool, actor.CardInfoData);
                                    }
                                    // 选择牌行为
                                    if (openCardList.Count == 1)
                                    {
                                        isPlaySkillCreateCard = false;
                                        _selectCardCharacter.OpenSelectStatus(cardList);
                                        if (callback != null)
                                        {
                                            callback();
                                            // 选中状态下新发的牌置灰
                                            if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                                            {
                                                targetPool.ResetCardColor();
                                                // 设置选择牌信息
                                                var cardPool = Utility.Singleton.MonoSingleton<GameNormal.GameNormalServiceLocator>.Inst.GetService<Utility.CanvasUserCardPool>();
                                                cardPool.SetSameCardColor(Singleton<GameData>.Inst.SelectCardIndex, false);
                                            }
                                        }
                                    }
                                    openCardList.Remove(index);
                                }
                            });
                        }

                    }
                }

                // No copy was spawned, for example because every new card already existed in
                // originalList. No listener will finish the batch, so it finishes here.
                if (openCardList.Count == 0)
                {
                    isPlaySkillCreateCard = false;
                    callback?.Invoke();
                }
            }
        }

        // 首个发牌
        public void PlayCreateCardAni(List<CardInfo> cardList,
            List<CardInfo> originalList,
            GameObject TargetPool, Action callback = null)
        {
            // First deal. Each newly present card, chosen by the same rule as in
            // CreateNormalCardAni, starts above the board in its column. It falls past its slot by
            // exceedY, then rebounds onto it, and the slot opens only when the rebound ends.
            // SortCardPool may take over cards still falling, which is why isPlayCreateCard stays
            // set until the last one lands.
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            _currentCardList = cardList;
            isResetCardList = false;
            var openCardList = new List<int>();
            var isListEqual = cardList.SequenceEqual(originalList);
            // Set even when the lists are equal. In that case it is cleared only if a callback was
            // given.
            isPlayCreateCard = true;

            if (isListEqual)
            {
                if (callback != null)
                {
                    isPlayCreateCard = false;
                    callback();
                    return;
                }
            }
            else
            {
                cts = new CancellationTokenSource();
                for (int i = 0; i < cardList.Count; i++)
                {
                    if (cardList[i] != null)
                    {
                        if ((originalList.Count != 0 && originalList[i] == null) ||
                           originalList.Count == 0)
                        {
                            var cardItem = GetObject();
                            var actor = cardItem.GetComponent<CardActor>();
                            var scale = cardItem.GetComponent<CharacterScale>();
                            // Stops any tween left on a reused sprite before it is repositioned.
                            DOTween.Kill(cardItem.transform);
                            cardItem.transform.SetParent(_cardAniActiveList.transform);

                            // Columns repeat every 4 slots, so the start x comes from the
                            // first-row slot in the same column. Example: slot 6 gives column 2,
                            // so the card starts at slot 2's x and y 760, then falls toward slot
                            // 6's y.
                            switch (i % 4)
                            {
                                case 0:
                                    cardItem.transform.localPosition = new Vector3(_targetPoolCardPosList[0].x, _startPosY, 0);
                                    break;
                                case 1:
                                    cardItem.transform.localPosition = new Vector3(_targetPoolCardPosList[1].x, _startPosY, 0);
                                    break;
                                case 2:
                                    cardItem.transform.localPosition = new Vector3(_targetPoolCardPosList[2].x, _startPosY, 0);
                                    break;
                                case 3:
                                    cardItem.transform.localPosition = new Vector3(_targetPoolCardPosList[3].x, _startPosY, 0);
                                    break;
                            }

                            actor.isSelf = true;
                            actor.CardInfoData = cardList[i];
                            actor.SetCardAttributes(cardList[i], false, true);

                            // SetSortCard and the scale paths can leave a pooled sprite at scale
                            // 0, so visibility and scale are restored here.
                            cardItem.gameObject.SetActive(true);
                            cardItem.transform.localScale = new Vector3(1, 1, 1);

                            if (_isDebuffGrey || (cardList[i] != null && !cardList[i].IsNormal))
                            {
                                actor.SetGrayColor(true);
                                actor.ClearCanUseHint();
                            }
                            else if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                            {
                                // Unlike the other entry methods, this path sets no use hint: a
                                // match keeps the normal colour and a mismatch calls ResetColor.
                                if (targetPool.GetSameCardAttributesType(Singleton<GameData>.Inst.SelectCardIndex) == cardList[i].AttributesType)
                                {
                                    actor.SetGrayColor(false);
                                }
                                else
                                {
                                    actor.ResetColor();
                                }
                            }
                            else
                            {
                                actor.SetGrayColor(false);
                            }

                            // Fall time comes from GameData.dropDuration[0], floored at 0.01 s.
                            var drop_time = Mathf.Max(Mathf.Max(Singleton<GameData>.Inst.dropDuration[0], 0.01f), 0.01f);
                            actor.index = i;
                            // Counted as pending before its tween starts, so the check after the
                            // loop sees it.
                            openCardList.Add(i);
                            var _index = i;

                            // Example: for a slot at y -200, the card falls to -260 and then
                            // rebounds to -200.
                            float _yEnd = _targetPoolCardPosList[_index].y - exceedY;
                            var yEnd = _targetPoolCardPosList[_index].y;

                            if (_currentCardList[actor.index] != null)
                            {
                                cardItem.transform.DOLocalMoveY(_yEnd, drop_time).OnComplete(() =>
                                {
                                    // Exceptions inside these tween callbacks are logged with
                                    // Debug.LogException and not rethrown.
                                    try
                                    {
                                        // Checked again when the fall ends, because a later call
                                        // may have replaced _currentCardList and emptied this
                                        // slot. In that case the copy is pooled and the slot
                                        // closed, with no rebound.
                                        if (_currentCardList[actor.index] != null)
                                        {
                                            cardItem.transform.DOLocalMoveY(yEnd, ReboundTime).OnComplete(() =>
                                            {
                                                try
                                                {
                                                    // Index read from the actor, the same field
                                                    // SortCardPool matches when it takes over falling
                                                    // cards.
                                                    var index = actor.index;
                                                    DOTween.Kill(cardItem.transform);
                                                    scale?.ResetModule();
                                                    scale?.OnComplete.RemoveAllListeners();
                                                    // The copy is pooled before the slot opens, so the
                                                    // pool slot takes over the display.
                                                    ReturnObject(cardItem.transform);

                                                    if (_currentCardList[index] != null)
                                                    {
                                                        // Uses the newest entry for this slot, not the card
                                                        // the fall started with.
                                                        actor.CardInfoData = _currentCardList[index];
                                                        SetOpenCard(index, targetPool, actor.CardInfoData);
                                                    }
                                                    else
                                                    {
                                                        targetPool.CloseOneCard(index);
                                                    }

                                                    // Last landing card: opens select status, runs
                                                    // callback, recolours for an active selection, then
                                                    // clears isPlayCreateCard.
                                                    if (openCardList.Count == 1)
                                                    {
                                                        _selectCardCharacter.OpenSelectStatus(cardList);
                                                        callback?.Invoke();

                                                        // 选中状态下新发的牌置灰
                                                        if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                                                        {
                                                            targetPool.ResetCardColor();
                                                            // 设置选择牌信息
                                                            var cardPool = Utility.Singleton.MonoSingleton<GameNormal.GameNormalServiceLocator>.Inst.GetService<Utility.CanvasUserCardPool>();
                                                            cardPool.SetSameCardColor(Singleton<GameData>.Inst.SelectCardIndex, false);
                                                        }

                                                        isPlayCreateCard = false;
                                                    }
                                                    openCardList.Remove(actor.index);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Debug.LogException(ex);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // The slot was emptied during the fall. The copy stops
                                            // without a rebound, and if it was the last pending
                                            // card, select status and callback still run.
                                            isPlayCreateCard = false;
                                            DOTween.Kill(cardItem.transform);
                                            scale?.ResetModule();
                                            scale?.OnComplete.RemoveAllListeners();
                                            ReturnObject(cardItem.transform);
                                            targetPool.CloseOneCard(actor.index);
                                            if (openCardList.Count == 1)
                                            {
                                                _selectCardCharacter.OpenSelectStatus(cardList);
                                                callback?.Invoke();
                                            }
                                            openCardList.Remove(actor.index);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.LogException(ex);
                                    }
                                });
                            }
                            else
                            {
                                isPlayCreateCard = false;
                                DOTween.Kill(cardItem.transform);
                                scale?.ResetModule();
                                scale?.OnComplete.RemoveAllListeners();
                                ReturnObject(cardItem.transform);
                                targetPool.CloseOneCard(actor.index);
                            }
                        }
                    }
                }

                // Nothing was spawned, so no tween will finish the batch; the flag is cleared and
                // callback runs here.
                if (openCardList.Count == 0)
                {
                    isPlayCreateCard = false;
                    callback?.Invoke();
                }
            }
        }

        public void SortCardPool(List<int> MoveCardList,
                                 List<int> isMoveCardList,
                                 List<CardInfo> cardList,
                                 GameObject TargetPool, Action callback = null)
        {
            // Moves cards after the list is reordered. isMoveCardList[j] is the slot a card
            // leaves, and MoveCardList[j] is the PosID it carries. Its destination is the slot in
            // cardList whose card has that PosID. Example: isMoveCardList [4], MoveCardList [17]
            // and cardList[0].PosID 17 start a copy from slot 4 that SetSortCard drops into slot
            // 0.
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            _currentCardList = cardList;
            isResetCardList = false;
            // Fresh pending list. Callbacks from an earlier sort that are still running count and
            // remove against this new list.
            _openCardList = new List<int>();
            isPlaySortCard = true;

            // 没有需要抽起的牌
            if (isMoveCardList.Count == 0)
            {
                // With nothing to move, only in-flight copies whose slot is now empty are stopped
                // and pooled; the rest keep animating. Walking backwards keeps the remaining child
                // indexes valid as pooled copies leave the container.
                for (var i = _cardAniActiveList.transform.childCount - 1; i >= 0; i--)
                {
                    var child = _cardAniActiveList.transform.GetChild(i);
                    var childScript = child.GetComponent<CardActor>();
                    if (_currentCardList[childScript.index] == null)
                    {
                        targetPool.CloseOneCard(childScript.index);
                        DOTween.Kill(child);
                        var scale = child.GetComponent<CharacterScale>();
                        scale?.ResetModule();
                        scale?.OnComplete.RemoveAllListeners();
                        ReturnObject(child);
                    }
                }
                // callback runs and isPlaySortCard is cleared only when a callback was given.
                if (callback != null)
                {
                    isPlaySortCard = false;
                    callback();
                    return;
                }
            }
            else
            {
                // While a deal is still animating, a card leaving a slot may be the copy still
                // falling into it. That copy is taken over instead of a new one being started
                // beside it.
                if (isPlayCreateCard || isPlaySkillCreateCard)
                {
                    // 清除
                    for (int j = isMoveCardList.Count - 1; j >= 0; j--)
                    {
                        // Both halves require isMoveCardList[j] != 0, so a source slot of 0 is
                        // never moved. The value also indexes cardList, so it must be a valid
                        // slot.
                        if ((isMoveCardList[j] != 0 && cardList[isMoveCardList[j]] == null) ||
                              (isMoveCardList[j] != 0 && cardList[isMoveCardList[j]] != null))
                        {
                            // Returns -1 when no card in cardList carries this PosID, and that
                            // move is then skipped.
                            var cardIndex = cardList.FindIndex((data) =>
                            {
                                return data != null && data.PosID == MoveCardList[j];
                            });
                            {
                                if (cardIndex > -1)
                                {
                                    var isCardCreating = false;

                                    // 有卡片正在落下中
                                    for (var i = _cardAniActiveList.transform.childCount - 1; i >= 0; i--)
                                    {
                                        var currentIndex = cardList.FindIndex((data) =>
                                        {
                                            return data != null && data.PosID == MoveCardList[j];
                                        });
                                        var child = _cardAniActiveList.transform.GetChild(i);
                                        var childScript = child.GetComponent<CardActor>();

                                        // This is the copy falling into the source slot. It is
                                        // killed and pooled, and a fresh copy continues from its
                                        // position with isCardCreating true, so the sort uses the
                                        // deal timings. The break stops after the first match.
                                        if (childScript.index == isMoveCardList[j])
                                        {
                                            targetPool.CloseOneCard(isMoveCardList[j]);
                                            isCardCreating = true;
                                            DOTween.Kill(child);
                                            var scale = child.GetComponent<CharacterScale>();
                                            scale?.ResetModule();
                                            scale?.OnComplete.RemoveAllListeners();
                                            // Saved before ReturnObject so the new copy starts
                                            // exactly where the old one was.
                                            Vector3 pos = child.localPosition;
                                            ReturnObject(child);

                                            var cardItem = GetObject();
                                            DOTween.Kill(cardItem.transform);
                                            cardItem.transform.SetParent(_cardAniActiveList.transform);
                                            cardItem.transform.localPosition = pos;
                                            SetSortCard(cardItem, currentIndex, j,
                                                MoveCardList, isMoveCardList,
                                                cardList,
                                                TargetPool, isCardCreating, callback);
                                            break;
                                        }
                                    }

                                    // 没有匹配的卡片正在落下中
                                    if (!isCardCreating)
                                    {
                                        // No copy was falling for the source slot, so a new copy
                                        // starts from the source slot's resting position.
                                        targetPool.CloseOneCard(isMoveCardList[j]);
                                        var currentIndex = cardList.FindIndex((data) =>
                                        {
                                            return data != null && data.PosID == MoveCardList[j];
                                        });
                                        var cardItem = GetObject();
                                        DOTween.Kill(cardItem.transform);
                                        cardItem.transform.SetParent(_cardAniActiveList.transform);
                                        cardItem.transform.localPosition = _targetPoolCardPosList[isMoveCardList[j]];
                                        SetSortCard(cardItem, currentIndex, j,
                                            MoveCardList, isMoveCardList,
                                            cardList,
                                            TargetPool, isCardCreating, callback);
                                    }
                                }
                            }
                        }
                    }
                    return;
                }
                else
                {
                    // No deal is running. Each listed source slot is closed first, even ones the
                    // checks below skip. Then each valid move starts from its source slot's
                    // position.
                    for (int j = isMoveCardList.Count - 1; j >= 0; j--)
                    {
                        targetPool.CloseOneCard(isMoveCardList[j]);

                        if ((isMoveCardList[j] != 0 && cardList[isMoveCardList[j]] == null) ||
                              (isMoveCardList[j] != 0 && cardList[isMoveCardList[j]] != null))
                        {
                            if (cardList.FindIndex((data) =>
                            {
                                return data != null && data.PosID == MoveCardList[j];
                            }) > -1)
                            {
                                // Same predicate as the test above; this call gives the
                                // destination slot.
                                var currentIndex = cardList.FindIndex((data) =>
                                {
                                    return data != null && data.PosID == MoveCardList[j];
                                });
                                var cardItem = GetObject();
                                DOTween.Kill(cardItem.transform);
                                cardItem.transform.SetParent(_cardAniActiveList.transform);
                                cardItem.transform.localPosition = _targetPoolCardPosList[isMoveCardList[j]];

                                SetSortCard(cardItem, currentIndex, j,
                                   MoveCardList, isMoveCardList,
                                   cardList,
                                   TargetPool, false, callback);
                            }
                        }
                    }
                    return;
                }
            }
        }

        public void ResetCardList()
        {
            // Stops everything at once. All flags are cleared, the pending sort list is replaced,
            // and isResetCardList makes any sort callback that still fires do nothing. index stays
            // 0, so each pass pools the first remaining child; the loop ends only once
            // ReturnObject has taken every child out of the container.
            var index = 0;
            _openCardList = new List<int>();
            isResetCardList = true;
            isPlaySortCard = false;
            isPlayCreateCard = false;
            isPlaySkillCreateCard = false;
            while (_cardAniActiveList.transform.childCount > 0)
            {
                var child = _cardAniActiveList.transform.GetChild(index);
                // DOTween.Kill stops the tweens without running OnComplete, so their slot-opening
                // callbacks never run.
                DOTween.Kill(child);
                var scale = child.GetComponent<CharacterScale>();
                scale?.ResetModule();
                scale?.OnComplete.RemoveAllListeners();
                ReturnObject(child);
            }
        }

        public void FinishAllCardAni(List<CardInfo> cardList, GameObject TargetPool)
        {
            // Nothing in flight means the slots already match the data, so there is nothing to
            // finish.
            if (_cardAniActiveList == null || _cardAniActiveList.transform.childCount == 0)
            {
                return;
            }
            // Jumps every animation to its end by removing all copies.
            ResetCardList();
            // 未发牌
            if (cardList == null || cardList.Count != 16)
            {
                // A list that isn't 16 entries long leaves the slots untouched.
                return;
            }
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            // Writes the final state directly: each non-null card opens its slot, and each null
            // closes it. Example: a null cardList[3] closes slot 3 even if a copy was falling into
            // it.
            for (int i = 0; i < cardList.Count; i++)
            {
                if (cardList[i] != null)
                {
                    SetOpenCard(i, targetPool, cardList[i]);
                }
                else
                {
                    targetPool.CloseOneCard(i);
                }
            }
        }

        private async void SetSortCard(GameObject cardItem, int currentIndex, int index,
                                 List<int> MoveCardList,
                                 List<int> isMoveCardList,
                                 List<CardInfo> cardList,
                                 GameObject TargetPool, bool isCardCreating = false, Action callback = null)
        {
            // Drops a copy into destination slot currentIndex. It sets the copy's data and colour,
            // picks timings, and snaps the copy to the destination column at its current height.
            // It then tweens down to the slot's y minus exceedY and back up to the slot's y. On
            // completion the slot opens and the copy is pooled.
            var actor = cardItem.GetComponent<CardActor>();
            var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
            actor.index = currentIndex;
            actor.isSelf = true;
            // Callers pass only indexes that FindIndex found, so this lookup is within cardList.
            actor.CardInfoData = cardList[currentIndex];
            actor.SetCardAttributes(cardList[currentIndex], false, true);

            // Same colour rule as ChangeNormalCardAni, including the use hint.
            if (_isDebuffGrey || (cardList[currentIndex] != null && !cardList[currentIndex].IsNormal))
            {
                actor.SetGrayColor(true);
                actor.ClearCanUseHint();
            }
            else if (Singleton<GameData>.Inst.SelectCardIndex > -1)
            {
                if (targetPool.GetSameCardAttributesType(Singleton<GameData>.Inst.SelectCardIndex) == cardList[currentIndex].AttributesType)
                {
                    actor.SetGrayColor(false);
                    actor.ShowCanUseHint();
                }
                else
                {
                    actor.SetGrayColor(true);
                    actor.ClearCanUseHint();
                }
            }
            else
            {
                actor.SetGrayColor(false);
                actor.ClearCanUseHint();
            }

            float drop_time = selectDropTime;

            // Writes the shared ReboundTime field: selectDoneDropTime[1] for a normal sort, or
            // dropDuration[1] floored at 0.01 when taking over a card still being dealt.
            ReboundTime = Singleton<GameData>.Inst.selectDoneDropTime[1];
            if (isCardCreating)
            {
                drop_time = Mathf.Max(Singleton<GameData>.Inst.dropDuration[0], 0.01f);
                ReboundTime = Mathf.Max(Singleton<GameData>.Inst.dropDuration[1], 0.01f);
            }
            // Added once per slot, so two moves into the same slot count as one pending entry.
            if (!_openCardList.Contains(currentIndex))
            {
                _openCardList.Add(currentIndex);
            }

            int _index = currentIndex;
            drop_time = Mathf.Max(drop_time, 0.01f);
            var targetPos = TargetPool.transform;

            // The destination must be a child of TargetPool; otherwise the method ends before any
            // tween starts.
            if( _index < 0 || _index >=  targetPos.childCount) {
                return;
            }
            var cardPos = targetPos.GetChild(currentIndex);

            float yStart = cardPos.localPosition.y;
            float _yEnd = yStart - exceedY;
            DOTween.Kill(cardItem.transform);
            // An empty destination still runs the tween, but at scale 0, so nothing shows.
            if (_currentCardList[_index] != null)
            {
                cardItem.gameObject.SetActive(true);
                cardItem.transform.localScale = new Vector3(1, 1, 1);
                // The copy jumps to the destination column but keeps its height, so the visible
                // motion is a vertical fall.
                cardItem.transform.localPosition = new Vector3(cardPos.localPosition.x, cardItem.transform.localPosition.y, 0);
            }
            else
            {
                cardItem.gameObject.SetActive(true);
                cardItem.transform.localScale = new Vector3(0, 0, 0);
            }

            // The sequence targets the transform, so DOTween.Kill on that transform stops it
            // without OnComplete. SetUpdate(Normal, true) runs it on unscaled time. SetLink ties
            // it to the card's GameObject, playing again when that object is enabled.
            DOTween.Sequence().SetTarget(cardItem.transform).SetAutoKill(true).SetUpdate(UpdateType.Normal, true).SetLink(cardItem, LinkBehaviour.PlayOnEnable)
                .Append(cardItem.transform.DOLocalMove(new Vector3(cardPos.localPosition.x, _yEnd, 0), Mathf.Max(drop_time, 0.01f)))
                .Append(cardItem.transform.DOLocalMove(new Vector3(cardPos.localPosition.x, yStart, 0), Mathf.Max(ReboundTime, 0.01f)))
                .OnComplete(() =>
                {
                    // A reset after this tween started has already pooled the copy, so nothing
                    // more is done.
                    if (isResetCardList)
                    {
                        return;
                    }
                    actor.index = _index;
                    // Position taken before callback runs, so the removal below targets this
                    // slot's entry.
                    var listIndex = _openCardList.IndexOf(_index);

                    if (_currentCardList[_index] != null)
                    {
                        SetOpenCard(_index, targetPool, actor.CardInfoData, true);
                    }

                    // Pooled after SetOpenCard, so the slot shows the card before the copy
                    // disappears.
                    ReturnObject(cardItem.transform);

                    // Last pending sort: clears isPlaySortCard, runs callback, and recolours for
                    // an active selection.
                    if (_openCardList.Count == 1)
                    {
                        isPlaySortCard = false;
                        if (callback != null)
                        {
                            callback();
                        }

                        // 选中状态下新发的牌置灰
                        if (Singleton<GameData>.Inst.SelectCardIndex > -1)
                        {
                            targetPool.ResetCardColor();
                            // 设置选择牌信息
                            var cardPool = Utility.Singleton.MonoSingleton<GameNormal.GameNormalServiceLocator>.Inst.GetService<Utility.CanvasUserCardPool>();
                            cardPool.SetSameCardColor(Singleton<GameData>.Inst.SelectCardIndex, false);
                        }
                    }

                    // The range check keeps the removal in bounds if the list changed in the
                    // meantime.
                    if (listIndex >= 0 && listIndex < _openCardList.Count)
                    {
                        _openCardList.RemoveAt(listIndex);
                    }
                })
                .OnKill(() =>
                {
                })
                .Play();
        }

        private void SetOpenCard(int index, TargetCardPoolCharacter TargetPool, CardInfo card, bool isDrop = false)
        {
            // Every slot opening goes through here, so the debuff lock grey is applied to each
            // one.
            TargetPool.SetCard(index, card, isDrop);
            if (_isDebuffGrey)
            {
                TargetPool.SetSlideLockGray(index);
            }
        }

        public void SetDebuffGrey(bool active)
        {
            // Turning the debuff on greys every in-flight copy at once. Turning it off only stops
            // new greying; copies already grey stay that way until they land.
            _isDebuffGrey = active;
            if (!active || _cardAniActiveList == null)
            {
                return;
            }
            for (int i = 0; i < _cardAniActiveList.transform.childCount; i++)
            {
                var actor = _cardAniActiveList.transform.GetChild(i).GetComponent<CardActor>();
                if (actor == null)
                {
                    continue;
                }
                actor.SetGrayColor(true);
                actor.ClearCanUseHint();
            }
        }

        public void SetDroppingCardLock(int posID, bool grey)
        {
            // posID is compared with actor.index, the slot each copy belongs to.
            if (_cardAniActiveList == null)
            {
                return;
            }
            if (_isDebuffGrey)
            {
                // The debuff overrides the argument and forces grey.
                grey = true;
            }
            for (int i = 0; i < _cardAniActiveList.transform.childCount; i++)
            {
                var actor = _cardAniActiveList.transform.GetChild(i).GetComponent<CardActor>();
                if (actor == null || actor.index != posID)
                {
                    continue;
                }
                actor.SetGrayColor(grey);
                // Clearing grey does not bring a use hint back.
                if (grey)
                {
                    actor.ClearCanUseHint();
                }
            }
        }

        private GameObject GetObject()
        {
            // Kills leftover tweens on the reused transform, so an earlier animation can't move
            // the new copy.
            var cardItem = _cardItemPool.Spawn().gameObject;
            DOTween.Kill(cardItem.transform);
            return cardItem;
        }

        private void ReturnObject(Transform trans)
        {
            // Hides any linked select card actor, resets the CardActor and kills its tweens before
            // despawning, so a pooled copy carries no running animation.
            var target = trans.GetComponent<CardActor>();
            if (target != null && target.selectCardActor != null)
            {
                target.selectCardActor.Hide();
            }
            if (target != null)
            {
                target.Reset();
            }
            DOTween.Kill(trans);
            _cardItemPool.Despawn(target);
        }

        private void OnMovementComplete(Character character)
        {
            // Same clean-up as OnScaleComplete, for a copy driven by CharacterMovement.
            var entity = character.GetComponent<CharacterMovement>();
            entity?.ResetModule();
            entity?.OnComplete.RemoveAllListeners();
            ReturnObject(character.transform);
        }

        private void OnScaleComplete(Character character)
        {
            // Resets the CharacterScale and removes all its listeners before pooling, so a reused
            // copy starts with no listener left from its previous animation.
            var entity = character.GetComponent<CharacterScale>();
            entity?.ResetModule();
            entity?.OnComplete.RemoveAllListeners();
            ReturnObject(character.transform);
        }
    }
}
