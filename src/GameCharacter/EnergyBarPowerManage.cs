/*
 * Drives an energy bar through changes of power level (1 to 4) and percentage, splitting each
 * change into animated segments and playing level-up or level-down effects. SetPower turns a
 * before/after pair into one or two PowerDataInfo segments held in powerDataInfos. The head
 * segment is shown by ShowPower, which draws the before state, waits ShowPowerSpeed milliseconds
 * and then applies the after state. When the bar UI raises OnAnimationComplete,
 * HandlePowerAnimationComplete drops the head and shows the next segment, so the list works as a
 * first-in, first-out queue. The queue only advances after SetData's first call has subscribed
 * that handler; _showPowerCts lets any reset cancel a segment that is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Microlight.MicroBar;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Animation = UnityEngine.Animation;
using Color = UnityEngine.Color;
using Component = UnityEngine.Component;
using Utilities = Utility.Other.Utilities;

namespace GameCharacter
{
    /// <summary>
    /// Lives on a character but takes its bar UI and data modules from the child Character on the
    /// group_BarPower node, not from its own character.
    /// </summary>
    public class EnergyBarPowerManage : CharacterModule
    {
        /// <summary>
        /// Pause in milliseconds between a segment's before state and its after state;
        /// UniTask.Delay reads it as milliseconds, so 100 gives a 0.1-second pause.
        /// </summary>
        public int ShowPowerSpeed = 100;
        /// <summary>
        /// Selects the event set: true sends the User* events, plays the level_up/level_down sounds
        /// and raises RankLevelEvent; false sends only the Player* events.
        /// </summary>
        public bool IsPowerEvent;
        
        // 能量阶级
        protected Character characterPower;
        private SkeletonGraphic spine_RoleLevel;
        private Image img_EnergyLevel;
        private Image img_EnergyBg;
        
        /// <summary>
        /// Set by the first SetData call and not cleared afterwards; it separates the one-time
        /// setup from later resets.
        /// </summary>
        private bool _init;
        /// <summary>
        /// Pending display segments; index 0 is the one currently animating, and a non-empty list
        /// makes SetPower append instead of starting a new display.
        /// </summary>
        private List<PowerDataInfo> powerDataInfos = new List<PowerDataInfo>();
        /// <summary>
        /// Sentinel for "no level recorded"; because it is below every level from 1 to 4, the
        /// _afterPowerLevel &gt; afterPowerLevel test is false while nothing is recorded.
        /// </summary>
        private const int _afterPowerLevelCheck = -100;
        /// <summary>
        /// Level recorded by an earlier segment in ShowAffterPower and compared against later
        /// segments to decide on extra up/down events; it returns to the sentinel once used.
        /// </summary>
        private int _afterPowerLevel = _afterPowerLevelCheck;
        /// <summary>
        /// Replaced by CancelShowPower, so a ShowPower still waiting on the old token stops before
        /// it applies its after state.
        /// </summary>
        private CancellationTokenSource _showPowerCts = new CancellationTokenSource();
        // 能量条
        private EnergyBarPowerUI energyBarPowerUI;
        // 能量条资料
        private EnergyBarPowerData energyBarPowerData;

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Cancels any pending ShowPower wait so it returns instead of updating the bar after
            // destruction.
            _showPowerCts.Cancel();
            _showPowerCts.Dispose();
        }
        
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            // Nodes are found by name under this transform through NodeCache. Image and Character
            // components are added if missing, but spine_RoleLevel uses GetComponent, so that node
            // must already carry a SkeletonGraphic for the role-level methods to work.
            // characterPower has to be set before the two FindModule calls below.
            base.Initialization();
            // 等级接口
            characterPower = Utilities.Select(NodeCache, transform, "group_BarPower").GetOrAddComponent<Character>();
            img_EnergyLevel = Utilities.Select(NodeCache, transform, "img_EnergyLevel").GetOrAddComponent<Image>();
            img_EnergyBg = Utilities.Select(NodeCache, transform, "img_EnergyBg").GetOrAddComponent<Image>();
            spine_RoleLevel = Utilities.Select(NodeCache, transform, "spine_RoleLevel").GetComponent<Spine.Unity.SkeletonGraphic>();
            // 取得能量条UI
            energyBarPowerUI = characterPower.FindModule<EnergyBarPowerUI>();
            // 取得能量条资料
            energyBarPowerData = characterPower.FindModule<EnergyBarPowerData>();
        }

        /// <summary>
        /// Forwards to the bar UI, which toggles the flashing Animation on its scale modules with
        /// ID 500.
        /// </summary>
        public void SetSkillEnergy(bool active = false)
        {
            energyBarPowerUI.EnergyBarFlashing(active);
        }

        /// <summary>
        /// 设置资料
        /// </summary>
        /// <param name="powerLevel"></param>
        /// <param name="power"></param>
        public void SetData(int powerLevel = 0, float power = 0)
        {   
            // Cancels any segment still waiting to apply and empties the queue, so a pending
            // segment does not land after this reset.
            CancelShowPower();

            powerDataInfos.Clear();
            if(_init)
            {    
                // Later calls reset the bar. The role spine loop takes the raw powerLevel, so
                // levels outside 1 to 4 leave its track empty. The level sprite takes a clamped
                // value, so 0 shows the level-1 sprite.
                SetRoleLevel(powerLevel);
                SetLevel(Mathf.Clamp(powerLevel , 1 , 4));
    
                // Forgets any level recorded by earlier segments, so the next ShowAffterPower
                // starts from the sentinel.
                _afterPowerLevel = _afterPowerLevelCheck;
                energyBarPowerData.PowerType = EnergyBarPowerType.Basic;
                energyBarPowerData.PowerPercent = 0;
                energyBarPowerUI.Refresh(false);
            } else
            {
                // First call only: sets the sprite and the bar maximum but leaves the percentage
                // and the spine as they are. The handler is subscribed exactly once because _init
                // then blocks this branch.
                SetLevel(Mathf.Clamp(powerLevel , 1 , 4));
    
                energyBarPowerData.EnergyBarMAX = 100;
                
                energyBarPowerUI.OnAnimationComplete += HandlePowerAnimationComplete;
                _init = true;
            }
        }

        /// <summary>
        /// 关闭最大条
        /// </summary>
        public void CloseMax()
        {
            energyBarPowerUI.CloseMax();
        }

        /// <summary>
        /// Does nothing when before and after are equal. Example with an empty queue: (1, 60) to
        /// (2, 30) resets the bar, queues (1,60→1,100) and (1,0→2,30), and shows the first segment;
        /// the second starts when the UI reports that the fill animation is done.
        /// </summary>
        public void SetPower(int beforePowerLevel = 0, float beforePowerPercent = 0,
            int afterPowerLevel = 0, float afterPowerPercent = 0)
        {
            if (characterPower)
            {
                // 如果前后能量值不同
                if (beforePowerLevel != afterPowerLevel || beforePowerPercent != afterPowerPercent)
                {
                    // A display is already running, so the new segments join the back of the queue
                    // and play after the current ones.
                    if (powerDataInfos != null && powerDataInfos.Count > 0)
                    {
                        CheckePowerLevel(beforePowerLevel, beforePowerPercent, afterPowerLevel, afterPowerPercent);
                    }
                    else if (powerDataInfos == null || powerDataInfos.Count == 0)
                    {
                        // Idle: resets the bar, builds the segments and starts the head segment
                        // directly; the remaining segments follow through
                        // HandlePowerAnimationComplete.
                        ResetPower();

                        if (powerDataInfos == null)
                        {
                            powerDataInfos = new List<PowerDataInfo>();
                        }
                        else
                        {
                            powerDataInfos.Clear();
                        }
                        
                        CheckePowerLevel(beforePowerLevel, beforePowerPercent, afterPowerLevel, afterPowerPercent);

                        ShowPower(powerDataInfos[0].BeforePowerLevel, powerDataInfos[0].BeforePowerPercent,
                            powerDataInfos[0].AfterPowerLevel, powerDataInfos[0].AfterPowerPercent);
                    }
                }
            }
        }

        /// <summary>
        /// Jumps the bar straight to a level and drops queued segments; levels below 1 are ignored.
        /// The bar is drawn at 0% of the level with the matching sprite and a PowerChange event.
        /// Then, if powerPercent is above 0, a single same-level segment from 0 to powerPercent is
        /// animated; the queue was just cleared, so SetPower starts it at once.
        /// </summary>
        public void RestorePower(int powerLevel, float powerPercent)
        {
            if (!characterPower || powerLevel < 1)
            {
                return;
            }

            CancelShowPower();
            ResetPower();
            powerDataInfos.Clear();
            ShowBeforePower(powerLevel, 0);
            SetLevel(powerLevel);
            
            // PowerType here is the one ShowBeforePower just derived from powerLevel, which is
            // Basic for levels above 4.
            GameCharacterEvent.Trigger(IsPowerEvent
                ? GameCharacterEventType.UserPowerChange
                : GameCharacterEventType.PlayerPowerChange, false, energyBarPowerData.PowerType);
                
            if (powerPercent > 0)
            {
                SetPower(powerLevel, 0, powerLevel, powerPercent);
            }
        }

        /// <summary>
        /// Appends segments to powerDataInfos. A change within one level gives one segment. Going
        /// up fills the old level to 100, then runs a second segment from 0 that still carries the
        /// old level as BeforePowerLevel, so ShowAffterPower sees before &lt; after and fires the
        /// level-up. Going down, for example (3,20) to (2,70), gives (3,20→3,0) and (2,100→2,70).
        /// Jumps of several levels still give only two segments.
        /// </summary>
        private void CheckePowerLevel(int beforePowerLevel = 0, float beforePowerPercent = 0,
            int afterPowerLevel = 0, float afterPowerPercent = 0)
        {
            if (afterPowerLevel - beforePowerLevel != 0)
            {
                if (afterPowerLevel > beforePowerLevel)
                {
                    var firstSegment = new PowerDataInfo
                    {
                        BeforePowerLevel = beforePowerLevel,
                        BeforePowerPercent = beforePowerPercent,
                        AfterPowerLevel = beforePowerLevel,
                        AfterPowerPercent = 100
                    };

                    var secondSegment = new PowerDataInfo
                    {
                        BeforePowerLevel = beforePowerLevel,
                        BeforePowerPercent = 0,
                        AfterPowerLevel = afterPowerLevel,
                        AfterPowerPercent = afterPowerPercent
                    };
                    
                    powerDataInfos.Add(firstSegment);
                    powerDataInfos.Add(secondSegment);
                }
                else
                {
                    var firstSegment = new PowerDataInfo
                    {
                        BeforePowerLevel = beforePowerLevel, 
                        BeforePowerPercent = beforePowerPercent,
                        AfterPowerLevel = beforePowerLevel, 
                        AfterPowerPercent = 0
                    };

                    var secondSegment = new PowerDataInfo
                    {
                        BeforePowerLevel = afterPowerLevel, 
                        BeforePowerPercent = 100,
                        AfterPowerLevel = afterPowerLevel, 
                        AfterPowerPercent = afterPowerPercent
                    };

                    powerDataInfos.Add(firstSegment);
                    powerDataInfos.Add(secondSegment);
                }
            }
            else
            {
                var data = new PowerDataInfo
                {
                    BeforePowerLevel = beforePowerLevel, 
                    BeforePowerPercent = beforePowerPercent,
                    AfterPowerLevel = afterPowerLevel, 
                    AfterPowerPercent = afterPowerPercent
                };
                
                powerDataInfos.Add(data);
            }
        }

        /// <summary>
        /// 显示
        /// </summary>
        /// <param name="beforePowerLevel"></param>
        /// <param name="beforePowerPercent"></param>
        /// <param name="afterPowerLevel"></param>
        /// <param name="afterPowerPercent"></param>
        private async void ShowPower(int beforePowerLevel = 0, float beforePowerPercent = 0,
            int afterPowerLevel = 0, float afterPowerPercent = 0)
        {
            // The token is captured before the await, so a CancelShowPower during the delay
            // cancels this wait even though _showPowerCts is replaced. Callers do not wait for
            // this async void method. SuppressCancellationThrow turns cancellation into a true
            // result instead of an exception, and that path skips the after state.
            var token = _showPowerCts.Token;

            ShowBeforePower(beforePowerLevel, beforePowerPercent);

            var waitResult = await UniTask.Delay(ShowPowerSpeed, cancellationToken: token).SuppressCancellationThrow();
            if (waitResult)
            {
                return;
            }

            ShowAffterPower(beforePowerLevel, beforePowerPercent, afterPowerLevel, afterPowerPercent);
        }

        /// <summary>
        /// 显示能量值变化前状态
        /// </summary>
        /// <param name="beforePowerLevel"></param>
        /// <param name="beforePowerPercent"></param>
        private void ShowBeforePower(int beforePowerLevel, float beforePowerPercent)
        {
            // Levels outside 1 to 4 keep this Basic default.
            var powerType = EnergyBarPowerType.Basic;

            switch (beforePowerLevel)
            {
                case 1:
                    powerType = EnergyBarPowerType.Basic;
                    break;
                case 2:
                    powerType = EnergyBarPowerType.Advanced;
                    break;
                case 3:
                    powerType = EnergyBarPowerType.Elite;
                    break;
                case 4:
                    powerType = EnergyBarPowerType.Ulitimate;
                    break;
            } 

            energyBarPowerData.PowerType = powerType;
            energyBarPowerData.PowerPercent = beforePowerPercent;
            // Sets the item's starting fill from the percentage (60 becomes 0.6); ShowAffterPower
            // later animates it to the target.
            energyBarPowerUI.SetBeforeState(beforePowerPercent);
            energyBarPowerUI.RefreshLevel();
        }
        
        /// <summary>
        /// Applies a segment's end state, fires the level up/down sounds, events and spine
        /// animations, then updates the sprite, the data and the fill. The level type comes from
        /// afterPowerLevel, mapped as in ShowBeforePower.
        /// </summary>
        private void ShowAffterPower(int beforePowerLevel = 0, float beforePowerPercent = 0,
            int afterPowerLevel = 0, float afterPowerPercent = 0)
        {
            var powerType = EnergyBarPowerType.Basic;

            switch (afterPowerLevel)
            {
                case 1:
                    powerType = EnergyBarPowerType.Basic;
                    break;
                case 2:
                    powerType = EnergyBarPowerType.Advanced;
                    break;
                case 3:
                    powerType = EnergyBarPowerType.Elite;
                    break;
                case 4:
                    powerType = EnergyBarPowerType.Ulitimate;
                    break;
            } 

            // Records the end level for later segments when a segment goes up, starts a level
            // above 1 at 0%, or starts at 100% on its own level. Example: (1,0→2,30) stores 2;
            // (2,100→2,70) also stores 2.
            if (beforePowerLevel < afterPowerLevel ||
                (beforePowerLevel > 1 && beforePowerLevel == afterPowerLevel && beforePowerPercent == 0))
            {
                _afterPowerLevel = afterPowerLevel;
            }
            else if (beforePowerPercent == 100 && beforePowerLevel == afterPowerLevel)
            {
                _afterPowerLevel = afterPowerLevel;
                ShowDownGrade(afterPowerLevel);
            }

            // Fires when an earlier segment recorded a higher level than the one this segment ends
            // on, for example 3 recorded and this segment ends on 2. Clearing the record makes it
            // fire once.
            if (_afterPowerLevel > afterPowerLevel)
            {
                _afterPowerLevel = _afterPowerLevelCheck;
                ShowDownGrade(afterPowerLevel);
                
                if (IsPowerEvent)
                {
                    SoundEvent.Trigger(SoundEventType.On, SceneType.Battle, SoundStateType.None, "level_down");

                    GameCharacterEvent.Trigger(GameCharacterEventType.UserPowerDown, false, powerType);
                }
                else
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerPowerDown, false, powerType);
                }
            }

            // Fires when a positive recorded level is below this segment's end level, or when the
            // segment ends on level 2 with nothing recorded; the record is cleared afterwards.
            if (_afterPowerLevel > 0 && _afterPowerLevel < afterPowerLevel || 
                (afterPowerLevel == 2 && _afterPowerLevel < afterPowerLevel && _afterPowerLevel == _afterPowerLevelCheck))
            {   
                _afterPowerLevel = _afterPowerLevelCheck;

                if (IsPowerEvent)
                {
                    SoundEvent.Trigger(SoundEventType.On, SceneType.Battle, SoundStateType.None, "level_up");

                    GameCharacterEvent.Trigger(GameCharacterEventType.UserPowerUP, false, powerType);
                }
                else
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerPowerUP, false, powerType);
                }
            }
            
            // Main up/down handling, keyed on the segment shapes that CheckePowerLevel builds.
            // before < after is the second half of a level-up; a start at 100% on the same level
            // is the second half of a level-down. Ultimate never triggers the down branch, and on
            // the user side neither does the tutorial.
            if (IsPowerEvent)
            {
                if (beforePowerLevel < afterPowerLevel)
                {
                    SoundEvent.Trigger(SoundEventType.On, SceneType.Battle, SoundStateType.None, "level_up");

                    GameCharacterEvent.Trigger(GameCharacterEventType.UserPowerUP, false, powerType);
                    // The up path passes the old level to RankLevelEvent, while the down path
                    // below passes the new one.
                    RankLevelEvent.Trigger(RankLevelEventType.UserPowerUP, beforePowerLevel); // 玩家能量升级带入表情
                    UpRoleLevel(afterPowerLevel);
                }
                else if (beforePowerLevel >= afterPowerLevel && beforePowerPercent == 100 &&
                         powerType != EnergyBarPowerType.Ulitimate && !Singleton<TutorialData>.Inst.IsTutorial)
                {
                    SoundEvent.Trigger(SoundEventType.On, SceneType.Battle, SoundStateType.None, "level_down");

                    GameCharacterEvent.Trigger(GameCharacterEventType.UserPowerDown, false, powerType);
                    RankLevelEvent.Trigger(RankLevelEventType.UserDownUP, afterPowerLevel); //玩家降表情包
                    DownRoleLevel(afterPowerLevel);
                }
            }
            else
            {
                if (beforePowerLevel < afterPowerLevel)
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerPowerUP, false, powerType);
                    UpRoleLevel(afterPowerLevel);
                }
                else if (beforePowerLevel >= afterPowerLevel && beforePowerPercent == 100 &&
                         powerType != EnergyBarPowerType.Ulitimate)
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerPowerDown, false, powerType);
                    DownRoleLevel(afterPowerLevel);
                }
            }

            // SetLevel clamps, so an after level of 0 or 5 still picks a sprite.
            SetLevel(afterPowerLevel);

            energyBarPowerData.PowerType = powerType;
            energyBarPowerData.PowerPercent = afterPowerPercent;
            
            // Refresh(false) is used when the percentage drops, such as 100 to 0 in the first half
            // of a level-down; rises and unchanged values use the default.
            if (beforePowerPercent - afterPowerPercent > 0f)
            {
                energyBarPowerUI.Refresh(false);
            }
            else
            {
                energyBarPowerUI.Refresh();
            }

            energyBarPowerUI.RefreshLevel();
        }

        /// <summary>
        /// 重置能量
        /// </summary>
        private void ResetPower()
        {
            // Zeroes only the percentage; PowerType, the level sprite and the queue are left to
            // the callers.
            energyBarPowerData.PowerPercent = 0;
            energyBarPowerUI.ResetModule();
        }
        
        /// <summary>
        /// 处理能量动画
        /// </summary>
        private void HandlePowerAnimationComplete(UpdateAnim anim)
        {
            // Runs each time the bar UI reports a finished fill or scale animation. With nothing
            // queued the event is ignored. Otherwise the finished head segment is removed and the
            // next one, if any, is shown, so segments play in order.
            if (powerDataInfos.Count == 0)
            {
                return;
            }

            if (powerDataInfos.Count == 1)
            {
                powerDataInfos.Clear();
            }
            else
            {
                powerDataInfos.RemoveAt(0);
            }

            if (powerDataInfos != null && powerDataInfos.Count > 0)
            {
                var powerDataInfo = powerDataInfos[0];
                ShowPower(powerDataInfo.BeforePowerLevel, powerDataInfo.BeforePowerPercent, powerDataInfo.AfterPowerLevel, powerDataInfo.AfterPowerPercent);
            }
        }

        private void ShowDownGrade(int afterPowerLevel = 0)
        {
        }

        /// <summary>
        /// 设置角色等级
        /// </summary>
        /// <param name="level"></param>
        private void SetRoleLevel(int level)
        {
            // Clearing track 0 and re-initializing the skeleton drops any running up/down
            // animation before the loop is set. Levels outside 1 to 4 leave the track empty.
            spine_RoleLevel.AnimationState.ClearTrack(0);
            spine_RoleLevel.Initialize(true);

            switch (level)
            {
                case 1:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "loop_01", true);
                    break;
                case 2:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "loop_02", true);
                    break;
                case 3:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "loop_03", true);
                    break;
                case 4:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "loop_04", true);
                    break;
            }
        }
        
        /// <summary>
        /// 降级
        /// </summary>
        /// <param name="level"></param>
        private void DownRoleLevel(int level)
        {
            // Plays the one-shot down animation for the level being entered, and its Complete
            // handler then switches track 0 to that level's loop. Only levels 1 to 3 have cases;
            // level 4 and any other level leave the track cleared.
            spine_RoleLevel.AnimationState.ClearTrack(0);
            spine_RoleLevel.Initialize(true);

            switch (level)
            {
                case 1:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "down_01", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_01", true);
                    break;
                case 2:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "down_02", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_02", true); 
                    break;
                case 3:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "down_03", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_03", true); 
                    break;
            }
        }
        
        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="level"></param>
        private void UpRoleLevel(int level)
        {
            // Animation names are offset by one: entering level 2 plays up_01 then loops loop_02,
            // and entering level 4 plays up_03 then loop_04. Level 1 and other values leave the
            // track cleared.
            spine_RoleLevel.AnimationState.ClearTrack(0);
            spine_RoleLevel.Initialize(true);

            switch (level)
            {
                case 2:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "up_01", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_02", true); 
                    break;
                case 3:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "up_02", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_03", true); 
                    break;
                case 4:
                    spine_RoleLevel.AnimationState.SetAnimation(0, "up_03", false).Complete += v => spine_RoleLevel.AnimationState.SetAnimation(0, "loop_04", true); 
                    break;
            }
        }

        private void SetLevel(int level)
        {
            // Example: level 4 uses SpriteLevels[3] and SpriteLevelsBG[1], while levels 1 to 3 use
            // SpriteLevelsBG[0]. SpriteLevels therefore needs at least four entries and
            // SpriteLevelsBG two.
            level = Mathf.Clamp(level, 1, 4);
            
            img_EnergyLevel.sprite  = energyBarPowerData.SpriteLevels[level - 1];
            if (level == 4)
            {
                img_EnergyBg.sprite  = energyBarPowerData.SpriteLevelsBG[1];
            }
            else
            {
                img_EnergyBg.sprite  = energyBarPowerData.SpriteLevelsBG[0];
            }
        }

        public void Reset()
        {
            // Stops any pending segment, resets the bar item through the UI and starts a fresh
            // queue. _init and _afterPowerLevel keep their values, so the completion handler stays
            // subscribed.
            CancelShowPower();
            energyBarPowerUI.ResetModulex();
            powerDataInfos = new List<PowerDataInfo>();
        }

        private void CancelShowPower()
        {
            // Cancel, dispose, then replace: a ShowPower awaiting the old token sees the
            // cancellation and returns, while later ShowPower calls get the new, uncancelled
            // token.
            _showPowerCts.Cancel();
            _showPowerCts.Dispose();
            _showPowerCts = new CancellationTokenSource();
        }
    }
}
