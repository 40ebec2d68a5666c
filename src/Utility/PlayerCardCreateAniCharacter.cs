/*
 * Runs card-reveal animations for a target card pool using pooled CardActor copies, which animate
 * under a separate container and go back to the pool when done. Start must run first, because it
 * sets the spawn parent, builds the pool and finds the "cardCreateAni" container.
 * CreateNormalCardAni scales cards in place, PlayCreateCardAni drops them in from above, and
 * SortCardPool moves cards between slots. Each of these queues the slot indices it animates, and
 * each completion handler returns its card, fills the next queued slot on the
 * TargetCardPoolCharacter and runs the caller's callback after the last one. ResetCardList cancels
 * whatever is still in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;

namespace Utility
{
    public class PlayerCardCreateAniCharacter : CharacterModule
    {
        /// <summary>
        /// Lookup cache handed to Utilities.Select in Start when finding the animation container.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Parent for cards while they animate; ResetCardList empties it back into the pool.
        /// </summary>
        private GameObject _cardAniActiveList;
        /// <summary>
        /// Local y at which PlayCreateCardAni places each card before moving it to its slot.
        /// </summary>
        private float _startPosY = 760;

        /// <summary>
        /// Parent passed to the pool; Start falls back to this component's own transform when it is
        /// unset.
        /// </summary>
        public Transform ItemSpawnTarget;

        public GameObject CardItem; //CardActor Prefab
        private ObjectPool<CardActor> _cardItemPool;

        protected override void Start()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

            _cardItemPool =
                new ObjectPool<CardActor>(CardItem, 20, false, ItemSpawnTarget, "");

            _cardAniActiveList = Utilities.Select(RootTransformCache, transform, "cardCreateAni");
        }

        public void CreateNormalCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool,
            Action callback = null)
        {
            List<int> openCardList = new List<int>();
            // Identical lists mean there is nothing new to show, so the callback runs at once and
            // no card is spawned.
            if (cardList.SequenceEqual(originalList))
            {
                if (callback != null)
                {
                    callback();
                }
            }
            else
            {
                for (int i = 0; i < cardList.Count; i++)
                {
                    if (cardList[i] != null)
                    {
                        // && binds tighter than ||, so a card animates when the original list is
                        // empty or when its original slot was null. Example: original [A, null, C]
                        // and new [A, B, C] animate only index 1. A non-empty originalList must be
                        // at least as long as cardList.
                        if (originalList.Count != 0 && originalList[i] == null ||
                            originalList.Count == 0) //table null&&server数据
                        {
                            GameObject cardItem = GetObject();
                            cardItem.transform.SetParent(_cardAniActiveList.transform);
                            // The card appears directly over slot i and only scales, unlike
                            // PlayCreateCardAni, which drops it in from above.
                            cardItem.transform.localPosition = TargetPool.transform.GetChild((i)).localPosition;
                            cardItem.GetComponent<CardActor>().SetGrayColor(false);
                            cardItem.GetComponent<CardActor>().CardInfoData = cardList[i];
                            cardItem.GetComponent<CardActor>().isSelf = false;
                            cardItem.GetComponent<CardActor>().SetCardAttributes(cardList[i], false);
                            cardItem.GetComponent<CardActor>().DoScale();

                            // Indices are queued in spawn order, and handlers pop from the front,
                            // so each completion fills the oldest queued slot with the completing
                            // card's data.
                            openCardList.Add(i);
                            cardItem.GetComponent<CharacterScale>()?.OnComplete.AddListener((character) =>
                            {
                                OnScaleComplete(character);
                                int index = (openCardList[0]);
                                SetOpenCard(index, TargetPool.GetComponent<TargetCardPoolCharacter>(),
                                    cardItem.GetComponent<CardActor>().CardInfoData);
                                // This is checked before RemoveAt, so a count of 1 marks the last
                                // pending card and the callback runs once, after every queued slot
                                // has been filled.
                                if (openCardList.Count == 1)
                                {
                                    if (callback != null)
                                    {
                                        callback();
                                    }
                                }

                                openCardList.RemoveAt(0);
                            });
                        }
                    }
                }

                // No card needed animating, for example because every new entry was null or
                // already present, so the callback runs here instead of from a handler.
                if (openCardList.Count == 0 && callback != null)
                {
                    callback();
                }
            }
        }

        public void PlayCreateCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool,
            Action callback = null)
        {
            List<int> openCardList = new List<int>();
            if (cardList.SequenceEqual(originalList))
            {
                if (callback != null)
                {
                    callback();
                }
            }
            else
            {
                for (int i = 0; i < cardList.Count; i++)
                {
                    if (cardList[i] != null)
                    {
                        if (originalList.Count != 0 && originalList[i] == null ||
                            originalList.Count == 0) //table null&&server数据
                        {
                            GameObject cardItem = GetObject();
                            cardItem.transform.SetParent(_cardAniActiveList.transform);
                            // The start x comes from child i % 4 and y is fixed at _startPosY.
                            // Example: i = 6 gives 6 % 4 = 2, so the card starts above child 2's x
                            // and then moves to child 6.
                            switch (i % 4)
                            {
                                case 0:
                                    cardItem.transform.localPosition = new Vector3(
                                        TargetPool.transform.GetChild(0).localPosition.x, _startPosY, 0f);
                                    break;
                                case 1:
                                    cardItem.transform.localPosition = new Vector3(
                                        TargetPool.transform.GetChild(1).localPosition.x, _startPosY, 0f);
                                    break;
                                case 2:
                                    cardItem.transform.localPosition = new Vector3(
                                        TargetPool.transform.GetChild(2).localPosition.x, _startPosY, 0f);
                                    break;
                                case 3:
                                    cardItem.transform.localPosition = new Vector3(
                                        TargetPool.transform.GetChild(3).localPosition.x, _startPosY, 0f);
                                    break;
                            }

                            cardItem.GetComponent<CardActor>().SetGrayColor(false);
                            cardItem.GetComponent<CardActor>().CardInfoData = cardList[i];
                            cardItem.GetComponent<CardActor>().isSelf = false;
                            cardItem.GetComponent<CardActor>().SetCardAttributes(cardList[i], false);
                            // Moves from the start point just set to slot i; here the movement
                            // completion, not a scale completion, drives the handler below.
                            cardItem.GetComponent<CardActor>().DoMovement(cardItem.transform.localPosition,
                                TargetPool.transform.GetChild((i)).localPosition);
                            openCardList.Add(i);
                            cardItem.GetComponent<CharacterMovement>()?.OnComplete.AddListener((character) =>
                            {
                                // Uses the same first-in first-out slot pairing and last-card
                                // callback rule as CreateNormalCardAni.
                                OnMovementComplete(character);
                                int index = (openCardList[0]);
                                SetOpenCard(index, TargetPool.GetComponent<TargetCardPoolCharacter>(),
                                    cardItem.GetComponent<CardActor>().CardInfoData);
                                if (openCardList.Count == 1)
                                {
                                    if (callback != null)
                                    {
                                        callback();
                                    }
                                }

                                openCardList.RemoveAt(0);
                            });
                        }
                    }
                }

                if (openCardList.Count == 0 && callback != null)
                {
                    callback();
                }
            }
        }

        /// <summary>
        /// MoveCardList and isMoveCardList are read in parallel: entry i holds a PosID and the slot
        /// index the card animates away from.
        /// </summary>
        public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> cardList,
            GameObject
                TargetPool, Action callback = null)
        {
            List<int> openCardList = new List<int>();
            // An empty move list runs the callback here, and the loop below then does nothing.
            if (isMoveCardList.Count == 0) //目标牌库没有移动的牌
            {
                if (callback != null)
                {
                    callback();
                }
            }

            // Walks from the last entry down, closing each source slot before a card is animated
            // away from it.
            for (int i = isMoveCardList.Count - 1; i >= 0; i--)
            {
                TargetPool.GetComponent<TargetCardPoolCharacter>().CloseOneCard(isMoveCardList[i]);

                // The two halves differ only in the null test on cardList, so together they reduce
                // to isMoveCardList[i] != 0: slot 0 is closed but never animated. cardList is
                // still indexed with that value, so the value must be in range.
                if (isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] == null ||
                    isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] != null)
                {
                    // The destination is the cardList index whose card has the matching PosID;
                    // when there is no match, nothing is queued for this entry.
                    if (cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]) > -1)
                    {
                        var index = (cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]));

                        GameObject cardItem = GetObject();
                        cardItem.GetComponent<CardActor>().CardInfoData = cardList[index];
                        cardItem.transform.SetParent(_cardAniActiveList.transform);
                        cardItem.transform.localPosition = TargetPool.transform.GetChild((isMoveCardList[i])).localPosition;
                        cardItem.GetComponent<CardActor>().SetGrayColor(false);
                        cardItem.GetComponent<CardActor>().DoMovement(
                            TargetPool.transform.GetChild((isMoveCardList[i])).localPosition,
                            TargetPool.transform.GetChild(index).localPosition, true);
                        cardItem.GetComponent<CardActor>().isSelf = false;
                        cardItem.GetComponent<CardActor>().SetCardAttributes(cardList[index], false);
                        // The callback is reached only through a completion handler here, so if no
                        // entry queues a card, the callback is not invoked.
                        openCardList.Add(index);
                        cardItem.GetComponent<CharacterMovement>()?.OnComplete.AddListener((character) =>
                        {
                            OnMovementComplete(character);
                            int openIndex = (openCardList[0]);
                            SetOpenCard(openIndex, TargetPool.GetComponent<TargetCardPoolCharacter>(),
                                cardItem.GetComponent<CardActor>().CardInfoData);
                            if (openCardList.Count == 1)
                            {
                                if (callback != null)
                                {
                                    callback();
                                }
                            }

                            openCardList.RemoveAt(0);
                        });
                    }
                }
            }
        }

        public void ResetCardList()
        {
            int i = 0;
            // Stopping coroutines and clearing every handler keeps cancelled animations from later
            // filling slots or invoking a caller's callback.
            StopAllCoroutines();
            // i never changes, so each pass handles the current first child; the loop ends only
            // once despawning has left this container without children.
            while (_cardAniActiveList.transform.childCount > 0)
            {
                _cardAniActiveList.transform.GetChild(i).GetComponent<Character>().GetComponent<CharacterMovement>()
                    ?.ResetModule();
                _cardAniActiveList.transform.GetChild(i).GetComponent<Character>().GetComponent<CharacterScale>()
                    ?.ResetModule();
                _cardAniActiveList.transform.GetChild(i).GetComponent<Character>().GetComponent<CharacterMovement>()
                    ?.OnComplete.RemoveAllListeners();
                _cardAniActiveList.transform.GetChild(i).GetComponent<Character>().GetComponent<CharacterScale>()
                    ?.OnComplete.RemoveAllListeners();

                ReturnObject(_cardAniActiveList.transform.GetChild(0).GetComponent<Character>().transform);
            }
        }

        private void SetOpenCard(int index, TargetCardPoolCharacter TargetPool, CardInfo card)
        {
            TargetPool.SetCard(index, card, false);
        }

        private GameObject GetObject()
        {
            // Spawns with true and returns the GameObject, since callers reach several components
            // on it.
            return _cardItemPool.Spawn(true).gameObject;
        }

        private void ReturnObject(Transform trans)
        {
            var cardActor = trans.GetComponent<CardActor>();
            // Any attached selection actor is hidden first, so it is not left showing after the
            // card is pooled.
            if (cardActor!=null&&cardActor.selectCardActor!=null)
            {
                cardActor.selectCardActor.Hide();
            }

            _cardItemPool.Despawn(cardActor);
        }

        //让大卡牌动效的卡logic卡跟新后回收对象池
        private void OnMovementComplete(Character character)
        {
            // Reset and listener removal come before despawn, so a reused pooled card does not
            // carry this call's handler into its next animation.
            character.GetComponent<CharacterMovement>()?.ResetModule();
            character.GetComponent<CharacterMovement>()?.OnComplete.RemoveAllListeners();
            ReturnObject(character.transform);
        }


        private void OnScaleComplete(Character character)
        {
            // Applies the same cleanup to the scale-driven cards from CreateNormalCardAni.
            character.GetComponent<CharacterScale>()?.ResetModule();
            character.GetComponent<CharacterScale>()?.OnComplete.RemoveAllListeners();
            ReturnObject(character.transform);
        }
    }
}
