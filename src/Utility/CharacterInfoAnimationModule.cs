/*
 * Animates a character's info panel in two parts. The first is a level badge that swaps sprites
 * with scale, wobble and drop-away tweens when power rises or falls. The second is a drop-time bar
 * fed by the CharacterCountDown on the group_DropTime node. Initialization caches the UI nodes,
 * hooks the countdown's refresh and complete events, then calls Reset, and the other methods read
 * those cached fields. The countdown controls share _intTimer, _currentTimeScale and
 * _pausedByTimeScale, so a freeze from TimeScale and an explicit pause stay distinct. Refresh
 * events become a bar fill between 0.2 and 0.85, and completion resets the bar before raising
 * TimeUpAction.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class CharacterInfoAnimationModule : CharacterModule
    {
        
        private RectTransform info;
        private GameObject group_DropTime;
        private Image dropTimeBar;
        private Image dropTimeLight;
        private GameObject dropTimeStop;
        
        private RectTransform rect_Level;
        private RectTransform rect_Level_Fake;
        private Image img_Level;
        private Image img_Level_Fake;
        /// <summary>
        /// Read by position: both power methods use indexes 0 to 3, so they need at least four
        /// sprites, while SetLevelImmediate clamps into whatever count is present.
        /// </summary>
        public List<Sprite> SpriteLevels = new List<Sprite>();
        private bool isPlayListAni;
		public Action TimeUpAction;

        private long _cardTimeup = 1;
        public float _intTimer = 3;
        private float _currentTimeScale = 1f;
        
        /// <summary>
        /// Set only when a freeze stopped a countdown that was running, so unfreezing resumes just
        /// that case and never undoes PauseCountDown.
        /// </summary>
        private bool _pausedByTimeScale = false;
        /// <summary>
        /// Starts at -1, outside any fill the bar can receive, so the first refresh always writes.
        /// </summary>
        private float _lastDropFillWritten = -1f;
        private CharacterCountDown _countDown;

        /// <summary>
        /// Grows the badge to 1.5x over 0.3 s, and only when that finishes swaps both images to the
        /// new sprite, so the change lands at peak size. It then shrinks back while the panel tilts
        /// to 3, -2 and 0 degrees at 0.1 s each. Power types outside the four cases keep the
        /// current sprite. SetLink ties each tween to this GameObject, so DOTween kills it if the
        /// object is destroyed.
        /// </summary>
        public void OnSetPowerUp(GameCharacter.EnergyBarPowerType powerType)
        {
			float _speed = 0.3f;
			rect_Level.DOScale(new Vector3(1.5f, 1.5f, 1.5f), _speed).SetLink(gameObject).onComplete = () =>
            {

                switch (powerType)
                {
                    case GameCharacter.EnergyBarPowerType.Basic:
                        img_Level.sprite = SpriteLevels[0];
                        img_Level_Fake.sprite = SpriteLevels[0];
                        break;
                    case GameCharacter.EnergyBarPowerType.Advanced:
                        img_Level.sprite = SpriteLevels[1];
                        img_Level_Fake.sprite = SpriteLevels[1];
                        break;
                    case GameCharacter.EnergyBarPowerType.Elite:
                        img_Level.sprite = SpriteLevels[2];
                        img_Level_Fake.sprite = SpriteLevels[2];
                        break;
                    case GameCharacter.EnergyBarPowerType.Ulitimate:
                        img_Level.sprite = SpriteLevels[3];
                        img_Level_Fake.sprite = SpriteLevels[3];
                        break;
                }
			       
				rect_Level.DOScale(new Vector3(1f, 1f, 1f), _speed).SetLink(gameObject);
				info.DOLocalRotate(new Vector3(0, 0, 3), _speed / 3, RotateMode.Fast).SetLink(gameObject).onComplete = () =>
				{
					info.DOLocalRotate(new Vector3(0, 0, -2), _speed / 3, RotateMode.Fast).SetLink(gameObject).onComplete = () =>
					{
						info.DOLocalRotate(new Vector3(0, 0, 0), _speed / 3, RotateMode.Fast).SetLink(gameObject);
					};
				};
			};
            
    

            
        }
        

        /// <summary>
        /// Plays a level loss. The fake image, still holding the old sprite, shows while the real
        /// image is hidden and given the new sprite. The fake shakes to 20, -20 and 15 degrees at
        /// 0.1 s each. Then the real image reappears while the fake drops 80 units and fades out
        /// over 0.3 s, and it is hidden once the drop ends.
        /// </summary>
        public void OnSetPowerDown(GameCharacter.EnergyBarPowerType powerType)
        {
            rect_Level_Fake.localPosition = new Vector3(0, 0, 0);
            rect_Level_Fake.localRotation = Quaternion.Euler(0, 0, 0);
            img_Level_Fake.enabled = true;
            img_Level_Fake.DOKill();
            Color tmpCol = img_Level_Fake.color;//取得image顏色
            tmpCol.a = 1;
            img_Level_Fake.color = tmpCol;
            img_Level.enabled = false;
            float _speed = 0.3f;

            // Only the real image changes here; the fake keeps the previous sprite so the old
            // badge is the one that falls away.
            switch (powerType)
            {
                case GameCharacter.EnergyBarPowerType.Basic:
                    img_Level.sprite = SpriteLevels[0];
                    break;
                case GameCharacter.EnergyBarPowerType.Advanced:
                    img_Level.sprite = SpriteLevels[1];
                    break;
                case GameCharacter.EnergyBarPowerType.Elite:
                    img_Level.sprite = SpriteLevels[2];
                    break;
                case GameCharacter.EnergyBarPowerType.Ulitimate:
                    img_Level.sprite = SpriteLevels[3];
                    break;
            }

            rect_Level_Fake.DOLocalRotate(new Vector3(0, 0, 20), _speed / 3, RotateMode.Fast).SetLink(gameObject)
                .onComplete = () =>
            {
                rect_Level_Fake.DOLocalRotate(new Vector3(0, 0, -20), _speed / 3, RotateMode.Fast).SetLink(gameObject)
                    .onComplete = () =>
                {
                    rect_Level_Fake.DOLocalRotate(new Vector3(0, 0, 15), _speed / 3, RotateMode.Fast).SetLink(gameObject)
                        .onComplete = () =>
                    {
                        img_Level.enabled = true;
                        rect_Level_Fake
                            .DOLocalMove(new Vector3(0, -80, 0), _speed).SetLink(gameObject).onComplete = () =>
                        {
                            img_Level_Fake.enabled = false;
                        };
                        img_Level_Fake
                            .DOFade(0, _speed).SetLink(gameObject);
                    };
                };
            };

        }

        public void SetLevelImmediate(int powerLevel)
        {
            if (img_Level == null || SpriteLevels == null || SpriteLevels.Count == 0)
            {
                return;
            }
            // Killing running tweens first keeps their completion callbacks from later swapping
            // sprites, toggling images or moving the fake after this state is set.
            rect_Level.DOKill();
            rect_Level_Fake.DOKill();
            img_Level_Fake.DOKill();
            info.DOKill();
            rect_Level.localScale = Vector3.one;
            info.localRotation = Quaternion.identity;
            // The level is treated as 1-based, clamped to 1..Count and shifted to an index: with
            // four sprites, 0 gives index 0, 3 gives index 2 and 9 gives index 3.
            var levelSprite = SpriteLevels[Mathf.Clamp(powerLevel, 1, SpriteLevels.Count) - 1];
            img_Level.sprite = levelSprite;
            img_Level_Fake.sprite = levelSprite;
            img_Level.enabled = true;
            img_Level_Fake.enabled = false;
            rect_Level_Fake.localPosition = Vector3.zero;
            rect_Level_Fake.localRotation = Quaternion.identity;
            Color imageColor = img_Level_Fake.color;
            imageColor.a = 1;
            img_Level_Fake.color = imageColor;
        }



        /// <summary>
        /// Starts a countdown partway through, with every argument in milliseconds. For time 10000,
        /// nowTime 1000 and timeup 7000, the full length becomes 10 s and StartFrom receives 6 s.
        /// Unlike StartCountDown it does not stop or reset the countdown first.
        /// </summary>
        public void ResetStartCountDown(long time, long nowTime, long timeup)
        {
           
            dropTimeStop.SetActive(false);
            _intTimer = time / 1000.0f;
            _countDown.CountdownFrom = _intTimer;
            _countDown.StartFrom((timeup - nowTime) / 1000.0f);
            _currentTimeScale = 1f;
            _pausedByTimeScale = false;

        }

        /// <summary>
        /// Stop, set length, reset, start: the new length (5000 ms gives 5 s) is in place before
        /// the reset and start use it.
        /// </summary>
        public void StartCountDown(long time)
        {
            _countDown.StopCountdown();
            dropTimeStop.SetActive(false);
            _intTimer = time / 1000.0f;
            _countDown.CountdownFrom = _intTimer;
            _countDown.ResetCountdown();
            _countDown.StartCountdown();
            _currentTimeScale = 1f;
            _pausedByTimeScale = false;

        }

        public void RestartCountDown()
        {
            dropTimeStop.SetActive(false);
            _countDown.ResumeCountdown();
        }

        /// <summary>
        /// Clearing _pausedByTimeScale means a later non-zero TimeScale call will not resume this
        /// explicit pause.
        /// </summary>
        public void PauseCountDown()
        {
            dropTimeStop.SetActive(true);
            _countDown.StopCountdown();
            _pausedByTimeScale = false;
        }

        public void StopCountDown()
        {
           

            dropTimeStop.SetActive(false);
            dropTimeBar.fillAmount = 0.2f;
            _countDown.StopCountdown();
            _countDown.ResetCountdown();
            _currentTimeScale = 1f;
            _pausedByTimeScale = false;
        }
        
        public void TimeScale(float timeScale)
        {
            if (_countDown != null)
            {
                if (timeScale == 0f)
                {
                    //timeScale==0表示冻结
                    if (_currentTimeScale > 0f)
                    {
                        // Only the step from a non-zero scale to 0 records whether the countdown
                        // was running, so repeated 0 calls keep the first answer.
                        _pausedByTimeScale = _countDown.IsCountdowning;
                        if (_pausedByTimeScale)
                        {
                            _countDown.StopCountdown();
                        }
                    }
                }
                else
                {
                    // Resume only if this method did the stopping; a countdown stopped by
                    // PauseCountDown, or one that was idle, stays stopped.
                    if (_currentTimeScale == 0f && _pausedByTimeScale)
                    {
                        _countDown.ResumeCountdown();
                    }
                    _pausedByTimeScale = false;
                    _countDown.SetCountdownSpeed(timeScale);
                }
                _currentTimeScale = timeScale;
            }
        }

        /// <summary>
        /// Reset reads the fields InitializeUI fills, so this order is required. Each call adds
        /// another pair of countdown listeners, since AddListener does not skip ones already added.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            Reset();
        }

        private void InitializeUI()
        {
            info = GetComponent<RectTransform>();
            var rectLevel = Utilities.Select(NodeCache, this.transform, "img_Level");
            var rectLevelFake = Utilities.Select(NodeCache, this.transform, "img_FakeLevel");
            rect_Level = rectLevel.GetComponent<RectTransform>();
            img_Level = rectLevel.GetComponent<Image>();
            rect_Level_Fake = rectLevelFake.GetComponent<RectTransform>();
            img_Level_Fake = rectLevelFake.GetComponent<Image>();
            group_DropTime = Utilities.Select(NodeCache, this.transform, "group_DropTime");
            dropTimeBar = Utilities.Select(NodeCache, this.transform, "img_BackgroundMiddle").GetComponent<Image>();
            dropTimeLight = Utilities.Select(NodeCache, this.transform, "img_BackgroundLight").GetComponent<Image>();
            dropTimeStop = Utilities.Select(NodeCache, this.transform, "img_BackgroundBlock");
            //countdown init
            _countDown = group_DropTime.GetComponent<CharacterCountDown>();
            _countDown.CountdownRefreshEvent.AddListener(OnCountdownRefresh);
            _countDown.CountdownCompleteEvent.AddListener(OnIsEndTimeCountdownComplete);

            //Lightset
            dropTimeLight.color = new Color32(255, 255, 255, 0);
            isPlayListAni = false;
            _currentTimeScale = 1f;
        }

        /// <summary>
        /// Turns the countdown's reported time into a bar position, stride = 1 - time * _cardTimeup
        /// / _intTimer. With _intTimer 3 and time 0.6, stride is 0.8. A time of 0 or less gives a
        /// stride of 1 or more, which is skipped. The _intTimer guard above also keeps the division
        /// from running on zero.
        /// </summary>
        private void OnCountdownRefresh(float time = 0)
        {
            if (_intTimer <= 0f)
            {
                return;
            }

            float dropcardnumber = _cardTimeup * time;
            float stride = 1 - dropcardnumber / _intTimer;
            if (stride < 1)
            {
                RefishTxtTimer(stride);
            }
        }

        /// <summary>
        /// StopCountDown runs first so the bar and countdown are already reset when TimeUpAction
        /// handlers run.
        /// </summary>
        private void OnIsEndTimeCountdownComplete()
        {
            StopCountDown();
            TimeUpAction?.Invoke();
        }
        /// <summary>
        /// A stride of 0.8 gives a fill of 0.72. Values within 1/256 of the last written fill are
        /// skipped, so near-identical refreshes don't reassign fillAmount.
        /// </summary>
        private void RefishTxtTimer(float timer) //跑血條 秒數
        {
            timer = 0.2f + 0.65f * timer;//亮光區域固定大小 血條跑動區間控制在20%~85%
            if (Mathf.Abs(timer - _lastDropFillWritten) < (1f / 256f))
            {
                return;
            }

            _lastDropFillWritten = timer;
            dropTimeBar.fillAmount = timer;
            //LightAnimation
            if (isPlayListAni == false && timer >= 0.82)
            {
                // Fires once the fill reaches 0.82, a stride of about 0.954. It fades the light in
                // and out over 0.2 s each, then clears the flag so a later refresh can flash
                // again.
                isPlayListAni = true;
                dropTimeLight.DOFade(1, 0.2f).SetLink(gameObject).onComplete = () =>
                {
                    dropTimeLight.DOFade(0, 0.2f).SetLink(gameObject).onComplete = () =>
                    {
                        dropTimeLight.color = new Color32(255, 255, 255, 0);
                        isPlayListAni = false;
                    };
                };
            }

        }
       
        /// <summary>
        /// Sprites, bar fill and countdown are left as they are; only the light, overlay, badge
        /// images and fake transform return to rest.
        /// </summary>
        private void Reset()
        {
            dropTimeLight.color = new Color32(255, 255, 255, 0);
            isPlayListAni = false;
            dropTimeStop.SetActive(false);
            img_Level.enabled = true;
            img_Level_Fake.enabled = false;
            rect_Level_Fake.localPosition = new Vector3(0, 0, 0);
            rect_Level_Fake.localRotation = Quaternion.Euler(0, 0, 0);
            _currentTimeScale = 1f;
            _pausedByTimeScale = false;
        }

    }
}
