/*
 * Shows an anomaly-state board by playing a Spine skeleton through start, loop and finish
 * animations, with a one-shot sound. AnomalyStateEvent drives it. SetAnomalyState picks the
 * GameData timer entry with the latest end time and plays that entry's animations.
 * ResetAnomalyState plays the finish animation when the skeleton has one, and hides the canvas
 * only after that animation completes. The handlers share _isPlaying, _isFinishing,
 * _nowAnomalyType and _finishTrackEntry, and CancelFinish unhooks any pending finish callback
 * before track 0 is reused. Table init and result game events force an immediate clear, and
 * TimeScaleEvent keeps the skeleton speed matched to the game.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 狀態異常 Canvas 的控制類，繼承自 BaseUIController。
    /// 主要功能包含播放 Spine 動畫、根據事件切換異常狀態顯示與關閉、
    /// 以及處理音效播放與停止。
    /// </summary>
    public class CanvasAnomalyState : global::BaseUIController, Utility.Event.IEventListener<AnomalyStateEvent>,
        Utility.Event.IEventBase,
        Utility.Event.IEventListener<QUAMEDOR.GameEvent>,
        Utility.Event.IEventListener<TimeScaleEvent>
    {
        /// <summary>
        /// 目前異常狀態的類型字串，用於識別當前顯示的異常特效
        /// </summary>
        string _nowAnomalyType = string.Empty;

        /// <summary>
        /// 生命週期動畫後綴與組裝後的動畫名稱。
        /// 對應 Spine catalog: {AnimationName}_board_start / _board_loop / _board_finish。
        /// </summary>
        private const string ANIM_SUFFIX_START = "_board_start";
        /// <summary>
        /// Each suffix is appended to the info's AnimationName in SetAnomalyAnimation. For example,
        /// a name "fire" yields "fire_board_start", "fire_board_loop" and "fire_board_finish".
        /// </summary>
        private const string ANIM_SUFFIX_LOOP = "_board_loop";
        private const string ANIM_SUFFIX_FINISH = "_board_finish";
        /// <summary>
        /// These names are rebuilt on every SetAnomalyState that finds valid data, even when the
        /// type is unchanged. HasAnimation checks each one against the current skeleton before it
        /// is played.
        /// </summary>
        string _startAnimation = string.Empty;
        string _loopAnimation = string.Empty;
        string _finishAnimation = string.Empty;

        /// <summary>
        /// Spine 動畫播放時間縮放值，初始化為 1，可由事件配置改變
        /// </summary>
        float _timeScale = 1;

        /// <summary>
        /// StatePool 掛載的 Spine SkeletonGraphic 元件，用於播放狀態動畫效果
        /// </summary>
        Spine.Unity.SkeletonGraphic _spineAnomalyState;

        /// <summary>
        /// 異常狀態音效播放用的 AudioSource 元件
        /// </summary>
        AudioSource _audio;

        /// <summary>
        /// 狀態是否正在播放動畫顯示中
        /// </summary>
        bool _isPlaying;

        /// <summary>
        /// 是否正在播放 FinishAnimation（等待其結束後才真正淡出）
        /// </summary>
        bool _isFinishing;

        /// <summary>
        /// FinishAnimation 當前 track entry 參照；同一 track 被新動畫覆蓋時 Complete 不會必定再觸發，
        /// 因此需要手動追蹤並在被 reuse / CancelFinish 時避免殘留掛勾。
        /// </summary>
        Spine.TrackEntry _finishTrackEntry;

        /// <summary>
        /// 根據 AnomalyStateEvent 事件類型觸發對應操作：設置或清除異常狀態動畫。
        /// 同時播放音效與控制顯示/隱藏，即使動畫/音效被清理也會確保 canvas 正確收起。
        /// 清理流程：先播 _finish，等 FinishAnim complete 後才 ClearTrack + HideCanvas；
        /// 若未設定 FinishAnimation 則退回立即清除。
        /// </summary>
        /// <param name="events">異常狀態事件資料，含狀態類型與相關參數</param>
        public void OnEventTrigger(AnomalyStateEvent events)
        {
            switch (events.Type)
            {
                case AnomalyStateEventType.SetAnomalyState:
                    SetAnomalyAnimation();
                    break;
                case AnomalyStateEventType.ResetAnomalyState:
                    // A reset that arrives while the finish animation is already running is
                    // ignored. This stops a second reset from restarting the finish or hooking a
                    // second Complete handler.
                    if (_isFinishing) break;
                    _audio.Stop();
                    if (_isPlaying)
                    {
                        // Stops the start or loop animation before the finish animation is set on
                        // the same track 0.
                        _spineAnomalyState.AnimationState.ClearTrack(0);
                        if (HasAnimation(_finishAnimation))
                        {
                            _isFinishing = true;
                            // The entry is kept so that OnFinishAnimComplete can tell this finish
                            // from a stale one, and so that CancelFinish can unhook it.
                            _finishTrackEntry = _spineAnomalyState.AnimationState.SetAnimation(0, _finishAnimation, false);
                            _finishTrackEntry.Complete += OnFinishAnimComplete;
                        }
                        else
                        {
                            // With no finish animation in the skeleton, the board is torn down at
                            // once: canvas hidden, sound stopped, flags and type reset.
                            ClearAnomalyState();
                        }
                    }
                    else
                    {
                        // When nothing is playing, the track is cleared only if a type is still
                        // recorded. The type is then reset and the canvas hidden in every case.
                        if (_nowAnomalyType != string.Empty)
                        {
                            _spineAnomalyState.AnimationState.ClearTrack(0);
                        }
                        _nowAnomalyType = string.Empty;
                        HideCanvas();
                    }
                    break;
            }
        }

        /// <summary>
        /// 關閉 Canvas 的同時將 Spine 動畫物件隱藏
        /// </summary>
        public override void HideCanvas()
        {
            // Hides the skeleton object before the base class hides the canvas.
            // SetAnomalyAnimation turns the object back on before it plays.
            _spineAnomalyState.gameObject.SetActive(false);
            base.HideCanvas();
        }

        /// <summary>
        /// 根據遊戲事件類型，在特定事件時清除目前的異常狀態動畫與顯示。
        /// </summary>
        /// <param name="events">遊戲事件資料，含事件類型及遊戲場景狀態參數</param>
        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            switch (events.Type)
            {
                case QUAMEDOR.GameEventType.TableInit:
                case QUAMEDOR.GameEventType.TableResult:
                    // Table init and result clear the board at once, skipping the finish animation
                    // and cancelling any finish that is pending.
                    ClearAnomalyState();
                    break;
            }
        }

        /// <summary>
        /// 根據時間縮放事件設置 Spine 動畫的時間倍率，以控制動畫播放速度
        /// </summary>
        /// <param name="events">時間縮放事件資料</param>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.SetTimeScale:
                case TimeScaleEventType.ForceSetTimeScale:
                    // The value is stored so that a skeleton rebuilt for a new anomaly type gets
                    // the current speed reapplied after Initialize.
                    _timeScale = events.TimeScale;
                    _spineAnomalyState.timeScale = _timeScale;
                    break;
            }
        }

        /// <summary>
        /// 初始化 UI 元件，取得 Spine 動畫元件與音效 AudioSource 元件。
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Both lookups are by child object name under this canvas. Each object must carry the
            // requested component, or the later calls on these fields fail.
            _spineAnomalyState = Utilities.Select(RootTransformCache, base.transform, "spine_AnomalyState").GetComponent<Spine.Unity.SkeletonGraphic>();
            _audio = Utilities.Select(RootTransformCache, base.transform, "audio_AnomalyState").GetComponent<AudioSource>();
            // ApplyAudioSetting runs again before each clip plays, so a settings change takes
            // effect on the next sound.
            ApplyAudioSetting();
            _audio.playOnAwake = false;
            _audio.loop = false;
        }

        /// <summary>
        /// 初始化資料，設定預設狀態為關閉並隱藏 Canvas。
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts with both the canvas and the skeleton object hidden.
            HideCanvas();
        }

        /// <summary>
        /// 註冊事件監聽器，訂閱 <see cref="AnomalyStateEvent"/>、<see cref="QUAMEDOR.GameEvent"/> 與 <see cref="TimeScaleEvent"/>。
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Utility.Event.EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
            Utility.Event.EventMGR.Subscribe<AnomalyStateEvent>(this);
            Utility.Event.EventMGR.Subscribe<TimeScaleEvent>(this);
        }

        /// <summary>
        /// 取消註冊事件監聽器。
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<AnomalyStateEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<TimeScaleEvent>(this);
        }

        /// <summary>
        /// 根據異常計時資料選擇顯示最晚結束的異常動畫。
        /// </summary>
        void SetAnomalyAnimation()
        {
            // Scans every timer entry and keeps the key with the largest EndTime. Because the
            // comparison is >=, a tie goes to the entry enumerated last. For example, entries {1:
            // 500, 2: 800, 3: 800} enumerated in that order give Idx 3. Idx stays -1 only when the
            // dictionary is empty.
            int Idx = -1;
            long MaxEndTime = long.MinValue;
            foreach (var kv in Singleton.Singleton<GameData>.Inst.AnomalyTimer)
            {
                if (kv.Value.EndTime >= MaxEndTime)
                {
                    MaxEndTime = kv.Value.EndTime;
                    Idx = kv.Key;
                }
            }
            if (Idx < 0)
            {
                // 表格初始化 / 結果事件與本事件同幀廣播時，Player 端 ClearAnomalyTimer
                // 會跟 PlayAnomalyAnimation 同幀執行，造成此處讀到空字典（與 EndGameFlow 清空路徑的競態同源）。
                // 屬競態，靜默略過本次顯示，避免在 console 留下紅框。
                Log("AnomalyTimer 為空(與清空路徑競態)，略過本次顯示");
                return;
            }

            // The chosen entry's EffectName is both the key into AnomalyInfo and the value
            // recorded as the current anomaly type.
            string residue = Singleton.Singleton<GameData>.Inst.AnomalyTimer[Idx].EffectName;
            if (!Singleton.Singleton<GameData>.Inst.AnomalyInfo.ContainsKey(residue))
            {
                Log("字典沒有找到");
                return;
            }
            AnomalyStateInfo info = Singleton.Singleton<GameData>.Inst.AnomalyInfo[residue];
            if (info == null)
            {
                Log("沒有找到異常狀態資料");
                return;
            }

            // A new set during a pending finish cancels that finish and forgets the type. The
            // branch below then reloads the skeleton and restarts from the start animation, even
            // when the type is the same.
            if (_isFinishing)
            {
                CancelFinish();
                _nowAnomalyType = string.Empty;
            }

            _isPlaying = true;
            // 生命週期動畫名透過目前標籤共用同一份 AnimationName 推導：xxx_board_start / _board_loop / _board_finish
            _startAnimation = info.AnimationName + ANIM_SUFFIX_START;
            _loopAnimation = info.AnimationName + ANIM_SUFFIX_LOOP;
            _finishAnimation = info.AnimationName + ANIM_SUFFIX_FINISH;
            _spineAnomalyState.gameObject.SetActive(true);
            // If the same type is already playing, only the animation names are refreshed, and the
            // running animation and sound are left untouched.
            if (_nowAnomalyType != residue)
            {
                // 切換標籤時重新指派資料並 Initialize，確保 Spine 骨架資源與實際播放的動畫一致
                _spineAnomalyState.skeletonDataAsset = info.SkeletonDataAsset;
                // Initialize with overwrite rebuilds the skeleton from the newly assigned asset.
                // The stored time scale is then applied again so the new skeleton plays at the
                // current game speed.
                _spineAnomalyState.Initialize(true);
                _spineAnomalyState.timeScale = _timeScale;
                _nowAnomalyType = residue;
                PlayAudio(info.AudioClip);
                PlayBoardAnimation();
            }
        }

        /// <summary>
        /// 清除異常狀態資料並關閉 Canvas。
        /// 先停止音效與動畫播放，再將所有狀態重置，最後隱藏 UI。
        /// </summary>
        void ClearAnomalyState()
        {
            // Unhooks any finish callback first, so that a finish entry still on the track cannot
            // trigger this method a second time.
            CancelFinish();
            HideCanvas();
            _audio.Stop();
            _isPlaying = false;
            _nowAnomalyType = string.Empty;
        }

        /// <summary>
        /// 取消正在進行的 FinishAnimation 收尾；確保舊的 Complete 回呼不會在被覆寫後誤觸發。
        /// </summary>
        void CancelFinish()
        {
            if (_finishTrackEntry != null)
            {
                // After the handler is removed and the field is nulled, a stale entry that later
                // completes neither calls back nor matches the reference check in
                // OnFinishAnimComplete.
                _finishTrackEntry.Complete -= OnFinishAnimComplete;
            }
            _finishTrackEntry = null;
            _isFinishing = false;
        }

        /// <summary>
        /// FinishAnimation 結束時觸發；確認是最新一次的 track entry 才真正清除狀態。
        /// </summary>
        void OnFinishAnimComplete(Spine.TrackEntry trackEntry)
        {
            // Only the latest finish entry may clear the board; any other entry that completes is
            // ignored.
            if (!ReferenceEquals(trackEntry, _finishTrackEntry)) return;
            ClearAnomalyState();
        }

        /// <summary>
        /// 啟動異常板動畫：先播 _start 一次，完成後播 _loop 循環；兩段動畫可獨立透過骨架 timeScale 控制速度。
        /// </summary>
        void PlayBoardAnimation()
        {
            // If the start animation is missing, the board is cleared straight away rather than
            // showing a canvas with nothing to play.
            if (!HasAnimation(_startAnimation))
            {
                Debug.LogWarning($"[CanvasAnomalyState] Animation not found: {_startAnimation}");
                ClearAnomalyState();
                return;
            }

            ShowCanvas();
            // The Complete handler is attached to this start entry only. When it fires, the loop
            // animation repeats on track 0 until the track is cleared or replaced. If the loop
            // animation is missing, nothing else is set and the canvas stays shown.
            _spineAnomalyState.AnimationState.SetAnimation(0, _startAnimation, false).Complete += (v) =>
            {
                if (!HasAnimation(_loopAnimation))
                {
                    Debug.LogWarning($"[CanvasAnomalyState] Animation not found: {_loopAnimation}");
                    return;
                }
                _spineAnomalyState.AnimationState.SetAnimation(0, _loopAnimation, true);
            };
        }

        /// <summary>
        /// 檢查目前骨架是否包含指定動畫；避免少一段時拋例外造成播放流程中斷。
        /// </summary>
        bool HasAnimation(string animationName)
        {
            if (string.IsNullOrEmpty(animationName)) return false;
            // Skeleton can be null before the component has initialized; the null-conditional then
            // makes the check return false.
            Spine.SkeletonData data = _spineAnomalyState.Skeleton?.Data;
            return data != null && data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// 依個人設定套用音效開關與音量。
        /// </summary>
        void ApplyAudioSetting()
        {
            LocalConfigInfo info = Singleton.Singleton<LocalConfig>.Inst.GetData();
            // Turning the effect setting off mutes the source rather than stopping it, and the
            // volume is still applied.
            _audio.mute = !info.GameEffect;
            _audio.volume = info.GameEffectVolume;
        }

        /// <summary>
        /// 播放指定的音效，若 AudioClip 為 null 則停止播放。
        /// </summary>
        /// <param name="clip">要播放的音效資源，若為 null 則停止目前音效</param>
        void PlayAudio(AudioClip clip)
        {
            if (clip != null)
            {
                ApplyAudioSetting();
                _audio.clip = clip;
                _audio.Play();
                // Loop is forced off after Play as well as in InitializeUI, so each clip plays
                // once.
                _audio.loop = false;
            }
            else
            {
                _audio.Stop();
            }
        }

        /// <summary>
        /// 輸出日誌訊息（目前不執行任何操作）
        /// </summary>
        /// <param name="msg">日誌訊息</param>
        void Log(string msg)
        {
        }
    }
}
