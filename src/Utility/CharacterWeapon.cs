/*
 * Drives the panel for one skill being cast or channeled. SetConfig fills icon, name, slider, hit
 * markers and value badges from a WeamponConfig and its SkillTable row, then starts a countdown.
 * The countdown's events feed the time label and, on completion, the bounce-out and the
 * TimeUpAction report. BreakSkill, CancelSkill and ResetBounceCharacter stop the countdown and
 * clear Channeling and Casting from the user or enemy status singleton, chosen by the isSelf flag
 * from SetConfig; CountDownEnd does the same clearing unless it is waiting for channeling.
 * Initialization must run, as Awake does, before any other member, since every UI reference and
 * countdown listener is resolved there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Weapon;

namespace Utility
{
    /// <summary>
    /// 武器
    /// </summary>
    public class CharacterWeapon : CharacterModule
    {
        /// <summary>
        /// Shared dictionary handed to each Utilities.Select call in Initialization.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        
        [SerializeField]
        private CanvasGroup _canvasGroup;

        /// <summary>
        /// Slider fill sprites; SetConfig reads indices 0 to 2, so the list needs at least three
        /// entries.
        /// </summary>
        [SerializeField] 
        private List<Sprite> _backs = new List<Sprite>();

        /// <summary>
        /// Hit markers on the slider; SetLine activates one per CHANNELING_SKILL entry, so it needs
        /// at least as many objects as the longest channel.
        /// </summary>
        [SerializeField] 
        private List<GameObject> _lines = new List<GameObject>();

        private Image _imgOp;
        private Image _icon;
        private Text _name;
        private Text _txtHitCount;
        private Text _time;
        /// <summary>
        /// Last value written to _time, with NaN meaning none; since NaN equals nothing, SetTime
        /// always writes on the first call after a reset.
        /// </summary>
        private float _lastShownDuration = float.NaN;

        private GameObject _btnCancel;

        private Slider _cd;

        private Image _imgSliderFill;

        private int _round = 1;
        private Skill.CountDown _countDown;

        /// <summary>
        /// 參照Weapon.WeamponConfig屬性來填充UI的元素
        /// </summary>
        public Weapon.WeamponConfig Config;

        /// <summary>
        /// Same object as Config after SetConfig; OnClickCancel reads this one.
        /// </summary>
        private Weapon.WeamponConfig _config;

        private BounceCharacter bounceCharacter;

        public Action<CharacterWeapon> TimeUpAction;

        /// <summary>
        /// Set by SetConfig when the skill has channeling entries but no HitRound yet; while true,
        /// CountDownEnd leaves the panel up.
        /// </summary>
        private bool _isWattingChannelingSkill;

        private bool _isSelf;

        private bool _fadeOut;

        private GameObject _interruption;
        private GameObject _interruptionSkills;
        private GameObject _antiBreakValue;
        private Text _txtAttack;
        private Text _txtInterruptionValue;
        private Text _txtAntiBreakValue;

        private void Awake()
        {
            Initialization();
        }

        public void ShowCasting()
        {
            _canvasGroup.alpha = 1;
        }

        public void HideCasting()
        {
            _canvasGroup.alpha = 0;
        }

        public void SetCountDownSpeed(float timeScale)
        {
            _countDown.CountdownSpeed = timeScale;
        }

        public void SetCountDownReplay()
        {
            _countDown.StartCountdown();
        }

        public void SetCountDownStop()
        {
            _countDown.StopCountdown();
        }

        /// <summary>
        /// Order matters: the bounce is reset and every badge hidden first, so values from a
        /// previous skill never show through. The countdown is started before the HitRound check,
        /// so it runs even when the panel is not bounced in.
        /// </summary>
        public void SetConfig(Weapon.WeamponConfig config, bool isSelf, bool isFadeOut, bool isSkillRelease)
        {
            bounceCharacter.ResetBounce();

            _config   = config;

            _antiBreakValue.gameObject.SetActive(false);
            _interruptionSkills.gameObject.SetActive(false);
            _interruption.gameObject.SetActive(false);
            _imgOp.gameObject.SetActive(false);
            _isBreak  = false;
            ResetLine();

            _isSelf = isSelf;

            _fadeOut = isFadeOut;

            // Precondition: config.ID has a SkillTable row, since skillClass is used directly
            // below.
            SkillClass skillClass = Singleton.Singleton<SkillTable>.Inst.FindDataByID(config.ID);
            SetLine(skillClass, isSkillRelease);

            // A channeling skill with no HitRound yet makes CountDownEnd ignore the countdown's
            // end, so the panel stays until a break, cancel or reset.
            if (skillClass.CHANNELING_SKILL.Count > 0 && config.HitRound == null)
            {
                _isWattingChannelingSkill = true;
            }
            else
            {
                _isWattingChannelingSkill = false;
            }

            _round             = 1;
            Config             = config;
            _icon.sprite       = config.Icon;
            _name.text         = string.Format("{0} Lv.{1}", config.Name, config.SkillLevel);
            // The slider starts at CountdownFrom and spans TimeDuration, while the countdown
            // component runs from config.CountdownTo to config.CountdownFrom, its two ends swapped
            // relative to the config's names.
            _cd.value          = config.CountdownFrom;
            _cd.maxValue       = config.TimeDuration;
            _countDown.CountdownFrom = config.CountdownTo;
            _countDown.CountdownTo = config.CountdownFrom;

            // During the tutorial the cancel button is hidden whatever CanCancel says.
            if (Singleton.Singleton<TutorialData>.Inst.IsTutorial)
            {
                _btnCancel.gameObject.SetActive(false);
            }
            else
            {
                _btnCancel.gameObject.SetActive(config.CanCancel);
            }


            _countDown.Initialization();
            _countDown.StartCountdown();

            // A HitRound holding exactly one 0 returns here: no bounce-in, the badges stay hidden
            // as set above, and the countdown is already running.
            if (config.HitRound != null)
            {
                if (config.HitRound.Count == 1 && config.HitRound[0] == 0)
                {
                    return;
                }
                else
                {
                    bounceCharacter.BounceIn(() =>
                    {
                    });
                }
            }
            else
            {
                bounceCharacter.BounceIn(() =>
                {
                });
            }

            // Unlisted skill types keep _backs[0]; types 20 and 24 use index 2 and types 21 to 23
            // index 1.
            Sprite back = _backs[0];
            switch (skillClass.SKILL_TYPE)
            {
                case 10:
                    //通常
                    back = _backs[0];
                    break;
                case 20:
                case 24:
                    //防禦
                    back = _backs[2];
                    break;
                case 21:
                case 22:
                case 23:
                    //攻擊
                    back = _backs[1];
                    break;
            }

            _imgSliderFill.sprite = back;

            // A zero Attack hides the badge; when SPECIAL_EFFECT contains 7 the badge shows "^" in
            // place of the number.
            if (config.Attack == 0)
            {
                _interruption.gameObject.SetActive(false);
            }
            else
            {
                _interruption.gameObject.SetActive(true);
                if (skillClass.SPECIAL_EFFECT.Contains(7))
                {
                    _txtAttack.text = "^";
                }
                else
                {
                    _txtAttack.text = config.Attack.ToString();
                }
            }

            // _imgOp turns on when either value is positive; the branches below can switch it off
            // again for skill types 22 and 23, or on for the special-effect cases.
            if (config.InterruptionValue > 0 || config.AntiBreakValue > 0)
            {
                _imgOp.gameObject.SetActive(true);
            }

            // The figure shown depends on countdown direction: InterruptionValue when
            // CountdownFrom exceeds CountdownTo, InterruptionValueForChannelingSkills otherwise.
            if (config.InterruptionValue == 0)
            {
                _interruptionSkills.gameObject.SetActive(false);
            }
            else
            {
                _interruptionSkills.gameObject.SetActive(true);
                if (config.CountdownFrom > config.CountdownTo)
                {
                    _txtInterruptionValue.text = config.InterruptionValue.ToString();
                }
                else
                {
                    _txtInterruptionValue.text = config.InterruptionValueForChannelingSkills.ToString();
                }
            }

            // Skill types 22 and 23 always hide the anti-break badge and _imgOp. Here
            // SPECIAL_EFFECT 1 or 7 forces "^", while in the other branch SPECIAL_EFFECT 2 does;
            // failing that, the badge shows AntiBreakValue when non-zero.
            if (config.CountdownFrom > config.CountdownTo)
            {
                if (skillClass.SKILL_TYPE == 22 || skillClass.SKILL_TYPE == 23)
                {
                    _antiBreakValue.gameObject.SetActive(false);
                    _imgOp.gameObject.SetActive(false);
                }
                else if (skillClass.SPECIAL_EFFECT.Contains(1) || skillClass.SPECIAL_EFFECT.Contains(7))
                {
                    //有武器穿防技能特殊項目時(職業專用技)
                    _txtAntiBreakValue.text = "^";
                    _antiBreakValue.gameObject.SetActive(true);
                    _imgOp.gameObject.SetActive(true);
                }
                else if (config.AntiBreakValue == 0)
                {
                    _antiBreakValue.gameObject.SetActive(false);
                }
                else
                {
                    _antiBreakValue.gameObject.SetActive(true);
                    _txtAntiBreakValue.text = config.AntiBreakValue.ToString();
                }
            }
            else
                //持續技
            {
                if (skillClass.SKILL_TYPE == 22 || skillClass.SKILL_TYPE == 23)
                {
                    _antiBreakValue.gameObject.SetActive(false);
                    _imgOp.gameObject.SetActive(false);
                }
                else if (skillClass.SPECIAL_EFFECT.Contains(2))
                {
                    //有通常技特殊項目時(職業專用技)
                    _txtAntiBreakValue.text = "^";
                    _antiBreakValue.gameObject.SetActive(true);
                    _imgOp.gameObject.SetActive(true);
                }
                else if (config.AntiBreakValue == 0)
                {
                    _antiBreakValue.gameObject.SetActive(false);
                }
                else
                {
                    _antiBreakValue.gameObject.SetActive(true);
                    _txtAntiBreakValue.text = config.AntiBreakValue.ToString();
                }
            }

            // Rebuilds are queued after every text and visibility change, so the badges are laid
            // out with their final contents.
            BaseService.LayoutRebuildBatcher.RequestRebuild(_interruptionRect);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_interruptionSkillsRect);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_antiBreakValueRect);
            BaseService.LayoutRebuildBatcher.RequestRebuild(_layout);
        }

        /// <summary>
        /// Resolves child objects by name under this transform. _imgSliderFill is looked up under
        /// _cd and _countDown is taken from the slider object, so _cd must be resolved before both.
        /// Completion is wired to CountDownEnd, and the refresh, descending and ascending events to
        /// RefreshTime, SetDescendingTime and SetAscendingTime.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            _imgOp = Utilities.Select(RootTransformCache, transform, "img_Op").GetComponent<Image>();
            _icon = Utilities.Select(RootTransformCache, transform, "img_icon").GetComponent<Image>();
            _name = Utilities.Select(RootTransformCache, transform, "txt_name").GetComponent<Text>();
            _txtHitCount = Utilities.Select(RootTransformCache, transform, "txt_HitCount").GetComponent<Text>();
            _cd = Utilities.Select(RootTransformCache, transform, "slider_cd").GetComponent<Slider>();
            _imgSliderFill = Utilities.Select(RootTransformCache, _cd.transform, "Fill").GetComponent<Image>();
            _btnCancel = Utilities.Select(RootTransformCache, transform, "btn_cancel");
            _time = Utilities.Select(RootTransformCache, transform, "txt_Time").GetComponent<Text>();
            _lastShownDuration = float.NaN;
            _interruption = Utilities.Select(RootTransformCache, transform, "interruption");
            _interruptionSkills = Utilities.Select(RootTransformCache, transform, "interruptionSkills");
            _antiBreakValue = Utilities.Select(RootTransformCache, transform, "antiBreakValue");
            _interruptionRect = Utilities.Select(RootTransformCache, transform, "interruption").GetComponent<RectTransform>();
            _interruptionSkillsRect = Utilities.Select(RootTransformCache, transform, "interruptionSkills").GetComponent<RectTransform>();
            _antiBreakValueRect = Utilities.Select(RootTransformCache, transform, "antiBreakValue").GetComponent<RectTransform>();
            _txtAttack = Utilities.Select(RootTransformCache, transform, "txt_interruption").GetComponent<Text>();
            _txtInterruptionValue = Utilities.Select(RootTransformCache, transform, "txt_interruptionSkills").GetComponent<Text>();
            _txtAntiBreakValue = Utilities.Select(RootTransformCache, transform, "txt_antiBreakValue").GetComponent<Text>();
            _layout = Utilities.Select(RootTransformCache, transform, "layout").GetComponent<RectTransform>();

            bounceCharacter = gameObject.GetComponent<BounceCharacter>();

            // Requires a ClickEvent component on btn_cancel.
            _btnCancel.GetComponent<ClickEvent>().OnClickCall = OnClickCancel;

            _countDown = _cd.GetComponent<Skill.CountDown>();
            _countDown.CountdownCompleteEvent.AddListener(CountDownEnd);
            _countDown.CountdownRefreshEvent.AddListener(RefreshTime);
            _countDown.DescendingEvent.AddListener(SetDescendingTime);
            _countDown.AscendingEvent.AddListener(SetAscendingTime);

            bounceCharacter.ResetColor();
        }

        

        #region UI排列

        RectTransform _layout;
        RectTransform _interruptionRect;
        RectTransform _interruptionSkillsRect;
        RectTransform _antiBreakValueRect;

        #endregion

        public override void RegisterEvent()
        {
            base.RegisterEvent();
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
        }

        /// <summary>
        /// True from a break until its bounce finishes; blocks a second BreakSkill while the first
        /// is still playing.
        /// </summary>
        private bool _isBreak;

        /// <summary>
        /// 破防武器
        /// </summary>
        public void BreakSkill(int releaseID, bool isFail=false)
        {
            if (Config == null)
            {
                return;
            }

            Log(string.Format("BreakSkill ConfigID:{0}  releaseID:{1}", Config.ReleaseID, releaseID));
            if (Config.ReleaseID != releaseID)
            {
                return;
            }

            Log(string.Format("BreakSkill:{0}", _isBreak));
            if (_isBreak)
            {
                return;
            }

            _isBreak = true;

            _countDown.StopCountdown();
            bounceCharacter.IsPlayingFail = isFail;
            bounceCharacter.PlayBounce(() =>
            {
                Log(string.Format("BreakSkill Finish:{0}", _isBreak));
                _isBreak = false;
                TimeUpAction?.Invoke(this);
            });

            if (_isSelf)
            {
                CharacterUserStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterUserStatus.Inst.RemoveState(CharacterState.Casting);
            }
            else
            {
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Casting);
            }
        }

        /// <summary>
        /// 自主取消武器
        /// </summary>
        public void CancelSkill(int releaseID)
        {
            if (Config == null || Config.ReleaseID != releaseID)
            {
                return;
            }

            Log(string.Format("CancelSkill:{0}", _isBreak));
            _countDown.StopCountdown();
            bounceCharacter.BounceOutAsync(() =>
            {
                Log(string.Format("CancelSkill Finish:{0}", _isBreak));
                _isBreak = false;
                TimeUpAction?.Invoke(this);
            }, false);

            if (_isSelf)
            {
                CharacterUserStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterUserStatus.Inst.RemoveState(CharacterState.Casting);
            }
            else
            {
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Casting);
            }
        }

        /// <summary>
        /// Stops everything at once, with no bounce animation and no TimeUpAction call.
        /// </summary>
        public void ResetBounceCharacter()
        {
            _isBreak = false;
            _countDown.StopCountdown();
            if (_isSelf)
            {
                CharacterUserStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterUserStatus.Inst.RemoveState(CharacterState.Casting);
            }
            else
            {
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Casting);
            }

            bounceCharacter.ResetBounce();
        }

        /// <summary>
        /// While waiting for a channeling round only the time label is cleared. Otherwise the panel
        /// bounces out, TimeUpAction fires when that finishes, and the status flags are cleared
        /// right away rather than after the animation.
        /// </summary>
        private void CountDownEnd()
        {
            _time.text = "";
            _lastShownDuration = float.NaN;
            if (_isWattingChannelingSkill)
            {
                return;
            }

            bounceCharacter.BounceOutAsync(() =>
            {
                TimeUpAction?.Invoke(this);
            }, false);

            if (_isSelf)
            {
                CharacterUserStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterUserStatus.Inst.RemoveState(CharacterState.Casting);
            }
            else
            {
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Channeling);
                CharacterEnemyStatus.Inst.RemoveState(CharacterState.Casting);
            }
        }

        private void RefreshTime(float currentTime)
        {
            if (Config.HitRound != null)
            {
                int channelingRound = Config.HitRound.Count;
            }
        }

        /// <summary>
        /// Sends a cancel request for the current release ID to the server and does not touch the
        /// panel itself.
        /// </summary>
        private void OnClickCancel()
        {
            List<int> list = new List<int>();
            list.Add(_config.ReleaseID);
            ClientSend.Inst.UserCancelSkill(list);
        }

        /// <summary>
        /// Rounds to one decimal before SetTime, so updates within the same tenth write the label
        /// only once.
        /// </summary>
        private void SetDescendingTime(float time)
        {
            float sec = (float)Math.Round(time, 1);
            SetTime(sec);
        }
        /// <summary>
        /// Turns elapsed time into remaining time: with TimeDuration 5 and time 1.23, 5 - 1.23 =
        /// 3.77 rounds to 3.8 and the label reads 3.8s.
        /// </summary>
        private void SetAscendingTime(float time)
        {
            float sec = (float)Math.Round(Config.TimeDuration - time, 1);
            SetTime(sec);
        }

        private void SetTime(float duration)
        {
            if (duration == _lastShownDuration)
            {
                return;
            }

            _lastShownDuration = duration;
            // Invariant culture keeps the decimal point a dot under any locale.
            _time.text = duration.ToString("0.0", CultureInfo.InvariantCulture) + "s";
        }

        #region 線
        /// <summary>
        /// 重置線
        /// </summary>
        private void ResetLine()
        {
            // Hides every marker and moves it back to the origin, so markers left by a previous
            // skill with more hits do not linger.
            foreach(GameObject line in _lines)
            {
                line.SetActive(false);
                line.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 0);
            }
        }

        /// <summary>
        /// 設置線與數量
        /// </summary>
        private void SetLine(SkillClass skillClass,bool isSkillRelease)
        {
            // Only skill types 10, 20, 21 and 24 get a hit count; other types clear the label.
            switch (skillClass.SKILL_TYPE)
            {
                case 10:
                case 20:
                case 21:
                case 24:
                    int count = skillClass.CHANNELING_SKILL.Count;
                    if (count > 0)
                    {
                        _txtHitCount.text = string.Format("{0}Hit", count);
                        // Markers are placed only when isSkillRelease is true; otherwise only the
                        // count text changes.
                        if (isSkillRelease)
                        {
                            // The second value of the last CHANNELING_SKILL entry is the total,
                            // and each marker sits at x = 150 - 300 * time / total. Example: times
                            // 1, 2 and 4 give 75, 0 and -150, so the last marker lands at -150,
                            // and a time of 0 would land at 150.
                            float timeAll = skillClass.CHANNELING_SKILL[count - 1][1];

                            List<float> lineSize = new List<float>();
                            // A zero total skips placement, so no marker is shown and no division
                            // by zero happens.
                            if (timeAll > 0)
                            {
                                for (int i = 0; i < count; i++)
                                {
                                    float time = skillClass.CHANNELING_SKILL[i][1];
                                    float persentage = time / timeAll;
                                    float size = 300 - 300 * persentage;
                                    lineSize.Add(size - 150);
                                }

                                for (int i = 0; i < lineSize.Count; i++)
                                {
                                    _lines[i].SetActive(true);
                                    _lines[i].GetComponent<RectTransform>().localPosition = new Vector3(lineSize[i], -8, 0);
                                }
                            }
                        }
                    }
                    else
                    {
                        _txtHitCount.text = "";
                    }
                    break;
                default:
                    _txtHitCount.text = "";
                    break;
            }
        }
        #endregion

        private void Log(string msg)
        {
        }
    }
}
