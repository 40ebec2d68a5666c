/*
 * Drives the battle canvas that shows each side's skill weapon, its countdown and its queue of
 * waiting skill icons, reacting only to events from the event manager. Server table events for
 * skill progress, release, break and waiting queues are split per side by comparing each player's
 * account with the enemy and user accounts in GameData. Each event is turned into a WeamponConfig
 * for that side's CharacterWeapon, or into an updated waiting list for its CharacterIconQueue.
 * Waiting entries queued by a waiting-release event are taken out when a progress event with the
 * same release id arrives, and a later release event reuses them. InitializeUI must run before any
 * event arrives, because every handler dereferences the looked-up child components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility;
using Weapon;
using Utility.Other;
using Utility.Singleton;
using BaseService;
using Utility.Event;

namespace QUAMEDOR
{
  /// <summary>
  /// Keeps one weapon and one icon queue per side: the user (local) and the player (enemy).
  /// Per-side waiting lists and the last matched waiting entry carry data from one server event to
  /// the next.
  /// </summary>
  public class CanvasWeapon : BaseUIController, IEventListener<GameEvent>, IEventBase, IEventListener<TimeScaleEvent>, IEventListener<VibrationEvent>, IEventListener<BaseTutorialEvent>, IEventListener<EffectLayerEvent>, IEventListener<BaseServiceEvent>
  {
    /// <summary>
    /// Found by name in InitializeUI; it receives every vibration request once the local vibration
    /// setting allows it.
    /// </summary>
    private CanvasVibration _canvasVibration;
    [SerializeField]
    private GameObject _userWeaponPrefab;
    [SerializeField]
    private GameObject _playerWeaponPrefab;
    /// <summary>
    /// Looked up in InitializeUI with the other named children.
    /// </summary>
    private Transform _weaponTarget;
    private CharacterIconQueue _userIcon;
    private CharacterIconQueue _playerIcon;
    private CharacterWeapon _userWeapon;
    private CharacterWeapon _playerWeapon;
    /// <summary>
    /// Waiting entry taken from the user's list by the last progress event; a release event reads
    /// it only when its release id matches.
    /// </summary>
    private WaittingRelease _userWaitRelease;
    private WaittingRelease _playerWaitRelease;
    /// <summary>
    /// Current waiting releases per side, rebuilt from each waiting-release event and shrunk as
    /// progress events take their entries out.
    /// </summary>
    private List<WaittingRelease> _userWaitReleaseList = new List<WaittingRelease>();
    private List<WaittingRelease> _playerWaitReleaseList = new List<WaittingRelease>();
    /// <summary>
    /// Last waiting-release payload received; kept after the handler returns.
    /// </summary>
    private TableSkillWaittingRelease _skillWait;

    /// <summary>
    /// On logout both icon queues and both waiting lists are emptied. Unlike ClearWaitRelease, the
    /// cached single entries, the enemy mask and the weapons are left as they are.
    /// </summary>
    public void OnEventTrigger(BaseServiceEvent events)
    {
      if (events.Type != BaseServiceEventType.TriggerLogOut)
        return;
      this._playerIcon.Clear();
      this._userIcon.Clear();
      this._playerWaitReleaseList = new List<WaittingRelease>();
      this._userWaitReleaseList = new List<WaittingRelease>();
    }

    /// <summary>
    /// Casting show/hide goes to the side named by IsSelf. The wait-skill mask touches only the
    /// enemy icon queue, so self events of that kind do nothing.
    /// </summary>
    public void OnEventTrigger(EffectLayerEvent events)
    {
      switch (events.Type)
      {
        case EffectLayerEventType.ShowCasting:
          if (events.IsSelf)
          {
            this._userWeapon.ShowCasting();
            break;
          }
          this._playerWeapon.ShowCasting();
          break;
        case EffectLayerEventType.HideCasting:
          if (events.IsSelf)
          {
            this._userWeapon.HideCasting();
            break;
          }
          this._playerWeapon.HideCasting();
          break;
        case EffectLayerEventType.HideWaitSkill:
          // The Unity bool check also skips an icon queue that has been destroyed.
          if (events.IsSelf || !this._playerIcon)
            break;
          this._playerIcon.SetMasked(true);
          break;
        case EffectLayerEventType.ShowWaitSkill:
          if (events.IsSelf || !this._playerIcon)
            break;
          this._playerIcon.SetMasked(false);
          break;
      }
    }

    /// <summary>
    /// Every vibration kind is dropped while the local Vibration setting is off. Time and Size are
    /// passed through only for Do and Pop.
    /// </summary>
    public void OnEventTrigger(VibrationEvent events)
    {
      if (!Singleton<LocalConfig>.Inst.GetData().Vibration)
        return;
      switch (events.Type)
      {
        case VibrationEventType.Do:
          this._canvasVibration.DoVibration(events.Time, events.Size);
          break;
        case VibrationEventType.Pop:
          this._canvasVibration.PopVibration(events.Time, events.Size);
          break;
        case VibrationEventType.Short:
          this._canvasVibration.ShortVibration();
          break;
        case VibrationEventType.HitVibe:
          this._canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
          break;
      }
    }

    /// <summary>
    /// Stop and replay pick a side by comparing the account with CacheData's self account, not with
    /// GameData's user account. Close clears both sides without hiding the canvas.
    /// </summary>
    public void OnEventTrigger(BaseTutorialEvent events)
    {
      switch (events.Type)
      {
        case BaseTutorialType.BattleTutorialSkillProgresStop:
          (events.Account == Singleton<CacheData>.Inst.SelfInfo.Account ? this._userWeapon : this._playerWeapon).SetCountDownStop();
          break;
        case BaseTutorialType.BattleTutorialSkillProgresReplay:
          (events.Account == Singleton<CacheData>.Inst.SelfInfo.Account ? this._userWeapon : this._playerWeapon).SetCountDownReplay();
          break;
        case BaseTutorialType.BattleTutorialSkillProgresClose:
          this._playerIcon.Clear();
          this._userIcon.Clear();
          this._userWeapon.ResetBounceCharacter();
          this._playerWeapon.ResetBounceCharacter();
          this._playerWaitReleaseList = new List<WaittingRelease>();
          this._userWaitReleaseList = new List<WaittingRelease>();
          break;
      }
    }

    /// <summary>
    /// Both countdown and casting time-scale events set the same speed on both weapons, so a
    /// slowdown affects the two sides alike.
    /// </summary>
    public void OnEventTrigger(TimeScaleEvent events)
    {
      switch (events.Type)
      {
        case TimeScaleEventType.SkillCountdown:
        case TimeScaleEventType.SkillCasting:
          this._userWeapon.SetCountDownSpeed(events.TimeScale);
          this._playerWeapon.SetCountDownSpeed(events.TimeScale);
          break;
      }
    }

    public void OnEventTrigger(GameEvent events)
    {
      switch (events.Type)
      {
        // Clears old queues first so a new table starts with empty lists before the casting
        // display and canvas are shown.
        case GameEventType.TableInit:
          this.ClearWaitRelease();
          this._userWeapon.ShowCasting();
          this._playerWeapon.ShowCasting();
          this.ShowCanvas();
          break;
        case GameEventType.TableSkillProgres:
          TableSkillProgres tableSkillProgres = events.TableSkillProgres;
          // The event is skipped only when a nonzero e and a non-empty ErrString come together;
          // either one alone still lets processing continue.
          if (tableSkillProgres.e != 0 && tableSkillProgres.ErrString != "")
            break;
          for (int index = 0; index < tableSkillProgres.Players.Count; ++index)
          {
            SkillProgres skillProgres = tableSkillProgres.Players[index].SkillProgres;
            CharacterWeapon weapon = null;
            Action<CharacterWeapon> timeUpAction = null;
            CharacterIconQueue icon = null;
            bool isSelf = false;
            WaittingRelease waitRelease = null;
            // Captured in a local so the Find lambdas below compare against this player's release
            // id.
            int id = tableSkillProgres.Players[index].SkillProgres.ReleaseID;
            SkillClass classByid = Singleton<SkillTable>.Inst.FindDataByID(skillProgres.SkillID);
            // Players whose skill id is not in SkillTable are skipped, along with their status and
            // icon updates.
            if (classByid != null)
            {
              if (tableSkillProgres.Players[index].Account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
              {
                weapon = this._playerWeapon;
                timeUpAction = new Action<CharacterWeapon>(this.OnPlayerTimeUp);
                icon = this._playerIcon;
                isSelf = false;
                // Find returns null when no waiting entry has this id. Remove(null) then removes
                // nothing, and the config is built without attack or interruption values.
                this._playerWaitRelease = this._playerWaitReleaseList.Find(item => item.ReleaseID == id);
                waitRelease = this._playerWaitRelease;
                this._playerWaitReleaseList.Remove(this._playerWaitRelease);
                if (classByid.CHANNELING_SKILL.Count > 0)
                {
                  List<List<int>> channelingSkill = classByid.CHANNELING_SKILL;
                  int channelingTotal = 0;
                  for (int i = 0; i < channelingSkill.Count; ++i)
                    channelingTotal += channelingSkill[i][1];
                  if (channelingTotal > 0)
                  {
                    Singleton<CharacterEnemyStatus>.Inst.RemoveState(CharacterState.Casting);
                    Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Channeling);
                  }
                  else
                    Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Casting);
                }
                else
                  Singleton<CharacterEnemyStatus>.Inst.AddState(CharacterState.Casting);
              }
              else if (tableSkillProgres.Players[index].Account == Singleton<GameData>.Inst.UserPlayerData.Account)
              {
                weapon = this._userWeapon;
                timeUpAction = new Action<CharacterWeapon>(this.OnUserTimeUp);
                icon = this._userIcon;
                isSelf = true;
                this._userWaitRelease = this._userWaitReleaseList.Find(item => item.ReleaseID == id);
                waitRelease = this._userWaitRelease;
                this._userWaitReleaseList.Remove(this._userWaitRelease);
                if (classByid.CHANNELING_SKILL.Count > 0)
                {
                  List<List<int>> channelingSkill = classByid.CHANNELING_SKILL;
                  int channelingTotal = 0;
                  for (int i = 0; i < channelingSkill.Count; ++i)
                    channelingTotal += channelingSkill[i][1];
                  if (channelingTotal > 0)
                  {
                    Singleton<CharacterUserStatus>.Inst.RemoveState(CharacterState.Casting);
                    Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Channeling);
                  }
                  else
                    Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Casting);
                }
                else
                  Singleton<CharacterUserStatus>.Inst.AddState(CharacterState.Casting);
              }
              else
                continue;
              // Passes the progressing release id to the icon queue before the weapon is
              // configured.
              icon.PragresRemoveID(id);
              WeamponConfig config = new WeamponConfig();
              config.ReleaseID = skillProgres.ReleaseID;
              config.ID = skillProgres.SkillID;
              GameSkinInfo skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(isSelf);
              // If the side has no skin info, or no skeleton entry for this skill, config.Icon
              // keeps its default.
              if (skinInfo != null)
              {
                foreach (GameSkeletonInfo gameSkeletonInfo in skinInfo.SkillSkeletonInfo)
                {
                  if (gameSkeletonInfo.ID == skillProgres.SkillID)
                  {
                    config.Icon = gameSkeletonInfo.Icon_UI;
                    break;
                  }
                }
              }
              config.Name = Singleton<SkillTipTable>.Inst.FindName(skillProgres.SkillID, classByid.SKILL_LEVEL);
              config.Level = classByid.SKILL_LEVEL;
              config.SkillLevel = skillProgres.SkillLevel;
              // TimeArgs[1] is in milliseconds and drives a countdown down to zero; 2500 gives 2.5
              // s. A zero or negative value leaves the duration and start at WeamponConfig's
              // defaults.
              if (skillProgres.TimeArgs[1] > 0L)
              {
                config.TimeDuration = skillProgres.TimeArgs[1] / 1000f;
                config.CountdownFrom = skillProgres.TimeArgs[1] / 1000f;
              }
              config.CountdownTo = 0.0f;
              config.Rank = classByid.SKILL_RANK;
              config.TimeUpAction = timeUpAction;
              if (waitRelease != null)
              {
                // SKILL_TYPE 10 shows the entry's Attack; every other type shows AddHP. Only the
                // first interruption value is used in the progress phase.
                config.Attack = classByid.SKILL_TYPE != 10 ? waitRelease.AddHP : waitRelease.Attack;
                config.InterruptionValue = waitRelease.InterruptionValue[0];
                config.AntiBreakValue = waitRelease.AntiBreak;
              }
              // Progress: never a time-out, fades out, not a release.
              this.OnSkillProgress(config, weapon, false, isSelf, true);
            }
          }
          break;
        case GameEventType.TableSkillRelease:
          TableSkillRelease tableSkillRelease = events.TableSkillRelease;
          if (tableSkillRelease.e != 0 && tableSkillRelease.ErrString != "")
            break;
          for (int index = 0; index < tableSkillRelease.Players.Count; ++index)
          {
            SkillRelease skillRelease = tableSkillRelease.Players[index].SkillRelease;
            // A failed release breaks the matching release id on that side's weapon with the
            // second argument true. The null checks guard against a weapon that was never found.
            if (tableSkillRelease.Players[index].State == "Fail")
            {
              int releaseId = skillRelease.ReleaseID;
              bool flag = true;
              if (tableSkillRelease.Players[index].Account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
              {
                if (this._playerWeapon != null && flag)
                  this._playerWeapon.BreakSkill(releaseId, true);
              }
              else if (tableSkillRelease.Players[index].Account == Singleton<GameData>.Inst.UserPlayerData.Account && this._userWeapon != null && flag)
                this._userWeapon.BreakSkill(releaseId, true);
            }
            else
            {
              CharacterWeapon weapon = null;
              Action<CharacterWeapon> timeUpAction = null;
              WaittingRelease waittingRelease = null;
              bool isTimeOut = true;
              bool isSelf = false;
              int releaseId = tableSkillRelease.Players[index].SkillRelease.ReleaseID;
              if (tableSkillRelease.Players[index].Account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
              {
                weapon = this._playerWeapon;
                timeUpAction = new Action<CharacterWeapon>(this.OnPlayerTimeUp);
                isSelf = false;
                // Unlike progress, release does not search the waiting list. It reuses the entry
                // matched by the last progress event, and only if the ids agree.
                if (this._playerWaitRelease?.ReleaseID == releaseId)
                  waittingRelease = this._playerWaitRelease;
              }
              else if (tableSkillRelease.Players[index].Account == Singleton<GameData>.Inst.UserPlayerData.Account)
              {
                weapon = this._userWeapon;
                timeUpAction = new Action<CharacterWeapon>(this.OnUserTimeUp);
                isSelf = true;
                if (this._userWaitRelease?.ReleaseID == releaseId)
                  waittingRelease = this._userWaitRelease;
              }
              else
                continue;
              SkillClass classByid = Singleton<SkillTable>.Inst.FindDataByID(skillRelease.SkillID);
              if (classByid != null)
              {
                WeamponConfig config = new WeamponConfig();
                config.ReleaseID = skillRelease.ReleaseID;
                config.ID = skillRelease.SkillID;
                config.SkillLevel = skillRelease.SkillLevel;
                GameSkinInfo skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(isSelf);
                if (skinInfo != null)
                {
                  foreach (GameSkeletonInfo gameSkeletonInfo in skinInfo.SkillSkeletonInfo)
                  {
                    if (gameSkeletonInfo.ID == skillRelease.SkillID)
                    {
                      config.Icon = gameSkeletonInfo.Icon_UI;
                      break;
                    }
                  }
                }
                config.Name = Singleton<SkillTipTable>.Inst.FindName(skillRelease.SkillID, skillRelease.SkillLevel);
                config.Level = classByid.SKILL_LEVEL;
                // HitTimeArgs needs at least one entry, because both the first and the last are
                // indexed.
                int lastHitIndex = skillRelease.HitTimeArgs.Count - 1;
                long firstHitStart = skillRelease.HitTimeArgs[0][0];
                // Span from the first hit's start ([0]) to the last hit's [2], in ms. For example,
                // 1000 and 4000 give 3 s, shown counting up from 0 to 3.
                float duration = (skillRelease.HitTimeArgs[lastHitIndex][2] - firstHitStart) / 1000f;
                config.TimeDuration = duration;
                config.CountdownFrom = 0.0f;
                config.CountdownTo = duration;
                config.HitCount = skillRelease.HitMaxCount;
                List<int> intList = new List<int>();
                for (int i = 0; i < skillRelease.HitTimeArgs.Count; ++i)
                  intList.Add((int) skillRelease.HitTimeArgs[i][1]);
                config.HitRound = intList;
                config.TimeUpAction = timeUpAction;
                config.Rank = classByid.SKILL_RANK;
                bool canCancel = false;
                foreach (int effect in classByid.SPECIAL_EFFECT)
                {
                  // CanCancel is set when SPECIAL_EFFECT contains 3, wherever it appears in the
                  // list.
                  if (effect == 3)
                    canCancel = true;
                }
                config.CanCancel = canCancel;
                // Only a release with a single hit entry is handled as a time-out; multi-hit
                // releases are not.
                if (config.HitRound.Count > 1)
                  isTimeOut = false;
                if (waittingRelease != null)
                {
                  config.Attack = classByid.SKILL_TYPE != 10 ? waittingRelease.AddHP : waittingRelease.Attack;
                  config.InterruptionValue = waittingRelease.InterruptionValue[0];
                  // The release phase also passes the second interruption value, which the
                  // progress phase ignores.
                  config.InterruptionValueForChannelingSkills = waittingRelease.InterruptionValue[1];
                  config.AntiBreakValue = waittingRelease.AntiBreak;
                }
                // Release: no fade-out, flagged as a skill release, time-out as decided above.
                this.OnSkillProgress(config, weapon, isTimeOut, isSelf, false, true);
              }
            }
          }
          break;
        case GameEventType.TableSkillBreak:
          TableSkillBreak tableSkillBreak = events.TableSkillBreak;
          for (int index = 0; index < tableSkillBreak.Players.Count; ++index)
          {
            bool isPlayAll = false;
            int releaseId = tableSkillBreak.Players[index].RemoveReleaseID;
            // A BreakType containing "HitBreak", or equal to "BrokenBreak", plays the break in
            // full through BreakSkill(id, false). "UserCancel" and any other type go to
            // CancelSkill instead.
            if (tableSkillBreak.Players[index].BreakType.Contains("HitBreak"))
              isPlayAll = true;
            switch (tableSkillBreak.Players[index].BreakType)
            {
              case "BrokenBreak":
                isPlayAll = true;
                break;
              case "UserCancel":
                isPlayAll = false;
                break;
            }
            this.Log($"isPlayAll:{isPlayAll} BreakType{tableSkillBreak.Players[index].BreakType}");
            if (tableSkillBreak.Players[index].Account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
            {
              if (this._playerWeapon != null)
              {
                if (isPlayAll)
                  this._playerWeapon.BreakSkill(releaseId, false);
                else
                  this._playerWeapon.CancelSkill(releaseId);
              }
            }
            else if (tableSkillBreak.Players[index].Account == Singleton<GameData>.Inst.UserPlayerData.Account && this._userWeapon != null)
            {
              if (isPlayAll)
                this._userWeapon.BreakSkill(releaseId, false);
              else
                this._userWeapon.CancelSkill(releaseId);
            }
          }
          break;
        case GameEventType.TableSkillWaittingRelease:
          // A null payload returns before the icons are refreshed.
          this._skillWait = events.TableSkillWaittingRelease;
          if (this._skillWait == null)
            break;
          using (List<Player>.Enumerator playerEnumerator = this._skillWait.Players.GetEnumerator())
          {
            while (playerEnumerator.MoveNext())
            {
              Player item = playerEnumerator.Current;
              if (item.Account == Singleton<GameData>.Inst.EnemyPlayerData.Account)
              {
                // First drops queued entries whose release id is absent from the server's current
                // list, so the local list never keeps ids the server no longer reports.
                this._playerWaitReleaseList.RemoveAll(x => !item.WaittingRelease.Exists(wr => wr.ReleaseID == x.ReleaseID));
                foreach (WaittingRelease waittingRelease in item.WaittingRelease)
                {
                  int id = waittingRelease.ReleaseID;
                  // A known id, or a running one, only has its three flags copied onto the queued
                  // object. A running id not yet queued therefore matches nothing and is not
                  // added. Only new, non-running ids are appended.
                  if (this._playerWaitReleaseList.Exists(x => x.ReleaseID == id) || waittingRelease.IsRunning)
                  {
                    using (List<WaittingRelease>.Enumerator queuedEnumerator = this._playerWaitReleaseList.GetEnumerator())
                    {
                      while (queuedEnumerator.MoveNext())
                      {
                        WaittingRelease current = queuedEnumerator.Current;
                        if (current.ReleaseID == id)
                        {
                          current.IsRunning = waittingRelease.IsRunning;
                          current.IsProgresEnd = waittingRelease.IsProgresEnd;
                          current.IsAddCooldown = waittingRelease.IsAddCooldown;
                          break;
                        }
                      }
                    }
                  }
                  else
                    this._playerWaitReleaseList.Add(waittingRelease);
                }
                // Explicitly removed ids are dropped even if the server list above still contained
                // them.
                using (List<int>.Enumerator removeIdEnumerator = item.RemoveReleaseIDs.GetEnumerator())
                {
                  while (removeIdEnumerator.MoveNext())
                  {
                    int rrid = removeIdEnumerator.Current;
                    this._playerWaitReleaseList.RemoveAll(x => x.ReleaseID == rrid);
                  }
                  // Ends this player's iteration so the enemy player is not also checked against
                  // the user account.
                  continue;
                }
              }
              if (item.Account == Singleton<GameData>.Inst.UserPlayerData.Account)
              {
                // Same merge as the enemy branch, applied to the user's list.
                this._userWaitReleaseList.RemoveAll(x => !item.WaittingRelease.Exists(wr => wr.ReleaseID == x.ReleaseID));
                foreach (WaittingRelease waittingRelease in item.WaittingRelease)
                {
                  int id = waittingRelease.ReleaseID;
                  if (this._userWaitReleaseList.Exists(x => x.ReleaseID == id) || waittingRelease.IsRunning)
                  {
                    using (List<WaittingRelease>.Enumerator queuedEnumerator = this._userWaitReleaseList.GetEnumerator())
                    {
                      while (queuedEnumerator.MoveNext())
                      {
                        WaittingRelease current = queuedEnumerator.Current;
                        if (current.ReleaseID == id)
                        {
                          current.IsRunning = waittingRelease.IsRunning;
                          current.IsProgresEnd = waittingRelease.IsProgresEnd;
                          current.IsAddCooldown = waittingRelease.IsAddCooldown;
                          break;
                        }
                      }
                    }
                  }
                  else
                    this._userWaitReleaseList.Add(waittingRelease);
                }
                using (List<int>.Enumerator removeIdEnumerator = item.RemoveReleaseIDs.GetEnumerator())
                {
                  while (removeIdEnumerator.MoveNext())
                  {
                    int rrid = removeIdEnumerator.Current;
                    this._userWaitReleaseList.RemoveAll(x => x.ReleaseID == rrid);
                  }
                }
              }
            }
          }
          // Runs once after every player is merged, so the icons reflect the final lists.
          this.UpdateWaitSkill();
          break;
        // End of table clears the queues and hides the canvas. Quitting the room only clears them.
        case GameEventType.TableResult:
          this.ClearWaitRelease();
          this.HideCanvas();
          break;
        case GameEventType.QuitRoom:
          this.ClearWaitRelease();
          break;
      }
    }

    /// <summary>
    /// Resets every per-side waiting state, including the cached single entries, so a later release
    /// event cannot match an entry from an earlier table. It also unmasks the enemy icon queue.
    /// </summary>
    private void ClearWaitRelease()
    {
      this._playerIcon.Clear();
      this._playerIcon.SetMasked(false);
      this._userIcon.Clear();
      this._userWeapon.ResetBounceCharacter();
      this._playerWeapon.ResetBounceCharacter();
      this._playerWaitReleaseList = new List<WaittingRelease>();
      this._userWaitReleaseList = new List<WaittingRelease>();
      this._playerWaitRelease = null;
      this._userWaitRelease = null;
    }

    /// <summary>
    /// Syncs both icon queues with their lists, then decides whether to refresh the displayed data.
    /// </summary>
    private void UpdateWaitSkill()
    {
      this._playerIcon.SyncWaitList(this._playerWaitReleaseList);
      this._userIcon.SyncWaitList(this._userWaitReleaseList);
      if (this._playerWaitReleaseList.Count > 0)
      {
        CharacterEnemyStatus enemyStatus = Singleton<CharacterEnemyStatus>.Inst;
        // Inside a non-empty list the count >= 1 tests always hold, so data is set while casting,
        // channeling, stunned or asleep, or whenever two or more wait. For example, one entry
        // while idle is synced but not set, and two entries are always set.
        if (enemyStatus.IsChanneling() && this._playerWaitReleaseList.Count >= 1
            || !enemyStatus.IsChanneling() && enemyStatus.IsCasting() && this._playerWaitReleaseList.Count >= 1
            || enemyStatus.IsStun()
            || enemyStatus.IsSleep()
            || this._playerWaitReleaseList.Count >= 2)
          this._playerIcon.SetData(this._playerWaitReleaseList, false);
      }
      else
        this._playerIcon.Clear();
      if (this._userWaitReleaseList.Count > 0)
      {
        CharacterUserStatus userStatus = Singleton<CharacterUserStatus>.Inst;
        if (userStatus.IsChanneling() && this._userWaitReleaseList.Count >= 1
            || !userStatus.IsChanneling() && userStatus.IsCasting() && this._userWaitReleaseList.Count >= 1
            || userStatus.IsStun()
            || userStatus.IsSleep()
            || this._userWaitReleaseList.Count >= 2)
          this._userIcon.SetData(this._userWaitReleaseList, true);
      }
      else
      {
        this._userIcon.Close();
        this._userIcon.Clear();
      }
    }

    public override void Initialize(InitializeArgs args) => base.Initialize(args);

    /// <summary>
    /// Each lookup expects a child with that exact name and component; a missing one makes later
    /// handlers fail. The icon queues are initialized only after both are found.
    /// </summary>
    protected override void InitializeUI()
    {
      base.InitializeUI();
      this._canvasVibration = Utilities.Select(this.RootTransformCache, this.transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
      this._canvasVibration.InitializeUI();
      this._weaponTarget = Utilities.Select(this.RootTransformCache, this.transform, "WeaponTarget").transform;
      this._userWeapon = Utilities.Select(this.RootTransformCache, this.transform, "character_UserWeapon").GetComponent<CharacterWeapon>();
      this._playerWeapon = Utilities.Select(this.RootTransformCache, this.transform, "character_PlayerWeapon").GetComponent<CharacterWeapon>();
      this._userIcon = Utilities.Select(this.RootTransformCache, this.transform, "character_UserIcon").GetComponent<CharacterIconQueue>();
      this._playerIcon = Utilities.Select(this.RootTransformCache, this.transform, "character_PlyaerIcon").GetComponent<CharacterIconQueue>();
      this._userIcon.Initialization();
      this._playerIcon.Initialization();
    }

    /// <summary>
    /// Subscribes to the same six event types that UnregisterEvent removes, so the pairs must be
    /// kept in step.
    /// </summary>
    protected override void RegisterEvent()
    {
      base.RegisterEvent();
      EventMGR.Subscribe<VibrationEvent>(this);
      EventMGR.Subscribe<GameEvent>(this);
      EventMGR.Subscribe<TimeScaleEvent>(this);
      EventMGR.Subscribe<BaseTutorialEvent>(this);
      EventMGR.Subscribe<EffectLayerEvent>(this);
      EventMGR.Subscribe<BaseServiceEvent>(this);
    }

    protected override void UnregisterEvent()
    {
      base.UnregisterEvent();
      EventMGR.UnSubscribe<VibrationEvent>(this);
      EventMGR.UnSubscribe<GameEvent>(this);
      EventMGR.UnSubscribe<TimeScaleEvent>(this);
      EventMGR.UnSubscribe<BaseTutorialEvent>(this);
      EventMGR.UnSubscribe<EffectLayerEvent>(this);
      EventMGR.UnSubscribe<BaseServiceEvent>(this);
    }

    /// <summary>
    /// Called once during data initialization with an empty skill list.
    /// </summary>
    protected override void InitializeData()
    {
      base.InitializeData();
      this.C2SSpecList(new List<int>());
    }

    /// <summary>
    /// The time-up callback is set on the weapon before SetConfig, so it is already in place when
    /// the configuration is applied.
    /// </summary>
    private void OnSkillProgress(
      WeamponConfig config,
      CharacterWeapon weapon,
      bool isTimeOut,
      bool isSelf,
      bool isFadeOut,
      bool isSkillRelease = false)
    {
      weapon.TimeUpAction = config.TimeUpAction;
      weapon.SetConfig(config, isSelf, isFadeOut, isSkillRelease);
    }

    private void OnPlayerTimeUp(CharacterWeapon character)
    {
    }

    private void OnUserTimeUp(CharacterWeapon character)
    {
    }

    private void C2SSpecList(List<int> skills)
    {
    }

    private void Log(string msg)
    {
    }
  }
}
