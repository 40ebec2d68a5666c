/*
 * Animates the change in ranking points after a game. The total counts from the old value to the
 * new one while the signed difference counts down to zero. If the points move into a different
 * tier, a class-up or class-down Spine animation and sound play and the tier icon switches.
 * SetData shows the starting state and schedules PlayData 1.5 seconds later, and the end of the
 * difference tween triggers the tier check that raises PointFinishCallback. Reset and SetData bump
 * a version counter so animation completions from an older run are ignored.
 */
using System;
using DG.Tweening;
using Spine;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
	public class RunPointActionActor : MonoBehaviour
	{
		private const string AnimClassUp = "class_up_top";
		private const string AnimClassDown = "class_down_top";

		/// <summary>
		/// Duration of both count tweens.
		/// </summary>
		private const float DefaultDuration = 0.5f;
		private const float PlayDataDelaySeconds = 1.5f;
		private const float UpdatePointDelaySeconds = 0.5f;

		private const float ScoreBonusDouble = 2f;
		private const float ScoreBonusTriple = 3f;

		/// <summary>
		/// Text colors for the difference: the first for a gain, the second for a loss.
		/// </summary>
		private static readonly Color GainColor = new Color(0.42745098f, 1f, 0.003921569f, 1f);
		private static readonly Color LossColor = new Color(1f, 0.25f, 0.25f, 1f);

		[SerializeField] private Text _txtPointA;
		[SerializeField] private Text _txtPointB;
		[SerializeField] private Image _imgPoint;
		[SerializeField] private GameObject _imgDialog2;
		[SerializeField] private GameObject _imgDialog3;

		[SerializeField] private Spine.Unity.SkeletonGraphic _spine;

		private int _beforePoint = 0;
		private int _afterPoint = 0;
		private Sprite _levelBefore = null;
		private Sprite _levelAfter = null;
		private Tween _addTween;
		private Tween _lessTween;
		private RectTransform _rectPointA;
		private RectTransform _rectPointB;
		private float _duration = DefaultDuration;
		/// <summary>
		/// Raised once per run: right away from SetAddData when the points are unchanged, otherwise
		/// from the tier check, after the class animation when the tier changed.
		/// </summary>
		public Action PointFinishCallback;
		private int _playVersion;

		/// <summary>
		/// Stops the class animation at its last frame, hides the bonus dialogs, kills both tweens,
		/// clears the stored values and cancels any pending PlayData or UpdatePoint.
		/// </summary>
		public void Reset()
		{
			_playVersion++;

			RunExpActionActor.StopSpineAtEnd(_spine);

			_imgDialog2.SetActive(false);
			_imgDialog3.SetActive(false);

			_addTween?.Kill();
			_lessTween?.Kill();

			_beforePoint = 0;
			_afterPoint = 0;
			_levelBefore = null;
			_levelAfter = null;

			if(IsInvoking(nameof(PlayData)))
			{
				CancelInvoke(nameof(PlayData));
			}

			if(IsInvoking(nameof(UpdatePoint)))
			{
				CancelInvoke(nameof(UpdatePoint));
			}
		}

		public void SetData(int beforePoint, int afterPoint, Sprite levelBefore, Sprite levelAfter, float scoreState, float scoreBonus)
		{
			_playVersion++;
			
			// The rect transforms are fetched before SetNow, which rebuilds their layout.
			_rectPointA = _txtPointA.GetComponent<RectTransform>();
			_rectPointB = _txtPointB.GetComponent<RectTransform>();

			_beforePoint = beforePoint;
			_afterPoint = afterPoint;
			_levelBefore = levelBefore;
			_levelAfter = levelAfter;
			
			UpdateScoreBonusDialogs(scoreBonus);
			SetNow();
			Invoke(nameof(PlayData), PlayDataDelaySeconds);
		}

		/// <summary>
		/// Only a bonus of exactly 2 or 3 shows its dialog; any other value leaves both as they
		/// are.
		/// </summary>
		private void UpdateScoreBonusDialogs(float scoreBonus)
		{
			if (scoreBonus <= 1f)
			{
				return;
			}

			if (scoreBonus == ScoreBonusDouble)
			{
				_imgDialog2.SetActive(true);
				_imgDialog3.SetActive(false);
			}

			if (scoreBonus == ScoreBonusTriple)
			{
				_imgDialog2.SetActive(false);
				_imgDialog3.SetActive(true);
			}
		}

		private void PlayData()
		{
			SetAddData();
			SetLessData();
		}

		/// <summary>
		/// In friend PK mode the icon is hidden and no text is set. Otherwise unchanged points show
		/// the new value and icon, and changed points show the old total, the signed difference in
		/// the gain or loss color, and the old icon.
		/// </summary>
		private void SetNow()
		{
			if(GameData.Inst.IsFriendPK)
			{
				_imgPoint.gameObject.SetActive(false);
				return;
			}

			if (_beforePoint == _afterPoint)
			{
				_txtPointA.text = string.Format("{0}", _afterPoint);
				_txtPointB.text = "";
				SetPointSprite(_levelAfter);
			}
			else
			{
				_txtPointA.text = string.Format("{0}", _beforePoint);
				_txtPointB.text = _afterPoint > _beforePoint ? string.Format("+{0}", _afterPoint - _beforePoint) : string.Format("{0}", _afterPoint - _beforePoint);
				_txtPointB.color = _afterPoint < _beforePoint ? LossColor : GainColor;
				SetPointSprite(_levelBefore);
			}

			// Rebuilt immediately so layout that depends on text width updates this frame.
			LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointA);
			LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointB);
		}

		/// <summary>
		/// Counts the total from _beforePoint to _afterPoint as an integer tween; lastPointA skips
		/// text and layout work when a frame gives the same number.
		/// </summary>
		private void SetAddData()
		{
			if (_beforePoint == _afterPoint)
			{
				_txtPointA.text = string.Format("{0}", _afterPoint);
				PointFinishCallback?.Invoke();
				return;
			}

			// 총점 변동 효과음
			SoundEvent.Trigger(SoundEventType.SetVoicePlay, SceneType.Game, SoundStateType.Victory, 
					"runs", false, false);

			_addTween?.Kill();

			_txtPointA.text = string.Format("{0}", _beforePoint);
			LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointA);

			int lastPointA = _beforePoint;
			_addTween = DOTween.To(() => _beforePoint, x =>
			{
				if (x == lastPointA)
				{
					return;
				}
				lastPointA = x;
				_txtPointA.text = x.ToString();
				LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointA);
            }, _afterPoint, _duration);
		}

		/// <summary>
		/// Points are turned into tier IDs before the tween so the check at the end compares the
		/// starting and final tiers. Example: 1200 to 1150 shows "-50" in red counting up to 0
		/// while the total counts down.
		/// </summary>
		private void SetLessData()
		{
			if (_beforePoint == _afterPoint)
			{
				_txtPointB.text = "";
				return;
			}

			int beforeScore = GetScore(_beforePoint);
			int afterScore = GetScore(_afterPoint);

			_lessTween?.Kill();

			_txtPointB.text = _afterPoint > _beforePoint ? string.Format("+{0}", _afterPoint - _beforePoint) : string.Format("{0}", _afterPoint - _beforePoint);
			_txtPointB.color = _afterPoint < _beforePoint ? LossColor : GainColor;
			LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointB);

			int lastPointB = _afterPoint - _beforePoint;
			_lessTween = DOTween.To(() => _afterPoint - _beforePoint, x =>
			{
				// Reaching 0 ends the run: the text is cleared, the tier check runs, and the tween
				// is killed so the check happens only once.
				if (x == 0)
				{
					_txtPointB.text = "";
					HandleScoreChangeComplete(beforeScore, afterScore);
					_lessTween?.Kill();
					return;
				}

				if (x != lastPointB)
				{
					lastPointB = x;
					_txtPointB.text = x > 0 ? string.Format("+{0}", x) : string.Format("{0}", x);
					LayoutRebuilder.ForceRebuildLayoutImmediate(_rectPointB);
				}
            }, 0, _duration);
		}

		/// <summary>
		/// Compares tier IDs. A higher or lower tier plays the matching sound and animation, swaps
		/// the icon after 0.5 s, and raises the callback when the animation completes unless the
		/// version has changed since. Equal IDs raise it at once and keep the icon set by SetNow.
		/// </summary>
		private void HandleScoreChangeComplete(int beforeScore, int afterScore)
		{
			int version = _playVersion;

			if(afterScore > beforeScore)
			{
				// 등급 변동 효과음
				SoundEvent.Trigger(SoundEventType.SetVoicePlay, SceneType.Game, SoundStateType.Victory, 
					"victory_class_levelup", false, false);
				
				Invoke(nameof(UpdatePoint), UpdatePointDelaySeconds);
				_spine.AnimationState.SetAnimation(0, AnimClassUp, false).Complete += (v) =>
				{
					if (version != _playVersion)
					{
						return;
					}
					PointFinishCallback?.Invoke();
				};
			}
			else if(afterScore < beforeScore)
			{
				// 등급 변동 효과음
				SoundEvent.Trigger(SoundEventType.SetVoicePlay, SceneType.Game, SoundStateType.Victory, 
					"victory_degrade", false, false);
				
				Invoke(nameof(UpdatePoint), UpdatePointDelaySeconds);
				_spine.AnimationState.SetAnimation(0, AnimClassDown, false).Complete += (v) =>
				{
					if (version != _playVersion)
					{
						return;
					}
					PointFinishCallback?.Invoke();
				};
			}
			else
			{
				PointFinishCallback?.Invoke();
			}
		}

		/// <summary>
		/// Maps points to a tier ID for the current mode: the score table in A_MODE, the season
		/// rank table in S_MODE and TOURNAMENT. Other modes and missing rows give 0, so those runs
		/// see no tier change.
		/// </summary>
		private int GetScore(int score)
		{
			var gameType = CacheData.Inst.GetCardGameType();
			switch (gameType)
			{
				case CARD_GAME_TYPE.A_MODE:
					return ScoreTable.Inst.FindDataByScore(score)?.SCORE_ID ?? 0;

				case CARD_GAME_TYPE.S_MODE:
				case CARD_GAME_TYPE.TOURNAMENT:
					{
						int seasonID = GetResultSeasonID();
						return RankTable.Inst.FindDataByScore(seasonID, score)?.RANK_ID ?? 0;
					}

				default:
					return 0;
			}
		}

		/// <summary>
		/// Uses the finished game's season, falling back to the current season when it is absent or
		/// not positive.
		/// </summary>
		private int GetResultSeasonID()
		{
			int seasonId = GameData.Inst.TableFinishInfo?.SeasonID ?? 0;
			if(seasonId <= 0)
			{
				return RankTable.Inst.GetCurrentSeasonID();
			}

			return seasonId;
		}

		private void UpdatePoint()
		{
			SetPointSprite(_levelAfter);
		}

		/// <summary>
		/// A null sprite disables the image instead of drawing an empty one.
		/// </summary>
		private void SetPointSprite(Sprite sprite)
		{
			_imgPoint.sprite = sprite;
			_imgPoint.enabled = sprite != null;
		}
	}
}
