/*
 * Plays per-player reflect Spine effects over the two middle status panels and keeps their speed
 * in step with time-scale events. InitializeUI caches both panel transforms. Every event handler
 * uses them, so it must run before any event arrives. A Reflect character event takes an effect
 * from that panel's pool and starts it with a callback that deactivates it and pushes it back to
 * the same pool. A table result stops every tracked effect and hides both panels, and a table init
 * shows them again.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;

namespace Utility
{
	public class CanvasCharacterStatus: BaseUIController, IEventListener<GameCharacter.GameCharacterEvent>, IEventListener<QUAMEDOR.GameEvent>, IEventListener<TimeScaleEvent>
	{
		private const string Target1P = "1p";
		private const string Target2P = "2p";
		/// <summary>
		/// Each constant holds the opposite player's animation prefix; ResolveReflectAnimation
		/// tries one name and falls back to the other.
		/// </summary>
		private const string AnimReflect1P = "2Phit_shield_back";
		private const string AnimReflect2P = "1Phit_shield_back";

		private RectTransform _rectMiddleStatus1p;
		private RectTransform _rectMiddleStatus2p;

		[SerializeField]
		private GameObject _reflectPrefab;

		private readonly List<SkeletonGraphic> _timeScaleSpineBuffer = new List<SkeletonGraphic>();
		private readonly Stack<StatusActor> _reflectPool1p = new Stack<StatusActor>();
		private readonly Stack<StatusActor> _reflectPool2p = new Stack<StatusActor>();
		/// <summary>
		/// Effects handed out by GetReflect and not yet returned; StopPlayingReflects stops all of
		/// them.
		/// </summary>
		private readonly List<StatusActor> _playingReflects = new List<StatusActor>();
		private readonly List<StatusActor> _stopBuffer = new List<StatusActor>();

		public void OnEventTrigger(TimeScaleEvent events)
		{
			var type = events.Type;

			switch (type)
			{
				case TimeScaleEventType.Start:
				case TimeScaleEventType.Stop:
					// The one buffer list is refilled for each panel. Unity skips inactive
					// children here by default, so pooled effects miss the change until GetReflect
					// copies the prefab's time scale back onto them.
					_rectMiddleStatus1p.GetComponentsInChildren<SkeletonGraphic>(_timeScaleSpineBuffer);

					foreach (var skeletonGraphic in _timeScaleSpineBuffer)
					{
						skeletonGraphic.timeScale = events.TimeScale;
					}

					_rectMiddleStatus2p.GetComponentsInChildren<SkeletonGraphic>(_timeScaleSpineBuffer);

					foreach (var skeletonGraphic in _timeScaleSpineBuffer)
					{
						skeletonGraphic.timeScale = events.TimeScale;
					}
					break;
			}
		}

		public void OnEventTrigger(GameCharacter.GameCharacterEvent events)
		{
			switch (events.Type)
			{
				// 반사 연출 애니메이션 시작
				case GameCharacter.GameCharacterEventType.Reflect:
					// A hit on the "2p" target plays under the 1P panel from the 1P pool. Any
					// other target uses the 2P side.
					if (events.Target == Target2P)
					{
						GetReflect(_reflectPool1p, _rectMiddleStatus1p)
							.StartPlay(events.DataAsset, ResolveReflectAnimation(events.DataAsset, AnimReflect1P, AnimReflect2P), "counter_attack", events.SoundList, ReturnReflect1p);
					}
					else
					{
						GetReflect(_reflectPool2p, _rectMiddleStatus2p)
							.StartPlay(events.DataAsset, ResolveReflectAnimation(events.DataAsset, AnimReflect2P, AnimReflect1P), "counter_attack", events.SoundList, ReturnReflect2p);
					}

					break;
			}
		}

		protected override void InitializeUI()
		{
			base.InitializeUI();
			// The handlers and time-scale updates dereference these two fields, so no subscribed
			// event may be handled before this runs.
			_rectMiddleStatus1p = Utilities.Select(RootTransformCache, transform, "Middle_P1_Status").GetComponent<RectTransform>();
			_rectMiddleStatus2p = Utilities.Select(RootTransformCache, transform, "Middle_P2_Status").GetComponent<RectTransform>();
		}

		protected override void RegisterEvent()
		{
			base.RegisterEvent();
			EventMGR.Subscribe<GameCharacter.GameCharacterEvent>(this);
			EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
			EventMGR.Subscribe<TimeScaleEvent>(this);
		}

		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<GameCharacter.GameCharacterEvent>(this);
			EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
			EventMGR.UnSubscribe<TimeScaleEvent>(this);
		}

		public void OnEventTrigger(QUAMEDOR.GameEvent events)
		{
			switch (events.Type)
			{
				// 기존 게임 초기화됌.
				case QUAMEDOR.GameEventType.TableInit:
					_rectMiddleStatus1p.gameObject.SetActive(true);
					_rectMiddleStatus2p.gameObject.SetActive(true);
					break;

				// 결과 처리
				case QUAMEDOR.GameEventType.TableResult:
					StopPlayingReflects();
					_rectMiddleStatus1p.gameObject.SetActive(false);
					_rectMiddleStatus2p.gameObject.SetActive(false);
					break;
			}
		}

		// 데이터셋에 주어진 primary가 없고 fallback 있으면 fallback 사용; 둘 다 없으면 primary 해서 실패 시키기
		private static string ResolveReflectAnimation(SkeletonDataAsset dataAsset, string primary, string fallback)
		{
			// Example: if the asset lacks "2Phit_shield_back" but has "1Phit_shield_back", the
			// second name is returned. With neither, or with no skeleton data, the primary name
			// goes through unchanged.
			var skeletonData = dataAsset != null ? dataAsset.GetSkeletonData(true) : null;
			if (skeletonData == null || skeletonData.FindAnimation(primary) != null)
				return primary;

			return skeletonData.FindAnimation(fallback) != null ? fallback : primary;
		}

		// pool에서 반사 연출 오브젝트 하나 가져오기, 부족하면 생성. 1p, 2p는 다른 pool 사용
		private StatusActor GetReflect(Stack<StatusActor> pool, RectTransform parent)
		{
			StatusActor actor = null;

			// Destroyed actors compare equal to null in Unity, so they are popped and dropped
			// until a live one is found or the pool is empty.
			while (pool.Count > 0 && actor == null)
			{
				actor = pool.Pop();
			}

			if (actor == null)
			{
				// A new instance is created under the given panel. Each pool only serves one
				// panel, so reused actors already sit under the right parent.
				actor = Instantiate(_reflectPrefab, parent).GetComponent<StatusActor>();
				actor.InitializeUI();
			}
			else
			{
				var skeleton = actor.GetComponent<SkeletonGraphic>();
				var reference = _reflectPrefab.GetComponent<SkeletonGraphic>();

				if (skeleton != null && reference != null)
				{
					// Resets the speed so that a reused effect does not keep a time scale left
					// over from an earlier time-scale event.
					skeleton.timeScale = reference.timeScale;
				}

				actor.gameObject.SetActive(true);
			}

			_playingReflects.Add(actor);

			return actor;
		}

		// 1p, 2p pool에 반납
		private void ReturnReflect1p(StatusActor actor)
		{
			ReturnReflect(actor, _reflectPool1p);
		}

		private void ReturnReflect2p(StatusActor actor)
		{
			ReturnReflect(actor, _reflectPool2p);
		}

		// 공용 반납 처리: 재생 목록 제거, 비활성화, pool에 넣기
		private void ReturnReflect(StatusActor actor, Stack<StatusActor> pool)
		{
			// Removing before the null check lets a destroyed actor still leave the playing list.
			_playingReflects.Remove(actor);

			if (actor == null)
				return;

			actor.gameObject.SetActive(false);
			pool.Push(actor);
		}

		// 결과 받으면 재생 중인 반사 연출 애니메이션 전부 정지. 수집 -> 순회 stop -> 수집 리스트 clear
		private void StopPlayingReflects()
		{
			_stopBuffer.Clear();
			// Stopping a copy keeps the loop valid if a Stop call ends in ReturnReflect removing
			// entries from the playing list.
			_stopBuffer.AddRange(_playingReflects);

			foreach (var actor in _stopBuffer)
			{
				if (actor != null)
					actor.Stop();
			}

			_stopBuffer.Clear();
			// The playing list is emptied in any case, so tracking starts fresh with the next
			// Reflect event.
			_playingReflects.Clear();
		}
	}
}
