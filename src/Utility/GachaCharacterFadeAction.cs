/*
 * Cycles gacha character full-body art through two UI image slots that take turns. The front slot
 * slides left and fades out while the other slides in from its parked x and fades in, and a
 * one-second wait then starts the next step. SetData supplies the ID list, InitFadeAction rewinds
 * the indices, PlayFadeAction starts or resumes, StopFadeAction shrinks and fades the front slot,
 * and Reset returns everything to defaults. Sprites load through callbacks guarded by a load
 * token, so late results from an older list or a stopped run are dropped. Each slot's shown skin
 * is pinned in the resource cache and unpinned when it is replaced, on Reset or on destroy.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace Utility
{
	public class GachaCharacterFadeAction : MonoBehaviour
	{
		/// <summary>
		/// Anchored x where the hidden slot waits before sliding in. The outgoing slot slides to
		/// the negative of this value and is then moved back here.
		/// </summary>
		private const float OutPoint = 1880;
		/// <summary>
		/// Pause in milliseconds between the end of one slide and the start of the next, used by
		/// WaitFinish.
		/// </summary>
		private const int FadeLoopDelayMs = 1000;
		private const Ease SlideEase = Ease.InOutQuad;
		/// <summary>
		/// Fade-in time for the first sprite, applied once its load callback arrives.
		/// </summary>
		private const float FirstShowFadeSec = 0.3f;

		[SerializeField] private Image img_Character0;
		[SerializeField] private Image img_Character1;
		[SerializeField] private RectTransform rect_Character0;
		[SerializeField] private RectTransform rect_Character1;

		/// <summary>
		/// Scale and anchored position for one character ID. Position.y and the scale are applied
		/// while the slot is parked, and Position.x is where the slot settles after sliding in.
		/// </summary>
		[System.Serializable]
		public struct CharacterPlacement
		{
			public int CharacterID;
			public float Scale;
			public Vector2 Position;
		}

		/// <summary>
		/// Used for IDs missing from the table and for both slots after Reset. Its CharacterID
		/// stays 0.
		/// </summary>
		private static readonly CharacterPlacement DefaultPlacement = new CharacterPlacement
		{
			Scale = 1.3f,
			Position = new Vector2(0, -1200),
		};

		/// <summary>
		/// Per-character layout that GetPlacement looks up by ID. IDs not listed here fall back to
		/// DefaultPlacement.
		/// </summary>
		private readonly List<CharacterPlacement> _characterPlacements = new List<CharacterPlacement>
		{
			new CharacterPlacement { CharacterID = 100000, Scale = 1.300f, Position = new Vector2(0f, -1354.7f) },
			new CharacterPlacement { CharacterID = 100001, Scale = 1.678f, Position = new Vector2(115.0f, -1490.1f) },
			new CharacterPlacement { CharacterID = 100002, Scale = 1.706f, Position = new Vector2(155.1f, -1893.2f) },
			new CharacterPlacement { CharacterID = 100003, Scale = 1.599f, Position = new Vector2(179.0f, -1266.3f) },
			new CharacterPlacement { CharacterID = 100004, Scale = 1.830f, Position = new Vector2(138.2f, -1604.6f) },
			new CharacterPlacement { CharacterID = 100005, Scale = 1.714f, Position = new Vector2(146.9f, -1385.1f) },
			new CharacterPlacement { CharacterID = 100006, Scale = 1.532f, Position = new Vector2(154.6f, -1521.6f) },
			new CharacterPlacement { CharacterID = 100007, Scale = 1.626f, Position = new Vector2(157.9f, -1464.8f) },
			new CharacterPlacement { CharacterID = 100008, Scale = 1.575f, Position = new Vector2(152.6f, -1601.8f) },
			new CharacterPlacement { CharacterID = 100009, Scale = 1.799f, Position = new Vector2(181.4f, -1235.0f) },
			new CharacterPlacement { CharacterID = 100010, Scale = 1.623f, Position = new Vector2(125.1f, -1474.6f) },
			new CharacterPlacement { CharacterID = 100011, Scale = 1.510f, Position = new Vector2(113.9f, -1378.3f) },
			new CharacterPlacement { CharacterID = 100012, Scale = 1.854f, Position = new Vector2(129.8f, -2009.2f) },
			new CharacterPlacement { CharacterID = 100013, Scale = 1.591f, Position = new Vector2(175.0f, -1455.8f) },
			new CharacterPlacement { CharacterID = 100014, Scale = 1.643f, Position = new Vector2(146.4f, -1532.0f) },
			new CharacterPlacement { CharacterID = 100015, Scale = 1.429f, Position = new Vector2(140.7f, -1228.9f) },
			new CharacterPlacement { CharacterID = 100016, Scale = 1.833f, Position = new Vector2(135.5f, -1558.4f) },
		};

		/// <summary>
		/// Placement currently applied to each slot. PlayFadeAction and StopFadeAction reread these
		/// x values to snap the front slot back into place.
		/// </summary>
		private CharacterPlacement _placement0 = DefaultPlacement;
		private CharacterPlacement _placement1 = DefaultPlacement;
		/// <summary>
		/// IDs to show, in order. SetData assigns the caller's list reference here.
		/// </summary>
		private List<int> _imageCharacterIDs = new List<int>();

		/// <summary>
		/// Index of the next ID to bring in. It wraps to 0 once it reaches the list count.
		/// </summary>
		private int _fadeCharacterIndex;
		/// <summary>
		/// Count of slides started. When it is even, slot 0 is in front; when it is odd, slot 1 is
		/// in front.
		/// </summary>
		private int _loopIndex;
		/// <summary>
		/// Cancels the pending delay in WaitFinish. A new source replaces it each time a wait
		/// starts.
		/// </summary>
		private CancellationTokenSource _cancelToken;
		/// <summary>
		/// True only while two or more IDs are cycling. StopFadeAction uses it to choose which slot
		/// to animate.
		/// </summary>
		private bool _isLoop;
		/// <summary>
		/// Bumped by SetData, StopFadeAction and Reset. Each sprite callback compares its captured
		/// copy with this value and returns if it has changed.
		/// </summary>
		private int _loadToken;
		/// <summary>
		/// While true, the next PlayAnimation shows the first ID in slot 0 without a slide.
		/// </summary>
		private bool _isFirstRound = true;

		// 슬롯별 현재 표시/핀 중인 스킨 키 — 멈출 때 이전 스킨을 unpin하기 위해 기억
		private string _shownSkin0 = "";
		private string _shownSkin1 = "";

		/// <summary>
		/// The pending wait is cancelled first so that no PlayAnimation runs on a destroyed object.
		/// Both slots are then cleared so their cache pins are released.
		/// </summary>
		private void OnDestroy()
		{
			CancelPendingLoop();
			// 페이드 루프 도는 동안 GetSkinFullBody로 핀해둔 캐시를 해제 (객체 자체 파괴, 다른 곳에서 쓸 수 있게)
			SetShownSkin(0, "");
			SetShownSkin(1, "");
		}

		/// <summary>
		/// Indices are left as they are, so the cycle continues from its current position unless
		/// InitFadeAction is called. Bumping the token drops any sprite still loading for the old
		/// list.
		/// </summary>
		public void SetData(List<int> characterIDs)
		{
			_imageCharacterIDs = characterIDs;
			_loadToken++;
		}

		/// <summary>
		/// Rewinds to the first ID so that the next PlayAnimation fades it into slot 0 without a
		/// slide. Placements, sprites and pins are left unchanged.
		/// </summary>
		public void InitFadeAction()
		{
			_fadeCharacterIndex = 0;
			_loopIndex = 0;
			_isFirstRound = true;
		}

		/// <summary>
		/// A null or empty list does nothing. Otherwise it kills the pending wait and all tweens,
		/// snaps the front slot to its placement x and parks the other slot at OutPoint. It then
		/// plays the next step at once rather than after the delay.
		/// </summary>
		public void PlayFadeAction(bool restartLoop = false)
		{
			if (_imageCharacterIDs == null || _imageCharacterIDs.Count == 0)
			{
				return;
			}

			CancelPendingLoop();
			img_Character0.DOKill();
			img_Character1.DOKill();
			rect_Character0.DOKill();
			rect_Character1.DOKill();

			// An even _loopIndex means slot 0 is the front slot.
			if (_loopIndex % 2 == 0)
			{
				SetPosX(rect_Character0, _placement0.Position.x);
				SetPosX(rect_Character1, OutPoint);
			}
			else
			{
				SetPosX(rect_Character1, _placement1.Position.x);
				SetPosX(rect_Character0, OutPoint);
			}

			// restartLoop restores scale and full alpha on both slots, undoing the shrink and fade
			// from StopFadeAction.
			if (restartLoop)
			{
				rect_Character0.DOScale(_placement0.Scale, 0);
				rect_Character1.DOScale(_placement1.Scale, 0);
				img_Character0.DOFade(1f, 0);
				img_Character1.DOFade(1f, 0);
			}

			PlayAnimation();
		}

		/// <summary>
		/// Bumps the load token so that sprites still loading never appear. With the default speed
		/// of 0.5, the front slot shrinks to zero over 2 seconds and fades out over 1 second.
		/// </summary>
		public void StopFadeAction(float speed = 0.5f)
		{
			_loadToken++;

			if (_isLoop)
			{
				CancelPendingLoop();
				_cancelToken = new CancellationTokenSource();

				img_Character0.DOKill();
				img_Character1.DOKill();
				rect_Character0.DOKill();
				rect_Character1.DOKill();

				// Snaps the front slot to its spot at full alpha and hides the other slot, so an
				// interrupted slide settles before the shrink begins.
				if (_loopIndex % 2 == 0)
				{
					SetPosX(rect_Character0, _placement0.Position.x);
					SetPosX(rect_Character1, OutPoint);
					img_Character0.DOFade(1f, 0);
					img_Character1.DOFade(0f, 0);
					rect_Character0.DOScale(0f, speed * 4);
					img_Character0.DOFade(0f, speed * 2);
				}
				else
				{
					SetPosX(rect_Character0, OutPoint);
					SetPosX(rect_Character1, _placement1.Position.x);
					img_Character0.DOFade(0f, 0);
					img_Character1.DOFade(1f, 0);
					rect_Character1.DOScale(0f, speed * 4);
					img_Character1.DOFade(0f, speed * 2);
				}
			}
			else
			{
				// In single-ID mode only slot 0 is used.
				rect_Character0.DOScale(0f, speed * 4);
				img_Character0.DOFade(0f, speed * 2);
			}
		}

		/// <summary>
		/// Returns to the state before any play: slot 0 at the default placement with alpha 0, slot
		/// 1 parked at OutPoint, sprites cleared and both skin pins released. The next play then
		/// starts again from the first ID.
		/// </summary>
		public void Reset()
		{
			_isLoop = false;
			_loadToken++;
			CancelPendingLoop();
			_cancelToken = new CancellationTokenSource();
			_fadeCharacterIndex = 0;
			_loopIndex = 0;
			_isFirstRound = true;

			img_Character0.DOKill();
			img_Character1.DOKill();
			rect_Character0.DOKill();
			rect_Character1.DOKill();

			_placement0 = DefaultPlacement;
			_placement1 = DefaultPlacement;
			SetPos(rect_Character0, DefaultPlacement.Position.x, DefaultPlacement.Position.y);
			SetPos(rect_Character1, OutPoint, DefaultPlacement.Position.y);

			img_Character0.DOFade(0f, 0);
			img_Character1.DOFade(1f, 0);

			img_Character0.sprite = null;
			img_Character1.sprite = null;

			// 핀해둔 스킨 캐시도 해제
			SetShownSkin(0, "");
			SetShownSkin(1, "");
		}

		/// <summary>
		/// Plays one step. With one ID it fades that character in once and does not loop. With more
		/// IDs, the first call shows ID 0 and starts the wait. Each later call slides in the next
		/// ID, and the slide's completion starts the wait that calls back here.
		/// </summary>
		private void PlayAnimation()
		{
			if (_imageCharacterIDs.Count == 0)
			{
				return;
			}

			// 1개일 때: 단일 페이드인 (루프 없이)
			if (_imageCharacterIDs.Count == 1)
			{
				int characterID = _imageCharacterIDs[0];
				string firstSkin = GetFirstSkinKey(characterID);

				// Setting _isLoop to false makes StopFadeAction animate only slot 0.
				_isLoop = false;

				img_Character0.DOKill();
				img_Character1.DOKill();
				rect_Character0.DOKill();
				rect_Character1.DOKill();

				_placement0 = GetPlacement(characterID);
				rect_Character0.DOScale(_placement0.Scale, 0);
				SetPos(rect_Character0, _placement0.Position.x, _placement0.Position.y);
				SetPosX(rect_Character1, OutPoint);
				img_Character0.DOFade(0f, 0);
				img_Character1.DOFade(0f, 0);

				// A character with no skins leaves slot 0 at alpha 0 and requests no sprite.
				if (!string.IsNullOrEmpty(firstSkin))
				{
					// The token is captured now. If SetData, StopFadeAction or Reset runs before
					// the sprite arrives, the callback returns without showing it.
					int token = _loadToken;
					ResourceService.Inst.GetSkinFullBodySprite(firstSkin, sprite =>
					{
						if (token != _loadToken || img_Character0 == null)
						{
							return;
						}

						img_Character0.sprite = sprite;
						SetShownSkin(0, firstSkin);
						img_Character0.DOFade(1f, FirstShowFadeSec);
					});
				}

				// Slot 1 is unused here. Clearing it releases any pin left over from an earlier
				// loop.
				img_Character1.sprite = null;
				SetShownSkin(1, "");

				return;
			}

			// 2개 이상일 때: 루프 애니메이션
			_isLoop = true;
			// Slide and cross-fade time, in seconds, for each step.
			float duration = 1f;

			// Wraps the index. With 3 IDs, for example, ID 0 comes after ID 2.
			if (_fadeCharacterIndex >= _imageCharacterIDs.Count)
			{
				_fadeCharacterIndex = 0;
			}

			// The first step has no slide; slot 0 only fades in its sprite. _fadeCharacterIndex
			// then becomes 1, so the first slide brings in ID 1.
			if (_isFirstRound)
			{
				_isFirstRound = false;
				_placement0 = GetPlacement(_imageCharacterIDs[0]);
				SetPos(rect_Character0, _placement0.Position.x, _placement0.Position.y);
				SetPosX(rect_Character1, OutPoint);
				rect_Character0.DOScale(_placement0.Scale, 0);
				rect_Character1.DOScale(_placement1.Scale, 0);
				img_Character0.DOFade(0f, 0);
				img_Character1.DOFade(0f, 0);

				string firstSkin = GetFirstSkinKey(_imageCharacterIDs[0]);
				if (!string.IsNullOrEmpty(firstSkin))
				{
					int token = _loadToken;
					ResourceService.Inst.GetSkinFullBodySprite(firstSkin, sprite =>
					{
						if (token != _loadToken || img_Character0 == null)
						{
							return;
						}

						img_Character0.sprite = sprite;
						SetShownSkin(0, firstSkin);
						img_Character0.DOFade(1f, FirstShowFadeSec);
					});
				}

				_fadeCharacterIndex = 1;
				WaitFinish().Forget();
			}
			else
			{
				// Trace with IDs A, B and C: the first step shows A in slot 0. Loop 0 brings B
				// into slot 1 and loop 1 brings C into slot 0. The index then wraps, and loop 2
				// brings A into slot 1.
				int characterID = _imageCharacterIDs[_fadeCharacterIndex];

				if (_loopIndex % 2 == 0)
				{
					// Slot 1 takes the new ID. Its y and scale are set now, while it is still
					// parked at OutPoint, and only its x is tweened.
					_placement1 = GetPlacement(characterID);
					SetPosY(rect_Character1, _placement1.Position.y);
					rect_Character1.localScale = Vector3.one * _placement1.Scale;

					string skinKey = GetFirstSkinKey(characterID);
					if (!string.IsNullOrEmpty(skinKey))
					{
						int token = _loadToken;
						// This sprite gets no fade of its own. It appears under the one-second
						// image fade started below.
						ResourceService.Inst.GetSkinFullBodySprite(skinKey, sprite =>
						{
							if (token != _loadToken || img_Character1 == null)
							{
								return;
							}
							img_Character1.sprite = sprite;
							SetShownSkin(1, skinKey);
						});
					}

					img_Character0.DOFade(0f, duration);
					img_Character1.DOFade(1f, duration);

					// The outgoing slot 0 slides to -OutPoint and is moved back to OutPoint when
					// done, ready to come in on a later step.
					rect_Character0
						.DOAnchorPosX(-OutPoint, duration)
						.SetEase(SlideEase)
						.onComplete = () => SetPosX(rect_Character0, OutPoint);

					// The incoming slide's completion starts the wait for the next step, so one
					// cycle lasts one slide plus FadeLoopDelayMs.
					rect_Character1
						.DOAnchorPosX(_placement1.Position.x, duration)
						.SetEase(SlideEase)
						.onComplete = () => WaitFinish().Forget();
				}
				else
				{
					// Mirrors the even branch with the slots swapped.
					_placement0 = GetPlacement(characterID);
					SetPosY(rect_Character0, _placement0.Position.y);
					rect_Character0.localScale = Vector3.one * _placement0.Scale;

					string skinKey = GetFirstSkinKey(characterID);
					if (!string.IsNullOrEmpty(skinKey))
					{
						int token = _loadToken;
						ResourceService.Inst.GetSkinFullBodySprite(skinKey, sprite =>
						{
							if (token != _loadToken || img_Character0 == null)
							{
								return;
							}
							img_Character0.sprite = sprite;
							SetShownSkin(0, skinKey);
						});
					}

					img_Character1.DOFade(0f, duration);
					img_Character0.DOFade(1f, duration);

					rect_Character1
						.DOAnchorPosX(-OutPoint, duration)
						.SetEase(SlideEase)
						.onComplete = () => SetPosX(rect_Character1, OutPoint);

					rect_Character0
						.DOAnchorPosX(_placement0.Position.x, duration)
						.SetEase(SlideEase)
						.onComplete = () => WaitFinish().Forget();
				}

				// Incremented right after the tweens start, so once a slide begins, the parity of
				// _loopIndex already names the slot now in front.
				_loopIndex++;
				_fadeCharacterIndex++;
			}
		}

		/// <summary>
		/// Records the key shown in a slot and updates the cache pins. The new key is pinned, and
		/// the old key is unpinned unless the other slot still shows it. An unchanged key does
		/// nothing, and an empty key only unpins. For example, if slot 0 changes from K to L while
		/// slot 1 shows K, K stays pinned and L is also pinned.
		/// </summary>
		private void SetShownSkin(int slot, string skinKey)
		{
			string oldKey = slot == 0 ? _shownSkin0 : _shownSkin1;
			if (oldKey == skinKey)
			{
				return;
			}

			if (slot == 0)
			{
				_shownSkin0 = skinKey;
			}
			else
			{
				_shownSkin1 = skinKey;
			}

			// 다른 슬롯이 같은 키로 보여주고 있다면 그대로 핀 유지 (예: 같은 캐릭터를 슬롯0↔슬롯1로 회전시키는 2캐릭터 풀)
			string otherKey = slot == 0 ? _shownSkin1 : _shownSkin0;

			if (!string.IsNullOrEmpty(oldKey) && oldKey != otherKey)
			{
				ResourceService.Inst.SetSkinFullBodyPinned(oldKey, false);
			}

			if (!string.IsNullOrEmpty(skinKey))
			{
				ResourceService.Inst.SetSkinFullBodyPinned(skinKey, true);
			}
		}

		/// <summary>
		/// Linear search in which the first match wins. Unknown IDs get DefaultPlacement.
		/// </summary>
		private CharacterPlacement GetPlacement(int characterID)
		{
			foreach (var p in _characterPlacements)
			{
				if (p.CharacterID == characterID)
				{
					return p;
				}
			}

			return DefaultPlacement;
		}

		private static void SetPos(RectTransform rect, float x, float y)
		{
			rect.anchoredPosition = new Vector2(x, y);
		}

		private static void SetPosX(RectTransform rect, float x)
		{
			rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
		}

		private static void SetPosY(RectTransform rect, float y)
		{
			rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
		}

		/// <summary>
		/// Returns the first entry of the character's skin list as a string. It returns an empty
		/// string when the character, or its skin list, is missing or empty, and callers then skip
		/// loading.
		/// </summary>
		private string GetFirstSkinKey(int characterID)
		{
			var characterData = CharacterTable.Inst.FindDataByID(characterID);
			if (characterData == null || characterData.CHARACTERS_SKINS == null || characterData.CHARACTERS_SKINS.Count == 0)
			{
				return string.Empty;
			}

			return characterData.CHARACTERS_SKINS[0].ToString();
		}

		/// <summary>
		/// Does nothing when no source exists. Otherwise it cancels, disposes and clears the
		/// source, which ends any WaitFinish delay through that method's catch.
		/// </summary>
		private void CancelPendingLoop()
		{
			if (_cancelToken != null)
			{
				_cancelToken.Cancel();
				_cancelToken.Dispose();
				_cancelToken = null;
			}
		}

		/// <summary>
		/// Starting a wait cancels any earlier wait, so at most one delay is pending. A cancelled
		/// delay is swallowed, which leaves the cycle stopped until PlayFadeAction is called.
		/// </summary>
		private async UniTaskVoid WaitFinish()
		{
			CancelPendingLoop();
			_cancelToken = new CancellationTokenSource();

			try
			{
				await UniTask.Delay(FadeLoopDelayMs, cancellationToken: _cancelToken.Token);
				PlayAnimation();
			}
			catch (System.OperationCanceledException) { }
		}
	}
}
