/*
 * Animates cards into a target card pool using pooled card objects. Start resolves the containers
 * and caches the local positions of the target pool's slots. Each play method spawns a card for
 * every new or moved slot, tints it against the selected card's attribute type, and starts a scale
 * or movement tween. Each tween's completion returns the card to the object pool and writes its
 * data into the target pool. When the last pending tween finishes the callback runs, and in the
 * create methods the select view is opened first. ResetCardList returns any cards still animating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;

namespace Utility
{
  public class CardCreateAniCharacter : CharacterModule
  {
    private GameObject _cardAniActiveList;
    private GameObject _selectCardPool;
    private SelectCardCharacter _selectCardCharacter;
    private GameObject _targetCardPool;
    /// <summary>
    /// Local positions of the target pool's children in child order; entry i is the resting spot of
    /// card slot i.
    /// </summary>
    private List<Vector3> _targetPoolCardPosList = new List<Vector3>();
    /// <summary>
    /// Local Y at which cards start before sliding down to their slot in PlayCreateCardAni.
    /// </summary>
    private float _startPosY = 760f;
    public Transform ItemSpawnTarget;
    public GameObject CardItem;
    /// <summary>
    /// Lookup cache handed to Utilities.Select when resolving the named containers.
    /// </summary>
    protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

    /// <summary>
    /// Spawned cards are parked under the animation container while they tween.
    /// </summary>
    private ObjectPool<CardActor> _cardItemPool;
    
    protected override void Start()
    {

      if (ItemSpawnTarget == null)
      {
        ItemSpawnTarget = transform;
      }
      // The pool is prefilled with 20 card instances parented to ItemSpawnTarget, which falls back
      // to this object's transform.
      _cardItemPool = new ObjectPool<CardActor>(CardItem, 20, false, ItemSpawnTarget, "");
      _cardAniActiveList = Utilities.Select(RootTransformCache, transform, "cardCreateAni");
      _selectCardPool = Utilities.Select(RootTransformCache, transform.parent, "selectCard");
      _selectCardCharacter = _selectCardPool != null ? _selectCardPool.GetComponent<SelectCardCharacter>() : null;
      _targetCardPool = Utilities.Select(RootTransformCache, transform.parent, "targetCardPool");
      _targetPoolCardPosList = new List<Vector3>();
      // Slot positions are read once here, so later changes to the target pool's children are not
      // seen; the methods below index this list by slot number and need it to hold at least as
      // many entries as cardList.
      for (int i = 0; i < _targetCardPool.transform.childCount; i++)
      {
        _targetPoolCardPosList.Add(_targetCardPool.transform.GetChild(i).localPosition);
      }
    }
    
    /// <summary>
    /// Pops a scale-in animation at every slot that holds a card now but held none before, or at
    /// every non-null slot when originalList is empty. A non-empty originalList is indexed by the
    /// same i, so it must be at least as long as cardList.
    /// </summary>
    public void CreateNormalCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool, Action callback = null)
    {
      var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>(); //目標位置
      var openCardList = new List<int>(); //每次等待的卡片下標
      // Identical lists leave nothing to animate, so the callback runs immediately.
      if (cardList.SequenceEqual(originalList))
      {
        callback?.Invoke();
        return;
      }

      // If the lists differ but no slot is new, no animation starts and the callback runs at
      // once after the loop.
      for (var i = 0; i < cardList.Count; i++)
      {
        if (cardList[i] == null)
        {
          continue;
        }

        if ((originalList.Count != 0 && originalList[i] == null) || originalList.Count == 0)
        {
          var card = GetObject();
          var actor = card.GetComponent<CardActor>();
          card.transform.SetParent(_cardAniActiveList.transform);
          card.transform.localPosition = _targetPoolCardPosList[i];
          actor.isSelf = true;
          actor.CardInfoData = cardList[i];
          actor.SetCardAttributes(cardList[i]);
          // A selected index above -1 means a card is chosen: cards of its attribute type stay in
          // colour and the rest are greyed; with no selection every card is in colour.
          if (GameData.Inst.SelectCardIndex > -1)
          {
            if (targetPool.GetSameCardAttributesType(GameData.Inst.SelectCardIndex) ==
                cardList[i].AttributesType)
            {
              actor.SetGrayColor(false);
            }
            else
            {
              actor.SetGrayColor(true);
            }
          }
          else
          {
            actor.SetGrayColor(false);
          }

          actor.DoScale();
          // Indices are queued in spawn order and each completion consumes the front entry, so the
          // Nth completion writes into the Nth queued slot.
          openCardList.Add(i);
          card.GetComponent<CharacterScale>()?.OnComplete.AddListener(character =>
          {
            OnScaleComplete(character);
            var index = openCardList[0];
            SetOpenCard(index, targetPool, actor.CardInfoData);
            // A count of 1 marks the last pending animation: the select view opens for the whole
            // list, then the callback runs, and only after it are the pool's colours refreshed for
            // the selection.
            if (openCardList.Count == 1)
            {
              _selectCardCharacter.OpenSelectStatus(cardList);
              if (callback != null)
              {
                callback.Invoke();

                if (GameData.Inst.SelectCardIndex > -1)
                {
                  targetPool.ResetCardColor();
                  targetPool.SetSameCardColor(GameData.Inst.SelectCardIndex);
                }
                
              }
            }

            // Removed after the count check above so the last completion still sees one entry.
            openCardList.RemoveAt(0);
          });
          
        }
      }

      if (openCardList.Count == 0)
      {
        callback?.Invoke();
      }
    }

    /// <summary>
    /// Same flow as CreateNormalCardAni, but each new card slides from the top of its column to its
    /// slot instead of scaling in, and non-matching cards get ResetColor rather than grey.
    /// </summary>
    public void PlayCreateCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool, Action callback = null)
    {
      var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>(); //目標位置
      var openCardList = new List<int>(); //每次等待的卡片下標
      if (cardList.SequenceEqual(originalList))
      {
        callback?.Invoke();
        return;
      }
      
      for (var i = 0; i < cardList.Count; i++)
      {
        if (cardList[i] == null)
        {
          continue;
        }

        if ((originalList.Count != 0 && originalList[i] == null) || originalList.Count == 0)
        {
          var card = GetObject();
          var actor = card.GetComponent<CardActor>();
          card.transform.SetParent(_cardAniActiveList.transform);
          // Column is i % 4, taking x from one of the first four slots: i = 6 gives column 2, so
          // the card starts at slot 2's x and y 760, then moves to slot 6. The target pool needs
          // at least four children.
          switch (i % 4)
          {
            case 0:
              card.transform.localPosition = new Vector3(_targetPoolCardPosList[0].x, _startPosY, 0);
              break;
            case 1:
              card.transform.localPosition = new Vector3(_targetPoolCardPosList[1].x, _startPosY, 0);
              break;
            case 2:
              card.transform.localPosition = new Vector3(_targetPoolCardPosList[2].x, _startPosY, 0);
              break;
            case 3:
              card.transform.localPosition = new Vector3(_targetPoolCardPosList[3].x, _startPosY, 0);
              break;
          }
          actor.isSelf = true;
          actor.CardInfoData = cardList[i];
          actor.SetCardAttributes(cardList[i]);
          if (GameData.Inst.SelectCardIndex > -1)
          {
            if (targetPool.GetSameCardAttributesType(GameData.Inst.SelectCardIndex) ==
                cardList[i].AttributesType)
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
          actor.DoMovement(card.transform.localPosition, _targetPoolCardPosList[i]);
          openCardList.Add(i);
          card.GetComponent<CharacterMovement>()?.OnComplete.AddListener(character =>
          {
            OnMovementComplete(character);
            var index = openCardList[0];
            SetOpenCard(index, targetPool, actor.CardInfoData);
            if (openCardList.Count == 1)
            {
              _selectCardCharacter.OpenSelectStatus(cardList);
              if (callback != null)
              {
                callback.Invoke();

                if (GameData.Inst.SelectCardIndex > -1)
                {
                  targetPool.ResetCardColor();
                  targetPool.SetSameCardColor(GameData.Inst.SelectCardIndex);
                }
              }
            }

            openCardList.RemoveAt(0);
          });
          
        }
      }

      if (openCardList.Count == 0)
      {
        callback?.Invoke();
      }
    }

    /// <summary>
    /// Replays cards shifting between slots. For each moved slot, last to first, the target pool
    /// closes that slot, and a card whose PosID matches the parallel MoveCardList entry slides from
    /// the old slot to the position of its index in cardList. MoveCardList must be at least as long
    /// as isMoveCardList.
    /// </summary>
    public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> cardList, GameObject TargetPool, Action callback = null)
    {
      var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
      var openCardList = new List<int>(); //每次等待的卡片下標
      if (isMoveCardList.Count == 0)
      {
        callback?.Invoke();
        return;
      }

      var index = isMoveCardList.Count - 1;
      while (index >= 0)
      {
        targetPool.CloseOneCard(isMoveCardList[index]);
        // Both branches together reduce to the slot not being 0, so slot 0 is closed but never
        // animated. If no entry queues a movement, the callback is not called from here.
        if ((isMoveCardList[index] != 0 && cardList[isMoveCardList[index]] == null) ||
            (isMoveCardList[index] != 0 && cardList[isMoveCardList[index]] != null))
        {
          // The matching card is searched by PosID, not by position; a miss skips the animation
          // for this entry.
          if (cardList.FindIndex(data => data != null && data.PosID == MoveCardList[index]) > -1)
          {
            var findIndex = cardList.FindIndex(data => data != null && data.PosID == MoveCardList[index]);
            var card = GetObject();
            var actor = card.GetComponent<CardActor>();
            actor.isSelf = true;
            actor.CardInfoData = cardList[findIndex];
            card.transform.SetParent(_cardAniActiveList.transform);
            card.transform.localPosition = _targetPoolCardPosList[isMoveCardList[index]];
            actor.SetCardAttributes(cardList[findIndex]);
            if (GameData.Inst.SelectCardIndex > -1)
            {
              if (targetPool.GetSameCardAttributesType(GameData.Inst.SelectCardIndex) ==
                  cardList[findIndex].AttributesType)
              {
                actor.SetGrayColor(false);
              }
              else
              {
                actor.SetGrayColor(true);
              }
            }
            else
            {
              actor.SetGrayColor(false);
            }
            // The destination is read from the live TargetPool child at findIndex, not from the
            // cached slot positions.
            actor.DoMovement(_targetPoolCardPosList[isMoveCardList[index]],
              TargetPool.transform.GetChild(findIndex).localPosition, true);
            // findIndex is queued so completions write into each card's new index in first-in,
            // first-out order.
            openCardList.Add(findIndex);
            card.GetComponent<CharacterMovement>()?.OnComplete.AddListener(character =>
            {
              OnMovementComplete(character);
              var cardListIndex = openCardList[0];
              SetOpenCard(cardListIndex, targetPool, actor.CardInfoData);
              // Unlike the create methods, the select view is not opened here.
              if (openCardList.Count == 1 && callback != null)
              {
                callback.Invoke();
                if (GameData.Inst.SelectCardIndex > -1)
                {
                  targetPool.ResetCardColor();
                  targetPool.SetSameCardColor(GameData.Inst.SelectCardIndex);
                }
              }

              openCardList.RemoveAt(0);
            });
          }
        }
        index--;
      }
    }

    /// <summary>
    /// Returns every card still under the animation container to the pool, clearing tween state and
    /// listeners so reused cards do not fire stale callbacks.
    /// </summary>
    public void ResetCardList()
    {
      var count = 0;
      // count stays 0, so the first child is taken each time; the loop ends only because each
      // ReturnObject moves the card out of the container.
      while (_cardAniActiveList.transform.childCount > 0)
      {
        var line = _cardAniActiveList.transform.GetChild(count);
        var movement = line.GetComponent<CharacterMovement>();
        var scale = line.GetComponent<CharacterScale>();
        movement?.ResetModule();
        scale?.ResetModule();
        movement?.OnComplete.RemoveAllListeners();
        scale?.OnComplete.RemoveAllListeners();
        ReturnObject(line);
      }
    }

    private void SetOpenCard(int index, TargetCardPoolCharacter TargetPool, CardInfo card)
    {
      TargetPool.SetCard(index, card, false);
    }


    /// <summary>
    /// Callers reparent and position the spawned card themselves.
    /// </summary>
    private GameObject GetObject()
    {
      return _cardItemPool.Spawn(true).gameObject;
    }

    private void ReturnObject(Transform trans)
    {
      var actor = trans.GetComponent<CardActor>();
      _cardItemPool.Despawn(actor);
    }

    /// <summary>
    /// Clears the movement tween and its listeners before the card goes back to the pool, so its
    /// next use starts clean.
    /// </summary>
    private void OnMovementComplete(Character character)
    {
      var movement = character.GetComponent<CharacterMovement>();
      movement?.ResetModule();
      movement?.OnComplete.RemoveAllListeners();
      ReturnObject(character.transform);
    }
    /// <summary>
    /// Scale counterpart of OnMovementComplete.
    /// </summary>
    private void OnScaleComplete(Character character)
    {
      var scale = character.GetComponent<CharacterScale>();
      scale?.ResetModule();
      scale?.OnComplete.RemoveAllListeners();
      ReturnObject(character.transform);
    }
  }
}
