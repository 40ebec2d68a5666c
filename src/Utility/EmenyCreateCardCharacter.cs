/*
 * Plays the enemy-side card animations on a grid of card slots. Temporary cards come from a pool
 * and are parented under a container. They are animated by scaling or by a DOTween drop and
 * rebound, and when they finish they go back to the pool while the real slot on a
 * TargetCardPoolCharacter is filled with SetCard or cleared with CloseOneCard. ChangeNormalCardAni
 * and CreateNormalCardAni scale cards in place, PlayCreateCardAni drops new cards in from above,
 * and SortCardPool moves cards between slots through SetSortCard. Every entry point stores its
 * card list in the shared _currentCardList, and the completion handlers of earlier animations read
 * that field, so a newer list decides whether a card still in flight is placed or its slot is
 * closed. ResetCardList and FinishAllCardAni cut running animations short, and four hide-layer
 * flags decide whether each group of four PosIDs is shown when a card is set up.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Utility.Other;

namespace Utility
{
 public class EmenyCreateCardCharacter : CharacterModule
	{ 
		/// <summary>
		/// Handed to Select in Start, together with this transform and the name cardCreateAni, to
		/// obtain _cardAniActiveList.
		/// </summary>
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
		/// <summary>
		/// Container that every temporary animating card is parented under; SortCardPool,
		/// ResetCardList and FinishAllCardAni walk its children to find cards still in flight.
		/// </summary>
		private GameObject _cardAniActiveList;

		[Header("載入時，卡片掉落的時間")] public Transform ItemSpawnTarget;
		public GameObject   CardItem;
		public float        DropTime;
		public float        DropMoveCount;
		/// <summary>
		/// Set while PlayCreateCardAni drops run; SortCardPool checks this and
		/// isPlaySkillCreateCard to decide whether a moving card may replace one that is still
		/// being created.
		/// </summary>
		private bool isPlayCreateCard;
		private bool isPlaySkillCreateCard;
		private bool isPlaySortCard;
		/// <summary>
		/// Set by ResetCardList so that sort animations completing afterwards skip their slot
		/// update; cleared again by the next ChangeNormalCardAni, CreateNormalCardAni,
		/// PlayCreateCardAni or SortCardPool call.
		/// </summary>
		private bool isResetCardList;

		/// <summary>
		/// Duration of the upward rebound after a drop. SetSortCard overwrites it from GameData on
		/// each call, so later PlayCreateCardAni drops use whatever value the last sort left.
		/// </summary>
		private float ReboundTime       = 0.15f;
		/// <summary>
		/// Drop time for sort moves, used unless the move replaces a card that is still being
		/// created.
		/// </summary>
		private float selectDropTime    = 0.5f;

		/// <summary>
		/// Drops land this far below the slot's y and then rebound up to it; for example, a slot at
		/// y 100 gives a drop to 85 and a rebound to 100.
		/// </summary>
		private float exceedY = 15f; //判斷移動幾秒時，額外超過的距離
		
		private List<CardInfo> _currentCardList    = new List<CardInfo>();
		/// <summary>
		/// Local y from which PlayCreateCardAni starts each dropping card.
		/// </summary>
		private float _startPosY = 760f;
		
		/// <summary>
		/// Destination slots of sort moves still running: SetSortCard adds to it, each completion
		/// removes its entry, and the callback fires when only one entry is left at completion.
		/// </summary>
		private List<int> _openCardList    = new List<int>();

		private CancellationTokenSource cts = new CancellationTokenSource();

		private ObjectPool<CardActor> _cardItemPool;

		/// <summary>
		/// One flag per group of four PosIDs (0–3, 4–7, 8–11, 12–15). CheckHide reads them only
		/// when a card is set up, so changing a flag does not affect cards already animating.
		/// </summary>
		private bool _hideLayer0;
		private bool _hideLayer1;
		private bool _hideLayer2;
		private bool _hideLayer3;

		protected override void Start()
		{
			if (ItemSpawnTarget == null)
			{
				ItemSpawnTarget = transform;
			}

			// Must run before any animation call, because GetObject and ReturnObject use this pool
			// and every method parents cards under _cardAniActiveList.
			_cardItemPool    = new ObjectPool<CardActor>(CardItem, 20, false, ItemSpawnTarget);
			_cardAniActiveList = RootTransformCache.Select(transform, "cardCreateAni");
		}

		public void HideAll()
		{
			this.SetHideLayer(0);
			this.SetHideLayer(1);
			this.SetHideLayer(2);
			this.SetHideLayer(3);
		}

		/// <summary>
		/// Indices outside 0 to 3 are ignored.
		/// </summary>
		public void SetHideLayer(int index)
		{
			switch(index)
			{
				case 0:
					_hideLayer0 = true;
					break;
				case 1:
					_hideLayer1 = true;
					break;
				case 2:
					_hideLayer2 = true;
					break;
				case 3:
					_hideLayer3 = true;
					break;
			}
		}

		public void ShowAll()
		{
			this.SetShowLayer(0);
			this.SetShowLayer(1);
			this.SetShowLayer(2);
			this.SetShowLayer(3);
		}

		/// <summary>
		/// Reverse of SetHideLayer, with the same 0 to 3 range.
		/// </summary>
		public void SetShowLayer(int index)
		{
			switch(index)
			{
				case 0:
					_hideLayer0 = false;
					break;
				case 1:
					_hideLayer1 = false;
					break;
				case 2:
					_hideLayer2 = false;
					break;
				case 3:
					_hideLayer3 = false;
					break;
			}
		}

		#region Public

		/// <summary>
		/// Replaces the cards on the slots listed in changeCardIdxList. Each such slot that holds a
		/// card is closed, a pooled card carrying the new data is placed over it and scaled with
		/// DoScale, and when its CharacterScale reports completion the temporary card returns to
		/// the pool and the slot is set from actor.CardInfoData. With an empty index list and a
		/// callback, the callback runs at once.
		/// </summary>
		public void ChangeNormalCardAni(List<CardInfo> cardList, GameObject TargetPool, List<int> changeCardIdxList, System.Action callback = null)
		{
			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			this._currentCardList = cardList;
			this.isResetCardList = false;
			this.isPlaySkillCreateCard = true;
			var openCardList = new List<int>();
			if (changeCardIdxList.Count == 0 && callback != null)
			{
				this.isPlaySkillCreateCard = false;
				callback();
				return;
			}
			for (var i = 0; i < cardList.Count; i++)
			{
				if (cardList[i] != null && changeCardIdxList.Count > 0 && changeCardIdxList.Contains(i))
				{
					targetPool.CloseOneCard(i);
					var cardItem = GetObject();
					var actor    = cardItem.GetComponent<CardActor>();
					var scale    = cardItem.GetComponent<CharacterScale>();

					// The slot's local position is copied as is, so the card appears over the slot
					// only while the container and TargetPool's children share one coordinate
					// space.
					cardItem.transform.SetParent(_cardAniActiveList.transform);
					cardItem.transform.localPosition  = TargetPool.transform.GetChild(i).localPosition;

					actor.SetGrayColor(false);
					actor.CardInfoData = cardList[i];
					actor.isSelf       = false;
					actor.SetCardAttributes(cardList[i], false);
					actor.index = i;

					// Applies the hide flag for the card's PosID group.
					CheckHide(cardList[i].PosID, actor);

					if(this._currentCardList[i] != null)
					{
						actor.DoScale();
						openCardList.Add(i);
					}
					else
					{
						cardItem.transform.localScale = new Vector3(0, 0, 0);
					}
					var openIndex = i;
					//將卡片移動至就定位置或是隱藏起來
					if (scale == null) continue;

					// The listener closes over openIndex and this call's openCardList;
					// OnScaleComplete removes all listeners, so a reused pooled card does not run
					// it again.
					scale.OnComplete.AddListener((character) =>
					{
						OnScaleComplete(character);
						var _openIndex = openIndex;
						if (_currentCardList[_openIndex] != null)
						{
							SetOpenCard(_openIndex, targetPool, actor.CardInfoData);
						}

						// The count is checked before this index is removed, so a count of 1 means
						// this is the last pending card. For example, with slots 2 and 5, the
						// first completion leaves one entry and the second runs the callback.
						if (openCardList.Count == 1)
						{
							this.isPlaySkillCreateCard = false;
							if (callback != null)
							{
								callback();
							}
						}
						openCardList.Remove(_openIndex);
					});
				}
			}
		}
		
		
		/// <summary>
		/// Scales in cards only on slots that are filled in cardList but empty in originalList, or
		/// on every filled slot when originalList is empty. Lists that match element by element end
		/// the call at once. A non-empty originalList is indexed with cardList's indices, so it
		/// must be at least as long.
		/// </summary>
		public void CreateNormalCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool, System.Action callback = null)
		{
			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			this._currentCardList = cardList;
			this.isResetCardList = false;
			this.isPlaySkillCreateCard = true;
			var openCardList = new List<int>();
			if (cardList.SequenceEqual(originalList))
			{
				if (callback != null)
				{
					this.isPlaySkillCreateCard = false;
					callback();
				}
				return;
			}
			for (var i = 0; i < cardList.Count; i++)
			{
				if(cardList[i] == null)
					continue;
				if(originalList.Count != 0 && originalList[i] != null)
					continue;
				var cardItem = GetObject();
				var actor    = cardItem.GetComponent<CardActor>();
				var scale    = cardItem.GetComponent<CharacterScale>();

				cardItem.transform.SetParent(_cardAniActiveList.transform);
				cardItem.transform.localPosition  = TargetPool.transform.GetChild(i).localPosition;

				actor.SetGrayColor(false);
				actor.CardInfoData = cardList[i];
				actor.isSelf       = false;
				actor.SetCardAttributes(cardList[i], false);
				actor.index = i;

				CheckHide(cardList[i].PosID, actor);

				if(this._currentCardList[i] != null)
				{
					actor.DoScale();
					openCardList.Add(i);
				}
				else
				{
					cardItem.transform.localScale = new Vector3(0, 0, 0);
				}
				var openIndex = i;
				//將卡片移動至就定位置或是隱藏起來
				if (scale == null) continue;

				scale.OnComplete.AddListener((character) =>
				{
					OnScaleComplete(character);
					var _openIndex = openIndex;
					if (_currentCardList[_openIndex] != null)
					{
						SetOpenCard(_openIndex, targetPool, actor.CardInfoData);
					}

					if (openCardList.Count == 1)
					{
						this.isPlaySkillCreateCard = false;
						if (callback != null)
						{
							callback();
						}
					}
					openCardList.Remove(_openIndex);
				});
			}

			// No card was started, so nothing else would run the callback.
			if (openCardList.Count == 0)
			{
				this.isPlaySkillCreateCard = false;
				callback?.Invoke();
			}
		}

		/// <summary>
		/// 開始卡片創建動作
		/// </summary>
		/// <param name="cardList"></param>
		/// <param name="TargetPool">卡片的目標位置</param>
		/// <param name="callback"></param>
		public void PlayCreateCardAni(List<CardInfo> cardList, List<CardInfo> originalList, GameObject TargetPool, System.Action callback = null)
		{
			// Drops each card that is new relative to originalList (or every card when
			// originalList is empty). The card falls from _startPosY to exceedY below its slot
			// over dropDuration[0], at least 0.01 s, then rebounds to the slot over ReboundTime.
			// On landing the pooled card is returned and the slot is set, or closed if the shared
			// list has since emptied it.
			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			this._currentCardList = cardList;
			this.isResetCardList  = false;
			var openCardList = new List<int>();
			bool same     = cardList.SequenceEqual(originalList);
			isPlayCreateCard = true;
			if (same)
			{
				if (callback != null)
				{
					isPlayCreateCard = false;
					callback();
				}
				return;
			}

			cts = new CancellationTokenSource();
			for (var i = 0; i < cardList.Count; i++)
			{
				if (cardList[i] != null && ((originalList.Count != 0 && originalList[i] == null) || originalList.Count == 0))
				{
					var cardItem = GetObject();
					var actor    = cardItem.GetComponent<CardActor>();
					var scale    = cardItem.GetComponent<CharacterScale>();

					//在播放移動動畫，直接丟進來的話要先殺掉movement tweener
					DOTween.Kill(cardItem.transform);
					cardItem.transform.SetParent(_cardAniActiveList.transform);

					// The start x comes from one of the first four slots, chosen by i % 4, while
					// the landing y uses slot i. For example, i = 6 starts at slot 2's x and y 760
					// and falls to slot 6's y minus 15; the x never changes during the drop.
					switch (i % 4)
					{
						case 0:
							cardItem.transform.localPosition = new Vector2( TargetPool.transform.GetChild(0).localPosition.x, _startPosY);
							break;
						case 1:
							cardItem.transform.localPosition = new Vector2(TargetPool.transform.GetChild(1).localPosition.x, _startPosY);
							break;
						case 2:
							cardItem.transform.localPosition = new Vector2(TargetPool.transform.GetChild(2).localPosition.x, _startPosY);
							break;
						case 3:
							cardItem.transform.localPosition = new Vector2(TargetPool.transform.GetChild(3).localPosition.x, _startPosY);
							break;
					}

					actor.SetGrayColor(false);
					actor.CardInfoData = cardList[i];
					actor.isSelf       = false;
					actor.SetCardAttributes(cardList[i], false);
					cardItem.gameObject.SetActive(true);
					cardItem.transform.localScale = new Vector3(1f,1f,1f);
					
					CheckHide(cardList[i].PosID, actor);
					float dropTime = Mathf.Max(Mathf.Max(GameData.Inst.dropDuration[0], 0.01f), 0.01f);

					actor.index = i;
					openCardList.Add(i);

					var index   = i;
					var locPosY = TargetPool.transform.GetChild(index).localPosition.y;
					var endY    = locPosY - exceedY;
					var endY2   = TargetPool.transform.GetChild(index).localPosition.y;
					if (_currentCardList[actor.index] != null)
					{
						cardItem.transform.DOLocalMoveY(endY, dropTime).OnComplete(() =>
						{
							try
							{
								// Re-read after the fall because a later call may have replaced
								// _currentCardList meanwhile; if this slot is now empty the card
								// is returned and the slot closed instead of rebounding.
								if (_currentCardList[actor.index] != null)
								{
									cardItem.transform.DOLocalMoveY(endY2, ReboundTime).OnComplete(() =>
									{
										try
										{
											var _index = actor.index;
											DOTween.Kill(cardItem.transform);
											ReturnObject(cardItem.transform);
											if (_currentCardList[_index] != null)
											{
												SetOpenCard(_index, targetPool, actor.CardInfoData);
											}
											else
											{
												targetPool.CloseOneCard(_index);
											}

											// Same last-pending check as the scale handlers: the
											// count is read before this index is removed.
											if (openCardList.Count == 1)
											{
												if (callback != null)
												{
													callback();
												}
												this.isPlayCreateCard = false;
											}

											openCardList.Remove(actor.index);
										}
										catch (System.Exception e)
										{
											// Errors are logged here instead of leaving the tween
											// callback.
											Debug.LogException(e);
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
									if (openCardList.Count == 1)
									{
										callback?.Invoke();
									}
									openCardList.Remove(actor.index);
								}
							}
							catch (System.Exception e)
							{
								Debug.LogException(e);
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

			// No card was dropped, so the callback runs here.
			if (openCardList.Count == 0)
			{
				isPlayCreateCard = false;
				callback?.Invoke();
			}
		}
		
		/// <summary>
		/// 整理卡片
		/// </summary>
		/// <param name="MoveCardList">卡片移動的posID</param>
		/// <param name="isMoveCardList">卡片要移動到的index</param>
		/// <param name="cardList">遊戲現在有的卡片資訊</param>
		/// <param name="TargetPool">卡片所在的pool</param>
		/// <param name="callback"></param>
		public void SortCardPool(List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> cardList, GameObject TargetPool,
		                         System.Action callback = null)
		{
			// Each entry i pairs a PosID in MoveCardList with a start slot in isMoveCardList, and
			// the position of that PosID in cardList gives the destination. Example: MoveCardList
			// [7], isMoveCardList [5], and PosID 7 now at index 2. Slot 5 is closed, a pooled card
			// starts over slot 5, and SetSortCard moves it to slot 2, where it is set on landing.
			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			this._currentCardList = cardList;
			this.isResetCardList  = false;

			_openCardList = new List<int>();
			this.isPlaySortCard = true;
			// With no moves, the only cards removed are those still animating toward a slot that
			// is now empty, and their slots are closed.
			if (isMoveCardList.Count == 0)
			{
				// Iterates backward so that returning a child does not shift the indices still to
				// visit.
				for (var i = _cardAniActiveList.transform.childCount - 1; i >= 0; i--)
				{
					var child = _cardAniActiveList.transform.GetChild(i);
					var actor = child.GetComponent<CardActor>();
					if (_currentCardList[actor.index] == null)
					{
						targetPool.CloseOneCard(actor.index);
						DOTween.Kill(child);
						var movement = child.GetComponent<CharacterScale>();
						movement?.ResetModule();
						movement?.OnComplete.RemoveAllListeners();

						ReturnObject(child);
					}
				}

				if (callback != null)
				{
					this.isPlaySortCard = false;
					callback();
				}
				return;
			}
			// While create animations may be running, a card still flying to the start slot is
			// swapped for a fresh one at its current position, so the move continues from where
			// that card is.
			if (isPlayCreateCard || isPlaySkillCreateCard)
			{
				//原本可以動的卡
				for (var i = isMoveCardList.Count - 1; i >= 0; i--)
				{
					// Both halves reduce to the start slot not being 0, so an entry whose start
					// slot is 0 is not animated.
					if ((isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] == null)
					    || (isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] != null))
					{
						// Entries whose PosID is no longer in cardList are skipped.
						if (cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]) > -1)
						{
							var isCardCreating = false;
							for (var j = _cardAniActiveList.transform.childCount - 1; j >= 0; j--)
							{
								var index = cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]);
								var child = _cardAniActiveList.transform.GetChild(j);
								var actor = child.GetComponent<CardActor>();
								// Only the first in-flight card with this slot index is replaced;
								// the search then stops.
								if (actor.index == isMoveCardList[i])
								{
									targetPool.CloseOneCard(isMoveCardList[i]);
									isCardCreating = true;
									DOTween.Kill(child);
									var movement = child.GetComponent<CharacterScale>();
									movement?.ResetModule();
									movement?.OnComplete.RemoveAllListeners();

									var childLocalPosition = child.localPosition;
									ReturnObject(child);
									var cardItem = GetObject();
									var _actor   = cardItem.GetComponent<CardActor>();

									DOTween.Kill(cardItem.transform);
									cardItem.transform.SetParent(_cardAniActiveList.transform);
									cardItem.transform.localPosition = childLocalPosition;
									CheckHide(cardList[index].PosID, _actor);
									// Passing true makes SetSortCard use the create drop
									// durations.
									SetSortCard(cardItem, index, i, MoveCardList, isMoveCardList, cardList, TargetPool, isCardCreating, callback);
									break;
								}
							}

							// No card was flying to the start slot, so the move starts from the
							// slot itself.
							if (!isCardCreating)
							{
								targetPool.CloseOneCard(isMoveCardList[i]);
								var index    = cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]);
								var cardItem = GetObject();
								var actor = cardItem.GetComponent<CardActor>();

								DOTween.Kill(cardItem.transform);
								cardItem.transform.SetParent(_cardAniActiveList.transform);
								cardItem.transform.localPosition = TargetPool.transform.GetChild(isMoveCardList[i]).localPosition;
								CheckHide(cardList[index].PosID, actor);
								SetSortCard(cardItem, index, i, MoveCardList, isMoveCardList, cardList, TargetPool, false, callback);
							}
						}
					}
				}
			}
			else
			{
				//目前要播放重置卡片動畫
				for (var i = isMoveCardList.Count - 1; i >= 0; i--)
				{
					// The start slot is closed for every entry, including ones the checks below
					// filter out.
					targetPool.CloseOneCard(isMoveCardList[i]);
					if ((isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] == null)
					    || (isMoveCardList[i] != 0 && cardList[isMoveCardList[i]] != null))
					{
						if (cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]) > -1)
						{
							var index    = cardList.FindIndex(data => data != null && data.PosID == MoveCardList[i]);
							var cardItem = GetObject();
							var actor    = cardItem.GetComponent<CardActor>();
							
							DOTween.Kill(cardItem.transform);
							cardItem.transform.SetParent(_cardAniActiveList.transform);
							cardItem.transform.localPosition = TargetPool.transform.GetChild(isMoveCardList[i]).localPosition;
							CheckHide(cardList[index].PosID, actor);
							SetSortCard(cardItem, index, i, MoveCardList, isMoveCardList, cardList, TargetPool, false, callback);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ends every animation at once: clears the play flags, stops coroutines, kills tweens and
		/// returns every card under the container to the pool, without filling or closing any slot.
		/// isResetCardList stays set, so sort completions that still arrive do nothing.
		/// </summary>
		public void ResetCardList()
		{
			int index = 0;
			isPlaySortCard = false;
			isPlayCreateCard = false;
			isResetCardList = true;
			isPlaySkillCreateCard = false;

			StopAllCoroutines();

			_openCardList = new List<int>();
			// index stays 0, so the loop ends only because ReturnObject takes each child out of
			// the container; otherwise childCount would never drop.
			while(_cardAniActiveList.transform.childCount > 0)
			{
				var child = this._cardAniActiveList.transform.GetChild(index);
				DOTween.Kill(child);
				var movement = child.GetComponent<CharacterScale>();
				movement?.ResetModule();
				movement?.OnComplete.RemoveAllListeners();
				ReturnObject(child);
			}
		}

		/// <summary>
		/// Does nothing unless cards are still animating. After ResetCardList it sets every slot
		/// directly from cardList, which must have exactly 16 entries, matching the PosID range
		/// CheckHide covers.
		/// </summary>
		public void FinishAllCardAni(List<CardInfo> cardList, GameObject TargetPool)
		{
			if (_cardAniActiveList.transform.childCount == 0)
			{
				return;
			}

			ResetCardList();

			if (cardList == null || cardList.Count != 16)
			{
				return;
			}

			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			for (var i = 0; i < cardList.Count; i++)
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

		#endregion

		#region Private

		/// <summary>
		/// Every slot fill in this class goes through here, always passing false as SetCard's third
		/// argument.
		/// </summary>
		private void SetOpenCard(int index, TargetCardPoolCharacter TargetPool, CardInfo card)
		{
			TargetPool.SetCard(index, card, false);
		}

		/// <summary>
		/// Kills tweens left on a reused pooled transform, so an old move or sequence cannot keep
		/// driving the new card.
		/// </summary>
		private GameObject GetObject()
		{
			var data = _cardItemPool.Spawn().gameObject;
			DOTween.Kill(data.transform);
			return data;
		}

		/// <summary>
		/// Hides the card's selection overlay before despawning, so it is not carried over when the
		/// pooled card is reused.
		/// </summary>
		private void ReturnObject(Transform trans)
		{
			var actor = trans.GetComponent<CardActor>();
			if (actor != null && actor.selectCardActor != null)
			{
				actor.selectCardActor.Hide();
			}

			DOTween.Kill(trans);
			_cardItemPool.Despawn(actor);
		}

		private void OnMovementComplete(Character character)
		{
			var movement = character.GetComponent<CharacterMovement>();
			movement?.ResetModule();
			movement?.OnComplete.RemoveAllListeners();
			ReturnObject(character.transform);
		}

		/// <summary>
		/// Completion step for CharacterScale: resets the scale module and drops all its listeners
		/// before returning the card, so a reused card does not run the previous call's handler.
		/// </summary>
		private void OnScaleComplete(Character character)
		{
			var movement = character.GetComponent<CharacterScale>();
			movement?.ResetModule();
			movement?.OnComplete.RemoveAllListeners();
			ReturnObject(character.transform);
		}

		/// <summary>
		/// Puts the destination card's data on a pooled card, which keeps the start slot as
		/// actor.index while it moves. It then animates the card to the destination column, to
		/// exceedY below the destination slot, and up to the slot. Drop and rebound use 0.5 s and
		/// selectDoneDropTime[1], or dropDuration[0] and [1] when replacing a card still being
		/// created, each at least 0.01 s.
		/// </summary>
		private async void SetSortCard(GameObject cardItem, int currentIndex, int index, List<int> MoveCardList, List<int> isMoveCardList, List<CardInfo> cardList, GameObject TargetPool, bool isCardCreating = false, System.Action callback = null)
		{
			var actor = cardItem.GetComponent<CardActor>();
			var targetPool = TargetPool.GetComponent<TargetCardPoolCharacter>();
			actor.index        = isMoveCardList[index];
			actor.isSelf       = false;
			actor.CardInfoData = cardList[currentIndex];
			actor.SetCardAttributes(cardList[currentIndex], false);
			actor.SetGrayColor(false);
			var dropTime = selectDropTime;
			ReboundTime = GameData.Inst.selectDoneDropTime[1];
			if (isCardCreating)
			{
				dropTime = Mathf.Max(GameData.Inst.dropDuration[0], 0.01f);
				ReboundTime = Mathf.Max(GameData.Inst.dropDuration[1], 0.01f);
			}

			// _openCardList is keyed by destination slot, so two moves to one slot count only
			// once.
			if (!_openCardList.Contains((currentIndex)))
			{
				_openCardList.Add(currentIndex);
			}

			var dropTime2 = Mathf.Max(dropTime, 0.01f);

			int idx = currentIndex;
			Transform poolParent = TargetPool.transform;
			if (idx < 0 || idx >= poolParent.childCount) return;
			Transform poolSlot = poolParent.GetChild(currentIndex);
			float endY = poolSlot.localPosition.y;
			float overshootY = endY - exceedY;
			DOTween.Kill(cardItem.transform);

			// A filled destination shows the card at full size and jumps it to the destination x
			// at its current y, so the first tween step is a vertical fall; an empty destination
			// keeps the card at zero scale.
			if (_currentCardList[idx] != null)
			{
				cardItem.gameObject.SetActive(true);
				cardItem.transform.localScale = new Vector3(1f, 1f, 1f);
				cardItem.transform.localPosition = new Vector3(poolSlot.localPosition.x, cardItem.transform.localPosition.y, 0);
			}
			else
			{
				cardItem.gameObject.SetActive(true);
				cardItem.transform.localScale = new Vector3(0, 0, 0);
			}

			var endX = poolSlot.localPosition.x;
			// SetUpdate with true ignores Time.timeScale, and the link to cardItem plays the
			// sequence when the card is enabled and ends it if the card is destroyed.
			DOTween.Sequence()
				.SetTarget(cardItem.transform)
				.SetAutoKill()
				.SetUpdate(UpdateType.Normal, true)
				.SetLink(cardItem, LinkBehaviour.PlayOnEnable)
				.Append(cardItem.transform.DOLocalMove(new Vector3(endX, overshootY, 0f), Mathf.Max(dropTime2, 0.01f)))
				.Append(cardItem.transform.DOLocalMove(new Vector3(endX, endY, 0f), Mathf.Max(ReboundTime, 0.01f)))
				.OnComplete(() =>
				{
					// Set by ResetCardList, which has already returned the card, so nothing is
					// placed.
					if (isResetCardList)
					{
						return;
					}
					actor.index = idx;
					var openListIndex = _openCardList.IndexOf(idx);
					SetOpenCard(idx, targetPool, actor.CardInfoData);
					ReturnObject(cardItem.transform);
					// Checked before this entry is removed, so a count of 1 marks the last running
					// move. The callback then runs, and if a card is selected the pool colours are
					// reset and SetSameCardColor is reapplied for that index.
					if (_openCardList.Count == 1)
					{
						this.isPlaySortCard = false;
						callback?.Invoke();
						if (GameData.Inst.SelectCardIndex > -1)
						{
							targetPool.ResetCardColor();
							targetPool.SetSameCardColor(GameData.Inst.SelectCardIndex);
						}
					}

					if (openListIndex >= 0 && openListIndex < _openCardList.Count)
					{
						_openCardList.RemoveAt(openListIndex);
					}
				})
				.OnKill(delegate { })
				.Play();
		}
		
		/// <summary>
		/// Shows or hides the card according to the flag of its PosID's group of four; PosIDs
		/// outside 0 to 15 match no case, and the card's shown state is left as it was.
		/// </summary>
		private void CheckHide(int posID, CardActor cardActor)
		{
			switch (posID)
            {
	            case 0:
	            case 1:
	            case 2:
	            case 3:
		            if (_hideLayer0)
		            {
				        cardActor.HideCard();
		            }
		            else
		            {
				        cardActor.ShowCard();
			        }
                break;
                case 4:
                case 5:
                case 6:
                case 7:
	                if (_hideLayer1)
	                {
		                cardActor.HideCard();
	                }
	                else
	                {
		                cardActor.ShowCard();
	                }
	                break;
                case 8:
                case 9:
                case 10:
                case 11:
	                if (_hideLayer2)
	                {
		                cardActor.HideCard();
	                }
	                else
	                {
		                cardActor.ShowCard();
	                }
	                break;
                case 12:
                case 13:
                case 14:
                case 15:
	                if (_hideLayer3)
	                {
		                cardActor.HideCard();
	                }
	                else
	                {
		                cardActor.ShowCard();
	                }
	                break;
            }
        }
        #endregion
	}

}
