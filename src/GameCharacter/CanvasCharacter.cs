/*
 * Drives one character's battle display: the health and shield bars, the power bar, the temporary
 * shield counter, floating numbers, the total-damage readout and hit vibration. Game, tutorial and
 * character events arrive through the event manager. A TableHit event first applies power changes
 * and status-only floating words at once. It then queues every Player entry that concerns this
 * canvas's Account in _playerHits and plays them one at a time through the EnergyBarTweenPlayer
 * module. That module's OnStart callback shows each hit result, and its OnTotalComplete callback
 * advances the queue until Reset empties it.
 */
using DG.Tweening;
using QUAMEDOR;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace GameCharacter
{
    /// <summary>
    /// One canvas serves one character, picked by Account. Every event handler below ignores Player
    /// entries whose Account differs.
    /// </summary>
    public class CanvasCharacter : BaseUIController,
        IEventListener<GameCharacterEvent>, IEventListener<GameEvent>, IEventListener<BaseTutorialEvent>, IEventListener<TutorialSimulationEvent>
    {
        /// <summary>
        /// These three account fields are compared against incoming data but are never assigned in
        /// this class. Who released a skill, matched against them, decides which SetPlayer branch
        /// handles an entry.
        /// </summary>
        protected string Account = "";
        protected string ReleaseAccountDamage = "";
        protected string ReleaseAccountIncrease = "";
        /// <summary>
        /// These per-hit buffers are refilled by Play for the queued Player now playing and read by
        /// index in ShowDamage and ShowIncrease. Entries in _playerDamageHitStatus run parallel to
        /// _playerDamageHitResult.
        /// </summary>
        private List<HitResult> _playerDamageHitResult = new List<HitResult>();
        private List<int> _playerDamageHitStatus = new List<int>();
        private List<HitResult> _playerIncreaseHitResult = new List<HitResult>();
        /// <summary>
        /// This is the playback queue, and _playerHitIndex points into it. Reset replaces it with
        /// an empty list, so indices recorded by SetFloatingWord restart at 0.
        /// </summary>
        private List<Player> _playerHits = new List<Player>();
        /// <summary>
        /// Each entry is keyed by a queue index and a hit-result index. Entries are added in
        /// SetPlayer and removed by FloatingWordsRemoveAt when that hit is shown.
        /// </summary>
        private List<FloatingWordInfo> _floatingWordInfos = new List<FloatingWordInfo>();
        /// <summary>
        /// This holds the HitMode of the queued Player now playing. Show reads it to choose between
        /// the damage and increase display.
        /// </summary>
        private string _hitMode = "";
        /// <summary>
        /// This is the shake tween on the total-damage readout. It is kept so the next total-damage
        /// update or a forced recycle can kill it before starting over.
        /// </summary>
        private Tween _totalDamageShake;
        /// <summary>
        /// This records the end times seen by SetTotalDamage within one run of hits. It is cleared
        /// once the hit carrying the largest end time is flagged as the end.
        /// </summary>
        private List<long> _historyTimes = new();

        /// <summary>
        /// SetPlayer handles one Player entry from a TableHit. The first matching branch appends
        /// the entry to the queue and does the per-result work that must not wait for playback: it
        /// records floating words, updates the total damage and triggers vibration. Entries
        /// matching no branch are ignored. The branch conditions must stay in step with
        /// CheckDataAboutMySelf.
        /// </summary>
        private void SetPlayer(Player player)
        {
            // This is captured before the append, so it equals the queue index the appended entry
            // will have. Play later matches that index as _playerHitIndex.
            int playerHitsCount = _playerHits.Count;

            // 使用增益技能
            if (player.Account == Account && player.HitMode == "Increase" && player.SkillHit.ReleaseAccount == ReleaseAccountIncrease && player.SkillHit.HitResult.Count > 0)
            {
                _playerHits.Add(player);
                for (int i = 0; i < player.SkillHit.HitResult.Count; i++)
                {
                    HitResult hitResult = player.SkillHit.HitResult[i];
                    // For gains the deltas are after minus before, so a heal from 40 to 70 HP
                    // records HP 30. The damage branches below reverse the order.
                    SetFloatingWord(playerHitsCount, i, player.HitStatus, player.HitMode, hitResult.AffterShield - hitResult.BeforeShield, hitResult.AffterHP - hitResult.BeforeHP);
                    SetDamageVibration(hitResult, player.HitStatus, player.SkillHit.SkillID);
                }
            }

            // 自己受害
            else if (player.Account == Account && player.HitMode == "Damage" && player.SkillHit.ReleaseAccount == Account && player.SkillHit.HitResult.Count > 0)
            {
                _playerHits.Add(player);

                for (int i = 0; i < player.SkillHit.HitResult.Count; i++)
                {
                    HitResult hitResult = player.SkillHit.HitResult[i];
                    // For losses the order is before minus after: HP going from 100 to 75 records
                    // HP 25.
                    SetFloatingWord(playerHitsCount, i, player.HitStatus, player.HitMode, hitResult.BeforeShield - hitResult.AffterShield, hitResult.BeforeHP - hitResult.AffterHP);
                    // TotalTimeArgs[2] serves as the end-time key that SetTotalDamage uses to
                    // decide which hit closes the running total.
                    SetTotalDamage(hitResult, player.SkillHit.HitIsEnd, player.SkillHit.TotalTimeArgs[2], player.HitStatus);
                    SetDamageVibration(hitResult, player.HitStatus, player.SkillHit.SkillID);
                }
            }

            // 傷害技能引起 (Devolution)
            else if (player.Account == Account && player.HitMode == "Damage" && player.SkillHit.ReleaseAccount == ReleaseAccountDamage && player.SkillHit.HitResult.Count > 0)
            {
                _playerHits.Add(player);

                for (int i = 0; i < player.SkillHit.HitResult.Count; i++)
                {
                    HitResult hitResult = player.SkillHit.HitResult[i];
                    SetFloatingWord(playerHitsCount, i, player.HitStatus, player.HitMode, hitResult.BeforeShield - hitResult.AffterShield, hitResult.BeforeHP - hitResult.AffterHP);
                    SetTotalDamage(hitResult, player.SkillHit.HitIsEnd, player.SkillHit.TotalTimeArgs[2], player.HitStatus);
                    SetDamageVibration(hitResult, player.HitStatus, player.SkillHit.SkillID);
                }
            }

            // 增益技能使用暫時護盾引起
            else if (player.Account == Account && player.HitMode == "TmpShield" && player.SkillHit.ReleaseAccount == ReleaseAccountIncrease && player.SkillHit.HitResult.Count > 0)
            {
                _playerHits.Add(player);
                for (int i = 0; i < player.SkillHit.HitResult.Count; i++)
                {
                    HitResult hitResult = player.SkillHit.HitResult[i];
                    // Passing end time 0 makes every temporary-shield hit share one end-time key
                    // in _historyTimes.
                    SetTotalDamage(hitResult, player.SkillHit.HitIsEnd, 0, player.HitStatus);
                    SetDamageVibration(hitResult, player.HitStatus, player.SkillHit.SkillID);
                }
            }

            else if (player.Account == Account && player.HitMode == "Change" && player.SkillHit.ReleaseAccount == Account && player.SkillHit.HitResult.Count > 0)
            {
                // A max-HP change is applied straight to the bar here. The entry is still queued,
                // but Play fills no result list for "Change", so Show displays nothing for it.
                _playerHits.Add(player);
                for (int i = 0; i < player.SkillHit.HitResult.Count; i++)
                {
                    HitResult hitResult = player.SkillHit.HitResult[i];
                    CharacterPlayer.FindModule<EnergyBarBaseManage>().SetNewMaxHP(hitResult.BeforeMaxHP, hitResult.AffterMaxHP, hitResult.BeforeHP, hitResult.AffterHP);
                }
            }
        }

        /// <summary>
        /// The tween player reports each step's index. Only steps whose type equals the player's
        /// current Type are shown, and the rest are skipped.
        /// </summary>
        private void OnStart(int index, EnergyBarTweenPlayerType type)
        {
            Log($"OnStart type:{type}  Type: {CharacterPlayer.FindModule<EnergyBarTweenPlayer>().Type}");
            if (CharacterPlayer.FindModule<EnergyBarTweenPlayer>().Type == type)
            {
                Show(index);
            }
        }

        private void OnComplete(int index, EnergyBarTweenPlayerType type)
        {
        }

        /// <summary>
        /// When the whole sequence for one queued Player ends, this moves to the next entry. Play
        /// calls Reset once the index passes the end of the queue.
        /// </summary>
        private void OnTotalComplete(EnergyBarTweenPlayerType type)
        {
            _playerHitIndex += 1;
            Play();
        }

        /// <summary>
        /// This is set only for "TmpShield" playback and stays 0 for other modes. ShowIncrease uses
        /// it to pick the shield text colour.
        /// </summary>
        private int _hitSkillID;
        /// <summary>
        /// _playerHitIndex is the queue entry being played. _hitResultIndex is the hit result
        /// inside it, and both are set before the floating-word records are pruned.
        /// </summary>
        private int _playerHitIndex;
        private int _hitResultIndex;

        /// <summary>
        /// Show displays one hit result of the current queue entry. _hitResultIndex must be set
        /// before FloatingWordsRemoveAt runs, because that method matches on it. Modes other than
        /// "Increase", "TmpShield" and "Damage" show nothing.
        /// </summary>
        private void Show(int index = 0)
        {
            Log($"Show:{index} _hitMode:{_hitMode}");
            _hitResultIndex = index;
            FloatingWordsRemoveAt();
            if (_hitMode == "Increase" || _hitMode == "TmpShield")
            {
                ShowIncrease(index);
            }
            else if (_hitMode == "Damage")
            {
                ShowDamage(index);
            }
        }

        /// <summary>
        /// ShowDamage applies one damage result: it spawns a floating number, updates the bar and
        /// raises a be-hit event for each of HP, shield and temporary shield that dropped. It then
        /// writes the post-hit temporary shield value to its counter. The index must be within
        /// _playerDamageHitResult, which holds exactly the current entry's results.
        /// </summary>
        private void ShowDamage(int index)
        {
            if (_playerDamageHitResult == null || _playerDamageHitResult.Count == 0) return;
            // The index comes from the tween player step. It stays in range only while SetPlay in
            // Play was given this entry's HitResult count.
            HitResult hitResult = _playerDamageHitResult[index];
            int hitStatus = _playerDamageHitStatus[index];
            float damageHP = hitResult.BeforeHP - hitResult.AffterHP;
            float damageShield = hitResult.BeforeShield - hitResult.AffterShield;
            float damageTmpShield = hitResult.BeforeTmpShield - hitResult.AffterTmpShield;

            Log($"index:{index} damageHP:{damageHP} BeforeHP:{hitResult.BeforeHP} AffterHP:{hitResult.AffterHP}");

            // HP
            if (damageHP > 0)
            {
                // The screen-flash hit event fires only when this canvas shows the local user, and
                // only for HP loss.
                if (Account == GameData.Inst.UserPlayerData.Account)
                {
                    HitEvent.Trigger(HitEventType.Flashing);
                }

                floatingWordCreaterModule.CloneDamage(damageHP, "HP", hitStatus);
                CharacterPlayer.FindModule<EnergyBarBaseManage>().DamageHP(hitResult.BeforeHP, hitResult.AffterHP);
                if (Account == GameData.Inst.UserPlayerData.Account)
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.UserBehit);
                }
                else
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerBehit);
                }
            }

            // Shield
            if (damageShield > 0)
            {
                floatingWordCreaterModule.CloneDamage(damageShield, "Shield", hitStatus);
                CharacterPlayer.FindModule<EnergyBarBaseManage>().DamageShield(hitResult.BeforeShield, hitResult.AffterShield);
                if (Account == GameData.Inst.UserPlayerData.Account)
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.UserBehit);
                }
                else
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerBehit);
                }
            }

            // TmpShield
            if (damageTmpShield > 0 && hitResult.AffterTmpShield >= 0)
            {
                // The temporary shield floating word appears only when the shield is still
                // non-negative after the hit. A drop to -1, the value written when the shield is
                // cleared, spawns no number.
                floatingWordCreaterModule.CloneDamage(damageTmpShield, "TmpShield", hitStatus);
                if (Account == GameData.Inst.UserPlayerData.Account)
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.UserBehit);
                }
                else
                {
                    GameCharacterEvent.Trigger(GameCharacterEventType.PlayerBehit);
                }
            }

            // 更新士氣
            CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = $"{hitResult.AffterTmpShield}";
            // The counter always takes the post-hit value, even when nothing dropped, so it stays
            // in sync with the result data.
            CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
        }

        /// <summary>
        /// ShowIncrease applies one gain result, the mirror of ShowDamage: a floating number and a
        /// bar update for each of HP and shield that rose. Temporary shield gains get a floating
        /// word and a colour change, and the counter is then rewritten. The list is filled for both
        /// "Increase" and "TmpShield" modes.
        /// </summary>
        private void ShowIncrease(int index)
        {
            if (_playerIncreaseHitResult == null || _playerIncreaseHitResult.Count == 0) return;
            HitResult hitResult = _playerIncreaseHitResult[index];
            float increaseHP = hitResult.AffterHP - hitResult.BeforeHP;
            float increaseShield = hitResult.AffterShield - hitResult.BeforeShield;
            float increaseTmpShield = hitResult.AffterTmpShield - hitResult.BeforeTmpShield;

            Log($"ShowIncrease:{index} increaseHP:{increaseHP}");

            // HP
            if (increaseHP > 0)
            {
                floatingWordCreaterModule.CloneIncrease(increaseHP, "HP");
                CharacterPlayer.FindModule<EnergyBarBaseManage>().IncreaseHP(hitResult.BeforeHP, hitResult.AffterHP);
            }

            // Shield
            if (increaseShield > 0)
            {
                floatingWordCreaterModule.CloneIncrease(increaseShield, "Shield");
                CharacterPlayer.FindModule<EnergyBarBaseManage>().IncreaseShield(hitResult.BeforeShield, hitResult.AffterShield);
            }

            // TmpShield
            if (increaseTmpShield > 0 && hitResult.BeforeTmpShield >= 0)
            {
                // A gain from a cleared shield gets no floating word. For example, Before -1 and
                // After 5 is a gain of 6 but fails the non-negative check.
                floatingWordCreaterModule.CloneIncrease(increaseTmpShield, "TmpShield");
            }

            // 更新士氣
            if (increaseTmpShield > 0 && hitResult.BeforeTmpShield >= -1)
            {
                // The colour check allows Before -1, so the gain from -1 to 5 recolours the
                // counter although it spawned no word. In "Increase" mode _hitSkillID is 0 here.
                CharacterPlayer.FindModule<TemporaryShieldModule>().SetTextColor(_hitSkillID);
            }

            // The counter is rewritten even when nothing increased.
            CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = $"{hitResult.AffterTmpShield}";
            CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
        }

        /// <summary>
        /// Play loads the current queue entry into the per-hit buffers, arms the tween player with
        /// its timing and result count, and starts it. When the index has run past the queue, it
        /// resets everything instead. OnTotalComplete calls it again after each entry, which chains
        /// the whole queue.
        /// </summary>
        private void Play()
        {
            Log($"Play Count:{_playerHits.Count}  _playerHitIndex:{_playerHitIndex}");
            // An empty queue and an exhausted queue both fall to Reset.
            if (_playerHits.Count > 0 && _playerHitIndex < _playerHits.Count)
            {
                var hit = _playerHits[_playerHitIndex];
                if (hit.SkillHit.HitResult.Count > 0)
                {
                    _hitMode = hit.HitMode;
                    // Fresh lists are built for each entry, so ShowDamage and ShowIncrease only
                    // ever see the current entry's results.
                    _playerIncreaseHitResult = new List<HitResult>();
                    _playerDamageHitResult = new List<HitResult>();
                    _playerDamageHitStatus = new List<int>();
                    _hitSkillID = 0;
                    // TimeArgs[0] is passed as timing together with the number of results. The
                    // tween player raises one OnStart step per result, and those steps index into
                    // the lists filled below.
                    CharacterPlayer.FindModule<EnergyBarTweenPlayer>().SetPlay(hit.SkillHit.TimeArgs[0], hit.SkillHit.HitResult.Count);
                    if (_hitMode == "Increase")
                    {
                        foreach (var result in hit.SkillHit.HitResult)
                        {
                            _playerIncreaseHitResult.Add(result);
                        }
                    }
                    else if (_hitMode == "Damage")
                    {
                        foreach (var result in hit.SkillHit.HitResult)
                        {
                            _playerDamageHitResult.Add(result);
                            _playerDamageHitStatus.Add(hit.HitStatus);
                        }
                    }
                    else if (_hitMode == "TmpShield")
                    {
                        // Only "TmpShield" records the skill ID, which ShowIncrease later uses for
                        // the counter colour.
                        _hitSkillID = hit.SkillHit.SkillID;
                        foreach (var result in hit.SkillHit.HitResult)
                        {
                            _playerIncreaseHitResult.Add(result);
                        }
                    }
                }
                // Play is called even when the entry had no results. SetPlayer only queues entries
                // that have results, though.
                CharacterPlayer.FindModule<EnergyBarTweenPlayer>().Play();
            }
            else
            {
                // Reaching here ends playback and clears the queue, so the next TableHit starts
                // from index 0.
                Reset();
            }
        }

        /// <summary>
        /// CheckDataAboutMySelf returns true when at least one entry matches any of the five
        /// SetPlayer branch conditions. TableHit uses it to skip queueing and playback when nothing
        /// concerns this character.
        /// </summary>
        bool CheckDataAboutMySelf(List<Player> players)
        {
            bool result = false;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player.Account == Account && player.HitMode == "Increase" && player.SkillHit.ReleaseAccount == ReleaseAccountIncrease && player.SkillHit.HitResult.Count > 0)
                {
                    result = true;
                    break;
                }
                else if (player.Account == Account && player.HitMode == "Damage" && player.SkillHit.ReleaseAccount == Account && player.SkillHit.HitResult.Count > 0)
                {
                    result = true;
                    break;
                }
                else if (player.Account == Account && player.HitMode == "Damage" && player.SkillHit.ReleaseAccount == ReleaseAccountDamage && player.SkillHit.HitResult.Count > 0)
                {
                    result = true;
                    break;
                }
                else if (player.Account == Account && player.HitMode == "TmpShield" && player.SkillHit.ReleaseAccount == ReleaseAccountIncrease && player.SkillHit.HitResult.Count > 0)
                {
                    result = true;
                    break;
                }
                else if (player.Account == Account && player.HitMode == "Change" && player.SkillHit.ReleaseAccount == Account && player.SkillHit.HitResult.Count > 0)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// IsHitSequencePlaying reports whether queued hits are still animating. An empty queue
        /// counts as idle whatever the tween state is, and otherwise the tween player's Sequence
        /// must be both active and playing.
        /// </summary>
        private bool IsHitSequencePlaying()
        {
            if (_playerHits == null || _playerHits.Count == 0) return false;
            var sequence = CharacterPlayer.FindModule<EnergyBarTweenPlayer>().Sequence;
            return sequence != null && sequence.IsActive() && sequence.IsPlaying();
        }

        /// <summary>
        /// In tutorial simulation, the temporary shield is cleared for either the local user or the
        /// enemy. ResetTemporaryShield then acts only if that account is this canvas's.
        /// </summary>
        public void OnEventTrigger(TutorialSimulationEvent events)
        {
            switch (events.Type)
            {
                case TutorialSimulationEventType.ResetTmpShield:
                    if (events.Self)
                    {
                        ResetTemporaryShield(GameData.Inst.UserPlayerData.Account);
                    }
                    else
                    {
                        ResetTemporaryShield(GameData.Inst.EnemyPlayerData.Account);
                    }
                    break;
                case TutorialSimulationEventType.HideUI: HideCanvas(); break;
                case TutorialSimulationEventType.ShowUI: ShowCanvas(); break;
            }
        }

        public virtual void OnEventTrigger(GameCharacterEvent events)
        {
        }

        /// <summary>
        /// Skill-energy flashing is toggled only on the canvas whose Account the tutorial event
        /// names.
        /// </summary>
        public void OnEventTrigger(BaseTutorialEvent events)
        {
            if (events.Type == BaseTutorialType.BattleTutorialSkillEnergyBarFlashing && events.Account == Account)
            {
                CharacterPlayer.FindModule<EnergyBarPowerManage>().SetSkillEnergy(events.IsFlashing);
            }
        }

        /// <summary>
        /// GameEvent dispatches table events to their handlers. Unlisted event types are ignored.
        /// </summary>
        public virtual void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                // 初始化牌桌
                case GameEventType.TableInit:
                    TableInit(events.TableInit);
                    break;
                // 受擊
                case GameEventType.TableHit:
                    TableHit(events.TableHit);
                    break;
                // 還原
                case GameEventType.UserReset:
                    // Playback, the total-damage readout and floating words are cleared before
                    // UserReset repopulates the modules. This keeps a half-played queue from
                    // animating over the restored values.
                    Reset();
                    ForceRecycleTotalDamage();
                    if (floatingWordCreaterModule != null)
                    {
                        floatingWordCreaterModule.Reset();
                    }
                    UserReset(events.UserResetInfo);
                    break;
                case GameEventType.TableSkillRelease:
                    TableSkillRelease(events.TableSkillRelease);
                    break;
                case GameEventType.TableSkillBreak:
                    TableSkillBreak(events.TableSkillBreak);
                    break;
                case GameEventType.TableAddPower:
                    TableAddPower(events.TableAddPower);
                    break;
            }
        }

        /// <summary>
        /// ResetModule returns the total-damage readout, floating words, shield counter and both
        /// bars to their reset state. When a table result is given, it then marks this character
        /// dead on the bar if the result says its HP reached zero.
        /// </summary>
        public void ResetModule(TableResult tableResult = null)
        {
            ForceRecycleTotalDamage();
            if (floatingWordCreaterModule != null)
            {
                floatingWordCreaterModule.Reset();
            }
            CharacterPlayer.FindModule<TemporaryShieldModule>().Reset();
            CharacterPlayer.FindModule<EnergyBarBaseManage>().Reset();
            CharacterPlayer.FindModule<EnergyBarPowerManage>().Reset();

            // 血量歸零死亡時顯示
            if (tableResult?.Players != null)
            {
                foreach (var value in tableResult.Players)
                {
                    // Only this canvas's own entry is checked, and the death display is refreshed
                    // right after the reset above.
                    if (value.Account == Account && TableResultComment.IsHpZeroDead(tableResult, value))
                    {
                        CharacterPlayer.FindModule<EnergyBarBaseManage>().SetDeadDisplay(value);
                        CharacterPlayer.FindModule<EnergyBarBaseManage>().Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// SetFloatingWord records the deltas of one hit result, keyed by its queue index and
        /// result index. The record stays until Show reaches that same pair.
        /// </summary>
        private void SetFloatingWord(int playerHitIndex = 0, int hitResultIndex = 0, int hitStatus = 0, string hitMode = "", float shield = 0, float hp = 0, float tmpShield = 0)
        {
            var info = new FloatingWordInfo();
            info.PlayerHitIndex = playerHitIndex;
            info.HitResultIndex = hitResultIndex;
            info.HitStatus = hitStatus;
            info.HitMode = hitMode;
            info.Shield = shield;
            info.HP = hp;
            info.TmpShield = tmpShield;
            _floatingWordInfos.Add(info);
        }

        /// <summary>
        /// The loop walks backward so RemoveAt does not shift entries that are still to be checked.
        /// Every record for the current queue index and result index is removed.
        /// </summary>
        private void FloatingWordsRemoveAt()
        {
            for (int i = _floatingWordInfos.Count - 1; i >= 0; i--)
            {
                var info = _floatingWordInfos[i];
                if (info.PlayerHitIndex == _playerHitIndex && info.HitResultIndex == _hitResultIndex)
                {
                    _floatingWordInfos.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// SetDamageVibration fires a hit vibration when a result shows a real loss. Gains produce
        /// negative deltas that clamp to zero, so an "Increase" result normally triggers nothing.
        /// hitResult must not be null, because it is read straight away.
        /// </summary>
        private void SetDamageVibration(HitResult hitResult = null, int hitStatus = -1, int skillID = -1)
        {
            // With HP 100 to 80, shield 30 to 30 and temporary shield 5 to 5, the deltas are 20, 0
            // and 0. The sum is non-zero, so a vibration fires.
            float damageHP = hitResult.BeforeHP - hitResult.AffterHP;
            float damageShield = hitResult.BeforeShield - hitResult.AffterShield;
            float damageTmpShield = hitResult.BeforeTmpShield - hitResult.AffterTmpShield;

            // 負值時歸零
            if (damageHP < 0) damageHP = 0;
            if (damageShield < 0) damageShield = 0;
            // Dropping from a non-negative temporary shield to -1 means the shield was cleared,
            // not hit. That loss is ignored, so a break alone gives no vibration.
            if (damageTmpShield < 0 || (hitResult.BeforeTmpShield >= 0 && hitResult.AffterTmpShield == -1)) damageTmpShield = 0;

            // 判斷是否有傷害
            if (Mathf.Approximately(damageHP + damageShield + damageTmpShield, 0)) return;

            // (大招 or Common) Hit_2 / (SideKick) Hit_1
            bool isCombo = false;
            // Only a real skill ID is looked up. The combo flag is true when the skill's rank in
            // SkillTable is 4.
            if (skillID != -1)
            {
                isCombo = Utility.Singleton.Singleton<SkillTable>.Inst.FindDataByID(skillID).SKILL_RANK == 4;
            }

            // LowHP (HP <= 10%)為 Vibration_2 / 一般 Vibration_1
            bool isLowHp = hitStatus == (int)HitStatusType.MAX;
            // The low-HP variant is chosen when the hit status equals HitStatusType.MAX.
            VibrationEvent.TriggerHit(isCombo, isLowHp);
        }

        /// <summary>
        /// 設置總傷害
        /// </summary>
        /// <param name="hitResult"></param>
        /// <param name="hitIsEnd">是否為一個回合最後的機制</param>
        /// <param name="endTime">累加計算是否達成最後機制</param>
        /// <param name="hitStatus"></param>
        private void SetTotalDamage(HitResult hitResult = null, bool hitIsEnd = true, long endTime = 0, int hitStatus = -1)
        {
            // 打血量時的傷害
            float damageHP = hitResult.BeforeHP - hitResult.AffterHP;
            // The deltas are clamped below like in SetDamageVibration. The temporary shield delta
            // is only logged and takes no part in the total.
            float damageShield = hitResult.BeforeShield - hitResult.AffterShield;
            float damageTmpShield = hitResult.BeforeTmpShield - hitResult.AffterTmpShield;

            // 負值時歸零 自身納入士氣
            if (damageHP < 0) damageHP = 0;
            if (damageShield < 0) damageShield = 0;
            if (damageTmpShield < 0 || (hitResult.BeforeTmpShield >= 0 && hitResult.AffterTmpShield == -1)) damageTmpShield = 0;                // -1為扣除暫時護盾

            // 計算總傷害
            Log($"SetTotalDamage hp:{damageHP} shield:{damageShield} tmpShield:{damageTmpShield}");
            // The readout shows HP plus shield loss. For HP 100 to 80 and shield 30 to 10, the
            // total is 40.
            float damageTotal = damageHP + damageShield;

            // This is evaluated before hitIsEnd is adjusted. The end-time logic below still runs
            // for zero-damage hits, so their end times are tracked too.
            bool hasNoDamage = Mathf.Approximately(damageTotal, 0);
            // The readout is closed only on the hit with the largest end time seen in the run.
            // Example: end time 500 arrives with hitIsEnd false and is stored. Then 300 arrives
            // with hitIsEnd true; it is stored, but the max 500 is greater, so hitIsEnd becomes
            // false. Then 500 arrives again with true; it is already stored, the max equals it, so
            // it stays true and the history is cleared.
            if (GetEndTime(endTime))
            {
                _historyTimes.Add(endTime);

                // A larger end time is still pending, so this hit cannot close the total.
                if (_historyTimes.Max() > endTime && hitIsEnd)
                {
                    hitIsEnd = false;
                }
                else if (_historyTimes.Max() == endTime && hitIsEnd)
                {
                    _historyTimes = new();
                }
            }
            else
            {
                // This branch runs only when endTime is already in the history, so the list is
                // non-empty and Max() has a value. Here a pending larger time overrides hitIsEnd
                // whatever it was.
                if (_historyTimes.Max() > endTime)
                {
                    hitIsEnd = false;
                }
                else if (_historyTimes.Max() == endTime && hitIsEnd)
                {
                    _historyTimes = new();
                }
            }

            // 無傷害時
            if (hasNoDamage)
            {
                // A zero-damage hit that does not end the run leaves the readout untouched.
                if (!hitIsEnd) return;

                var current = CharacterTotalDamage != null ? CharacterTotalDamage.FindModule<TotalDamageItem>() : null;
                if (current == null) return;

                // A zero-damage closing hit finishes the readout with 0 and no scale pulse.
                current.SetData(true, 0, 0, hitStatus);
                current.Refresh();

                return;
            }

            // 打震動回原點 (原因不明)
            if (CharacterTotalDamage != null)
            {
                // 若之前有 tween 沒停，先殺掉
                _totalDamageShake?.Kill(false);
                // Kill(false) stops the old shake without completing it. Its OnKill hook resets
                // the rotation, and the next line resets it again in case no tween ran.
                _totalDamageShake = null;

                CharacterTotalDamage.transform.localRotation = Quaternion.identity;
                if (hitStatus == (int)HitStatusType.MAX)
                {
                    Transform totalDamageTrans = CharacterTotalDamage.transform;
                    // Only hits with status MAX shake the readout: a 0.3 s z-axis rotation shake
                    // of up to 20 degrees. SetUpdate(true) makes it run independently of Unity's
                    // time scale.
                    _totalDamageShake = totalDamageTrans
                        .DOShakeRotation(0.3f, new Vector3(0, 0, 20f), 10, 40, false)
                        .SetUpdate(true)
                        .OnKill(() =>
                        {
                            if (totalDamageTrans != null)
                            {
                                totalDamageTrans.localRotation = Quaternion.identity;
                            }
                        });
                }
            }

            // 設置總傷害數字
            var module = CharacterTotalDamage != null ? CharacterTotalDamage.FindModule<TotalDamageItem>() : null;
            // Without a total-damage character or its TotalDamageItem module, no number is shown.
            // The shake above may still have started.
            if (module == null) return;
            // The data is set before Refresh, and DoScale runs last so the pulse plays on the
            // updated number.
            module.SetData(hitIsEnd, damageTotal, 0, hitStatus);
            module.Refresh();
            module.DoScale();
        }

        /// <summary>
        /// 還原時強制回收總傷害
        /// </summary>
        private void ForceRecycleTotalDamage()
        {
            // 若之前有 tween 沒停，先殺掉
            _totalDamageShake?.Kill(false);
            // This kills any running shake and clears the end-time history, so the next run of
            // hits starts its close-out logic fresh.
            _totalDamageShake = null;
            _historyTimes.Clear();

            // The history is cleared even when there is no total-damage character.
            if (CharacterTotalDamage == null) return;

            CharacterTotalDamage.transform.localRotation = Quaternion.identity;
            CharacterTotalDamage.FindModule<TotalDamageItem>()?.ForceRecycle();
        }

        /// <summary>
        /// GetEndTime returns true when endTime is not yet recorded in _historyTimes, which
        /// includes when the history is empty. It returns false on a repeat.
        /// </summary>
        private bool GetEndTime(long endTime = 0)
        {
            if (_historyTimes.Count == 0) return true;
            foreach (var value in _historyTimes)
            {
                if (value == endTime) return false;
            }
            return true;
        }

        /// <summary>
        /// TableInit fills this character's modules from the table's starting data. Setup is
        /// skipped when the event carries a non-zero error code with a non-empty error message.
        /// </summary>
        protected virtual void TableInit(TableInit tableInit)
        {
            if (tableInit.e != 0 && tableInit.ErrString != "") { }
            else
            {
                if (tableInit.Players != null)
                {
                    foreach (var value in tableInit.Players)
                    {
                        if (value.Account == Account)
                        {
                            CharacterPlayer.FindModule<GamePlayerInfoModule>().SetData(value.CharacterID, value.NickName, "", value.Account);
                            // false here is the flag that UserReset passes as true when restoring
                            // the bar from reset data.
                            CharacterPlayer.FindModule<EnergyBarBaseManage>().SetData(value, false);
                            CharacterPlayer.FindModule<EnergyBarPowerManage>().SetData(value.PowerLevel, value.PowerPercent);
                            CharacterPlayer.FindModule<CharacterInfoAnimationModule>()?.SetLevelImmediate(value.PowerLevel);
                            CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = $"{value.TmpShield}";
                            CharacterPlayer.FindModule<TemporaryShieldModule>().SetTextColor(value.SkillID);
                            CharacterPlayer.FindModule<GamePlayerInfoModule>().Refresh();
                            CharacterPlayer.FindModule<EnergyBarBaseManage>().Refresh();
                            CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// TableHit first applies power-bar changes and status-only floating words for this
        /// canvas's entries, outside the queue. Then, if any entry concerns this character, it
        /// queues all entries through SetPlayer. Playback starts only if none was already running.
        /// </summary>
        protected virtual void TableHit(TableHit tableHit)
        {
            // 所有人的資訊
            if (tableHit.Players != null && tableHit.Players.Count > 0)
            {
                // 能量條資料匯入
                for (int i = 0; i < tableHit.Players.Count; i++)
                {
                    // Every entry for this Account is processed here, whatever its HitMode or
                    // releaser. The queue filter below is stricter.
                    var value = tableHit.Players[i];
                    if (value.Account == Account && value.SkillHit.HitResult.Count > 0)
                    {
                        foreach (var result in value.SkillHit.HitResult)
                        {
                            // Each result's power change is pushed to the bar in order, one
                            // SetPower call per result.
                            CharacterPlayer.FindModule<EnergyBarPowerManage>().SetPower(result.BeforePowerLevel, result.BeforePowerPercent, result.AffterPowerLevel, result.AffterPowerPercent);
                        }

                        Log($"HitStatus:{value.HitStatus} HitMode:{value.HitMode}");
                        // These statuses spawn fixed floating words with a value of 0 on top of
                        // any queued numbers.
                        switch (value.HitStatus)
                        {
                            // 招架
                            case (int)HitStatusType.Deflect:
                                switch (value.HitMode)
                                {
                                    case "Damage":
                                        // The Deflect words pass no hit status, unlike the minion
                                        // case below.
                                        floatingWordCreaterModule.CloneDamage(0, "HP");
                                        break;
                                    case "Increase":
                                        floatingWordCreaterModule.CloneIncrease(0, "HP");
                                        break;
                                }
                                break;
                            // 召喚 飄字
                            case (int)HitStatusType.SimulateMinion:
                                switch (value.HitMode)
                                {
                                    case "Damage":
                                        floatingWordCreaterModule.CloneDamage(0, "HP", value.HitStatus);
                                        break;
                                    case "Increase":
                                        floatingWordCreaterModule.CloneIncrease(0, "HP", value.HitStatus);
                                        break;
                                    case "TmpShield":
                                        floatingWordCreaterModule.CloneIncrease(0, "HP", value.HitStatus);
                                        break;
                                }
                                break;
                            // 阻擋
                            case (int)HitStatusType.Blocked:
                            case (int)HitStatusType.Blocking:
                                if (value.HitMode == "Damage")
                                {
                                    floatingWordCreaterModule.CloneBlockShield();
                                }
                                break;
                            // 無敵
                            case (int)HitStatusType.Invincible:
                                if (value.HitMode == "Damage")
                                {
                                    floatingWordCreaterModule.CloneInvincible();
                                }
                                break;
                        }
                    }
                }

                // Nothing is queued or played when no entry matches a SetPlayer branch.
                if (CheckDataAboutMySelf(tableHit.Players))
                {
                    // This is captured before SetPlayer appends. If a sequence is already running,
                    // the new entries are only appended, and the running OnTotalComplete to Play
                    // chain reaches them in turn.
                    bool isHitSequencePlaying = IsHitSequencePlaying();

                    // 設置傷害機制
                    for (int i = 0; i < tableHit.Players.Count; i++)
                    {
                        var value = tableHit.Players[i];
                        SetPlayer(value);
                    }
                    // Only an idle player is started here, so a running one is not restarted from
                    // the middle.
                    if (!isHitSequencePlaying)
                    {
                        Play();
                    }
                }
            }
        }

        /// <summary>
        /// UserReset restores this character's display from the reset's table data. It mirrors
        /// TableInit, but the energy bar gets the reset flag and the power bar is also restored.
        /// </summary>
        private void UserReset(UserResetInfo userResetInfo)
        {
            if (userResetInfo.TableInit.Players != null)
            {
                foreach (var value in userResetInfo.TableInit.Players)
                {
                    if (value.Account == Account)
                    {
                        CharacterPlayer.FindModule<GamePlayerInfoModule>().SetData(value.CharacterID, value.NickName, "", value.Account);
                        CharacterPlayer.FindModule<EnergyBarBaseManage>().SetData(value, true);
                        CharacterPlayer.FindModule<EnergyBarPowerManage>().SetData(value.PowerLevel, value.PowerPercent);
                        // RestorePower is called after SetData with the same level and percent.
                        CharacterPlayer.FindModule<EnergyBarPowerManage>().RestorePower(value.PowerLevel, value.PowerPercent);
                        CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = $"{value.TmpShield}";
                        CharacterPlayer.FindModule<TemporaryShieldModule>().SetTextColor(value.SkillID);
                        CharacterPlayer.FindModule<GamePlayerInfoModule>().Refresh();
                        CharacterPlayer.FindModule<EnergyBarBaseManage>().Refresh();
                        CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Each entry for this Account that did not fail moves the power bar from its pre-release
        /// to its post-release level. Players is iterated without a null check.
        /// </summary>
        private void TableSkillRelease(TableSkillRelease tableSkillRelease)
        {
            foreach (var value in tableSkillRelease.Players)
            {
                if (value.Account == Account && value.State != "Fail")
                {
                    CharacterPlayer.FindModule<EnergyBarPowerManage>().SetPower(value.SkillRelease.BeforePowerLevel, value.SkillRelease.BeforePowerPercent, value.SkillRelease.AffterPowerLevel, value.SkillRelease.AffterPowerPercent);
                }
            }
        }

        /// <summary>
        /// TableAddPower applies each power-add result to the power bar, one SetPower call per
        /// result.
        /// </summary>
        private void TableAddPower(TableAddPower tableAddPower)
        {
            if (tableAddPower.Players != null && tableAddPower.Players.Count > 0)
            {
                // 能量條資料匯入
                for (int i = 0; i < tableAddPower.Players.Count; i++)
                {
                    var value = tableAddPower.Players[i];
                    if (value.Account == Account && value.AddResult.Count > 0)
                    {
                        foreach (var result in value.AddResult)
                        {
                            CharacterPlayer.FindModule<EnergyBarPowerManage>().SetPower(result.BeforePowerLevel, result.BeforePowerPercent, result.AffterPowerLevel, result.AffterPowerPercent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A skill break clears the temporary shield: -1 is written to the counter.
        /// </summary>
        private void TableSkillBreak(TableSkillBreak tableSkillBreak)
        {
            foreach (var value in tableSkillBreak.Players)
            {
                if (value.Account == Account)
                {
                    // 處理士氣歸零
                    CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = "-1";
                    CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
                }
            }
        }

        /// <summary>
        /// ResetTemporaryShield writes the cleared value -1 only when the target is this canvas's
        /// own Account.
        /// </summary>
        private void ResetTemporaryShield(string targetAccount)
        {
            if (targetAccount == Account)
            {
                CharacterPlayer.FindModule<TemporaryShieldModule>().TemporaryShield = $"-1";
                CharacterPlayer.FindModule<TemporaryShieldModule>().Refresh();
            }
        }

        /// <summary>
        /// CharacterPlayer is used with no null check throughout, so it must be set before
        /// InitializeUI and RegisterEvent run.
        /// </summary>
        public Character CharacterPlayer;
        /// <summary>
        /// CharacterFloatingWord is overwritten in InitializeUI by the child named
        /// FloatingWordCreater.
        /// </summary>
        public Character CharacterFloatingWord;
        /// <summary>
        /// CharacterTotalDamage is optional: every use checks it for null first.
        /// </summary>
        public Character CharacterTotalDamage;

        /// <summary>
        /// floatingWordCreaterModule is cached in InitializeUI. The TableHit and
        /// ShowDamage/ShowIncrease paths use it without a null check.
        /// </summary>
        private FloatingWordCreaterModule floatingWordCreaterModule;
        private Text _txtTotalDamageTitle;

        /// <summary>
        /// Modules are initialized here. CharacterPlayer must be initialized before any FindModule
        /// call elsewhere in this class.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            CharacterPlayer.Initialization();
            // The floating word creator is looked up by child name under this transform.
            CharacterFloatingWord = Utilities.Select(RootTransformCache, transform, "FloatingWordCreater").GetComponent<Character>();
            if (CharacterTotalDamage)
            {
                CharacterTotalDamage.Initialization();

                _txtTotalDamageTitle = Utilities.Select(RootTransformCache, CharacterTotalDamage.transform, "txt_TotalDamageTitle")?.GetComponent<Text>();
            }
            // The floating word module is cached last, after its character has been found.
            floatingWordCreaterModule = CharacterFloatingWord.FindModule<FloatingWordCreaterModule>();
        }

        /// <summary>
        /// Each time the canvas is shown, the total-damage title is refreshed from localization,
        /// when the title text exists.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            if (_txtTotalDamageTitle != null)
            {
                // The title comes from the localization manager by its key.
                _txtTotalDamageTitle.text = MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8267");
            }
        }

        /// <summary>
        /// RegisterEvent subscribes to all four event types and hooks the tween player callbacks
        /// that drive queue playback. UnregisterEvent must remove the same set.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameCharacterEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<BaseTutorialEvent>(this);
            EventMGR.Subscribe<TutorialSimulationEvent>(this);
            // OnStart and OnTotalComplete are what turn tween steps into Show calls and queue
            // advances. Without them Play would animate the bar and never show results or advance.
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnStart += OnStart;
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnComplete += OnComplete;
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnTotalComplete += OnTotalComplete;
        }

        /// <summary>
        /// UnregisterEvent mirrors RegisterEvent exactly, so no handler stays attached to the event
        /// manager or the tween player.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameCharacterEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<BaseTutorialEvent>(this);
            EventMGR.UnSubscribe<TutorialSimulationEvent>(this);
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnStart -= OnStart;
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnComplete -= OnComplete;
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().OnTotalComplete -= OnTotalComplete;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
        }

        /// <summary>
        /// Reset drops the whole queue and per-hit state and stops the tween player. Playback
        /// therefore always starts from a clean queue at index 0.
        /// </summary>
        private void Reset()
        {
            Log("Reset");
            // The queue and the floating-word records are replaced, not cleared. The result
            // buffers below are cleared in place.
            _playerHits = new List<Player>();
            _playerHitIndex = 0;
            _hitResultIndex = 0;
            _floatingWordInfos = new List<FloatingWordInfo>();
            _playerDamageHitResult.Clear();
            _playerDamageHitStatus.Clear();
            _playerIncreaseHitResult.Clear();
            // The tween player is reset too, and skill-energy flashing is turned off.
            CharacterPlayer.FindModule<EnergyBarTweenPlayer>().Reset();
            CharacterPlayer.FindModule<EnergyBarPowerManage>().SetSkillEnergy(false);
        }

        /// <summary>
        /// Log discards its message, so the Log calls above have no effect.
        /// </summary>
        private void Log(string msg)
        {
        }
    }


}
