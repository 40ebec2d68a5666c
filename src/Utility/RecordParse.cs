/*
 * Replays a recorded match from a JSON array of captured server messages. Parse drops
 * qualifying-preamble, room|normalMatch and user|ready messages, stores the rest as JsonData timed
 * in milliseconds from the most recent table|init, clones characters, then raises
 * OpenFightMatchCharacter. A RecordStart event starts PlaybackLoopAsync, which each frame hands
 * every record whose PlayTimeSec has been reached to RecordSendPacket, at most 200 per frame. The
 * clock is _pausedPlaybackSec plus real seconds since _anchorRealSec times _timeScale, and speed,
 * pause and seek events fold elapsed time in before changing either part. ClearAllPackets and
 * QuitRoom stop the loop and reset all state.
 */
using Cysharp.Threading.Tasks;
using GameNormal;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class RecordParse : BaseUIController, IEventListener<TimeScaleEvent>, IEventListener<RecordEvent>, IEventListener<FightMatchCharacterEvent>, IEventListener<QUAMEDOR.GameEvent>
    {
        /// <summary>
        /// Playable messages in file order; playIndex points at the next one to dispatch, so
        /// entries below it have already been sent.
        /// </summary>
        private List<JsonData> _records = new List<JsonData>();
        private float _timeScale = 1f;
        /// <summary>
        /// Timestamp of the most recent table|init seen by Parse; 0 means none yet, so earlier
        /// records get Timer 0 and TryGetPlaybackServerTime returns false.
        /// </summary>
        private long _initTime = 0L;
        /// <summary>
        /// _startTime and _endTime are a sliding pair of the last two message timestamps, used by
        /// ConvertTime to compute WaitTime as the gap to the previous message.
        /// </summary>
        private long _startTime = 0L;
        private long _endTime = 0L;
        /// <summary>
        /// Set by StopTimeScale with a scale of 0 or below; while it is true, SeekTo leaves the
        /// clock paused.
        /// </summary>
        private bool _isStop = false;
        /// <summary>
        /// Sequence number given to each message reaching ConvertTime, including user|ready and
        /// room|normalMatch, which are then not stored, so stored Index values can skip numbers.
        /// </summary>
        private int index = 0;
        private int playIndex = 0;

        /// <summary>
        /// EnsurePlaybackLoop treats a non-null value as a loop already running; StopPlaybackLoop
        /// cancels, disposes and nulls it.
        /// </summary>
        private CancellationTokenSource _loopCts;

        /// <summary>
        /// true 代表已经走过 table|init。之前仅用 timer 不等于 0 判断，但 timer=0 在合法数据里也会出现
        /// （如 room|normalMatch 让 SceneID=0 被丢弃、ChapterMainKey 缺失等），会造成永远进不了循环。
        /// </summary>
        private bool _hasPlaybackStarted = false;

        /// <summary>true 时「玩家」被暂停；非 _isStop 表示倍速=0 或玩家按暂停</summary>
        private bool _isPaused = false;

        /// <summary>
        /// 已播放的战场时间（秒），与 JsonData.PlayTimeSec 同单位。
        /// 变速：playbackSec += deltaReal * _timeScale（每帧）。
        /// 暂停或拖条：用 _pausedPlaybackSec + Time.realtimeSinceStartup - _anchorRealSec 冻结在「当前」那一刻。
        /// </summary>
        private double _pausedPlaybackSec = 0d;

        /// <summary>上一个速以实时量为单位的锚点；时间刻度/时间=0/优化时需同步折算进 _pausedPlaybackSec 再刷新</summary>
        private double _anchorRealSec = 0d;
        public void Parse(string data)
        {
            // Stops any running loop and zeroes index and the time baselines, so a second Parse
            // does not mix with the first recording.
            ResetAllData();
            
            var jArray = JArray.Parse(data);
            foreach (var token in jArray)
            {
                // Non-object array entries are skipped.
                if (token is not JObject jObj)
                    continue;
                
                string Timestamp = jObj["Timestamp"].ToString();
                // Entries without S2CMsg keep an empty tm and are dropped below; otherwise tm is
                // "t|m", e.g. t=table and m=init give table|init, the key ConvertTime and
                // RecordSendPacket switch on.
                string tm = "";
                if(jObj["S2CMsg"] != null)
                {
                    tm = string.Format("{0}|{1}", jObj["S2CMsg"]["Send"]["t"], jObj["S2CMsg"]["Send"]["m"]);
                }

                // Preamble messages are dropped before ConvertTime, so they take no Index and
                // never play.
                if (IsQualifyingPreamble(tm))
                    continue;
                
                if (!string.IsNullOrEmpty(tm))
                {
                    ConvertTime(tm, long.Parse(Timestamp), jObj);
                }
            }

            // Timer is milliseconds after table|init; e.g. Timer 2500 gives PlayTimeSec 2.5, the
            // unit GetPlaybackSec is compared against.
            for (int i = 0; i < _records.Count; i++)
            {
                _records[i].PlayTimeSec = _records[i].Timer / 1000.0;
            }

            // The open event is raised only after both clone steps have called back, with
            // qualifying characters cloned first. It is a replay's open: the match screen skips
            // its matching (no room|normalMatch) and goes to the fight loading.
            Singleton<BaseCreate>.Inst.CloneQualifyingRoundMatchCharacter(() =>
            {
                Singleton<BaseCreate>.Inst.CloneFightMatchCharacter(() =>
                {
                    FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter, record: true);

                });
            });
        }
        
        private static bool IsQualifyingPreamble(string tm)
        {
            return tm == "room|groupMatch" || tm == "user|readyGroup" || tm == "table|animation";
        }
        
        /// <summary>
        /// 外部创场成功
        /// 创建人物
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                // RecordStart restarts the clock at 0; other fight-match event types are ignored
                // here.
                case FightMatchCharacterEventType.RecordStart:
                    StartPlaybackLoop();
                    break;
            }
        }

        /// <summary>
        /// 速度改變
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.UpdateTimeScale:
                    // Folds time played at the old speed into _pausedPlaybackSec before switching,
                    // so the new speed only applies from now; e.g. 10 real seconds at 2x is 20,
                    // then speed 1 continues from 20.
                    SyncClockToNow();
                    _timeScale = events.TimeScale;
                    _isStop = false;
                    // An update also un-pauses; re-anchoring at now keeps the paused interval out
                    // of the clock.
                    if (_isPaused)
                    {
                        _anchorRealSec = NowRealSec();
                        _isPaused = false;
                    }
                    break;
                case TimeScaleEventType.StopTimeScale:
                    if (events.TimeScale > 0)
                    {
                        //恢復時必須用已統計的播放秒（累積量），勿與暫停時的真實經過秒混在同一錨點上，否則倍速=1 時前半段會看起來「秒數跳前」
                        SyncClockToNow();
                        _timeScale = events.TimeScale;
                        _isStop = false;
                        Resume();
                    }
                    else
                    {
                        // Freezes the clock at the current position and sets both flags, which the
                        // loop checks each frame before dispatching.
                        SyncClockToNow();
                        _isStop = true;
                        _isPaused = true;
                    }
                    break;
            }
        }
        
        /// <summary>
        /// 重製封包
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(RecordEvent events)
        {
            switch (events.Type)
            {
                case RecordEventType.ResetPacket:
                    // 將當前播放位置重置為此回合 最後一個
                    playIndex = CountRecordsUpTo(events.TimePointIndex);

                    // Example: if records with Index 0 to 4 all have Index at or below
                    // TimePointIndex, playIndex is 5 and the clock jumps to record 4's
                    // PlayTimeSec, so record 5 goes out once its own time is reached.
                    if (playIndex > 0)
                    {
                        //取前一句的 PlayTimeSec 作為起點，因 SeekTo 是直接把時鐘定到該值 TimeScale 作用
                        SeekTo(_records[playIndex - 1].PlayTimeSec);
                    }
                    else
                    {
                        SeekTo(0);
                    }
                    // Starts a loop only if none is running, e.g. after the previous one ended at
                    // the last record; a running loop picks up the new playIndex and clock on its
                    // next pass.
                    EnsurePlaybackLoop();
                    break;
                case RecordEventType.ClearAllPackets:
                    // Stops playback and drops the parsed recording; a new Parse is needed before
                    // anything can play again.
                    StopPlaybackLoop();
                    ResetAllData();
                    break;
            }
        }

        /// <summary>
        /// 離開房間:清除所有緩存
        /// </summary>
        /// <param name="events"></param>
        public void OnEventTrigger(QUAMEDOR.GameEvent events)
        {
            switch (events.Type)
            {
                // Leaving the room clears the recording the same way as ClearAllPackets.
                case QUAMEDOR.GameEventType.QuitRoom:
                    StopPlaybackLoop();
                    ResetAllData();
                    break;
            }
        }
        
        

        #region EventManager

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribes for each of the four listener interfaces; UnregisterEvent removes the
            // same four.
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<QUAMEDOR.GameEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<QUAMEDOR.GameEvent>(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Cancels the background loop so it stops dispatching packets once the component is
            // destroyed.
            StopPlaybackLoop();
        }

        #endregion

        /// <summary>回放的服务器时间估算，只有在確認已经开始播放才回 true</summary>
        public bool TryGetPlaybackServerTime(out long serverTimeMs)
        {
            serverTimeMs = 0L;
            if (!_hasPlaybackStarted || _initTime == 0L)
                return false;

            // Example: _initTime 1,000,000 ms and 2.5 s played give 1,002,500 ms.
            serverTimeMs = _initTime + (long)(GetPlaybackSec() * 1000.0);
            return true;
        }

        private static double NowRealSec()
        {
            // Unscaled real time, so Unity's Time.timeScale has no effect on replay speed; only
            // _timeScale does.
            return UnityEngine.Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// 当前战局相对 start 的已播放时间（秒），与 JsonData.PlayTimeSec 同单位
        /// </summary>
        private double GetPlaybackSec()
        {
            // While paused the value is frozen and does not grow with real time.
            if (_isPaused)
            {
                return _pausedPlaybackSec;
            }
            // Example: _pausedPlaybackSec 4, 3 real seconds since the anchor and scale 2 give 10.
            var wall = NowRealSec() - _anchorRealSec;
            return _pausedPlaybackSec + wall * _timeScale;
        }

        /// <summary>把「至今的主播播」写进 _pausedPlaybackSec，并把时间基线刷到「此刻」</summary>
        private void SyncClockToNow()
        {
            //GetPlaybackSec() 会计算当前正确的战场秒数 = _pausedPlaybackSec + ( NowRealSec() - _anchorRealSec ) * _timeScale
            //有了最新值
            _pausedPlaybackSec = GetPlaybackSec();
            // The re-anchor must follow the read, or the next GetPlaybackSec would count the same
            // real interval twice.
            _anchorRealSec = NowRealSec();
        }
        
        private void Pause()
        {
            // A second Pause keeps the already frozen value instead of re-reading the clock.
            if (_isPaused)
            {
                return;
            }

            SyncClockToNow();
            _isPaused = true;
        }

        private void Resume()
        {
            if (!_isPaused)
            {
                return;
            }

            // Only the anchor moves; _pausedPlaybackSec already holds the frozen position, so the
            // paused interval is never added.
            _anchorRealSec = NowRealSec();
            _isPaused = false;
        }

        //拖条到指定秒，再接著播（不原點重來，也不用濾前半段 WaitTime）
        private void SeekTo(double playbackSec)
        {
            // Negative targets clamp to 0. A seek clears _isPaused unless playback is stopped.
            _pausedPlaybackSec = Math.Max(0.0, playbackSec);
            _anchorRealSec = NowRealSec();
            _isPaused = _isStop;
        }
        
        private void StartPlaybackLoop()
        {
            // Cancels any earlier loop first so only one loop dispatches records.
            StopPlaybackLoop();
            
            // With nothing parsed no loop starts and _hasPlaybackStarted stays false, so
            // EnsurePlaybackLoop also does nothing.
            if (_records == null || _records.Count == 0)
            {
                return;
            }

            _isStop = false;
            _isPaused = false;
            //從「頭」開始播放
            _pausedPlaybackSec = 0.0;
            _anchorRealSec = NowRealSec();
            // playIndex is kept but clamped to 0..Count, not reset; a value equal to Count means
            // everything has played and the loop ends on its first pass.
            playIndex = UnityEngine.Mathf.Clamp(playIndex, 0, _records.Count);
            
            _hasPlaybackStarted = true;
            
            _loopCts = new CancellationTokenSource();
            // Not awaited; the token is the only way StopPlaybackLoop ends it.
            _ = PlaybackLoopAsync(_loopCts.Token);
        }
        
        //在 _hasPlaybackStarted == true 后，只保证有「常驻播放循环」在跑，不因为收尾或一次 Stop 就永久没人再起循环
        //先触发过 StartPlaybackLoop()： 若已经有 _loopCts 就整条不做（保证不加第二个后台循环）。
        //若没有 _loopCts 还会检查：已经播完 playIndex >= count 则不启。没有在跑但 playIndex 还没超过录像 时，new 一个 CancellationTokenSource，起新的 PlaybackLoopAsync。
        private void EnsurePlaybackLoop()
        {
            if (!_hasPlaybackStarted)
                return;
            if (_loopCts != null)
                return;
            if (playIndex >= _records.Count)
                return;

            _loopCts = new CancellationTokenSource();
            _ = PlaybackLoopAsync(_loopCts.Token);
        }
        
        /// <summary>
        /// 回传回合数,代表此回合中最后一个
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <returns></returns>
        private int CountRecordsUpTo(int packetIndex)
        {
            // Counts leading records whose Index is at or below packetIndex; Index rises with list
            // order, so this is the position just after the last such record. Example: Indexes 0,
            // 1, 3, 4 with packetIndex 2 give 2; a negative packetIndex gives 0.
            int count = 0;
            while (count < _records.Count && _records[count].Index <= packetIndex)
            {
                count++;
            }
            return count;
        }

        private void StopPlaybackLoop()
        {
            // Does nothing when there is no loop; nulling after Dispose lets EnsurePlaybackLoop
            // create a new source.
            if (_loopCts != null)
            {
                _loopCts.Cancel();
                _loopCts.Dispose();
                _loopCts = null;
            }
        }
        
        private async UniTaskVoid PlaybackLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Leaving record mode, as CacheData.EnterRecord reports it, ends the loop and
                    // clears _loopCts.
                    if (!Singleton<CacheData>.Inst.EnterRecord)
                    {
                        StopPlaybackLoop();
                        return;
                    }

                    //暂停时每帧等待
                    if (_isStop || _isPaused)
                    {
                        // Paused or stopped: check again next frame without moving playIndex.
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                        continue;
                    }

                    // Read once per pass, so every record dispatched in this pass is compared
                    // against the same time.
                    double playbackSec = GetPlaybackSec();
                    // Caps one frame at 200 records; e.g. 450 due records go out as 200, 200 and
                    // 50 over three frames.
                    int dispatched = 0;
                    while (playIndex < _records.Count)
                    {
                        // Records go out strictly in list order; the first one not yet due stops
                        // the pass, even if a later one has an earlier time.
                        var json = _records[playIndex];

                        //在還没到此句錄時時使產生 Break
                        if (json.PlayTimeSec > playbackSec)
                            break;

                        try
                        {
                            // DoPacket runs synchronously; a failing packet is logged and skipped
                            // so the rest of the recording still plays.
                            Singleton<RecordSendPacket>.Inst.DoPacket(json.TM, json.Data);
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogError(
                                $"[RecordParse] DoPacket 失敗 index={json.Index} tm={json.TM}\n{ex}");
                        }

                        // Stops at once if the token was cancelled during the dispatch, without
                        // advancing playIndex.
                        if (ct.IsCancellationRequested)
                            return;

                        playIndex++;
                        dispatched++;

                        //當發現短時間同時發送大量封包時,把耗時切到各幀做分攤
                        if (dispatched >= 200)
                            break;
                    }

                    // After the last record the loop ends itself and clears _loopCts, so a later
                    // ResetPacket can start a new loop through EnsurePlaybackLoop.
                    if (playIndex >= _records.Count)
                    {
                        // When cancelled, _loopCts may already hold a newer loop's source, so this
                        // loop leaves it alone.
                        if (ct.IsCancellationRequested)
                            break;
                        StopPlaybackLoop();
                        return;
                    }

                    // One frame between passes; the cancellation token also ends this wait.
                    await UniTask.Yield(PlayerLoopTiming.Update, ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error is logged and ends the loop.
                UnityEngine.Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Wraps one message as JsonData with its Index, WaitTime and Timer, updates
        /// GameData.SceneID for room|normalMatch and table|init, and stores only the message kinds
        /// that play.
        /// </summary>
        private void ConvertTime(string tm, long time, JObject data)
        {
            var obj = new JsonData();
            obj.Index = index;
            obj.TM = tm;
            
            obj.Data = data;
            index++;

            // Example: timestamps 100, 150, 230 give WaitTime 0, 50, 80; the first sets
            // _startTime, the second _endTime, and after that the pair slides forward.
            if (_startTime == 0)
            {
                _startTime = time;
                obj.WaitTime = 0;
            }
            else
            {
                if (_endTime == 0)
                {
                    _endTime = time;
                }
                else
                {
                    _startTime = _endTime;
                    _endTime = time;
                }
                obj.WaitTime = (int)(_endTime - _startTime);
            }
            
            // Each table|init resets the baseline; messages before the first one get Timer 0 and
            // are due as soon as playback starts.
            if (tm == "table|init")
            {
                _initTime = time;
                obj.Timer = 0;
            }
            else if (_initTime == 0)
            {
                obj.Timer = 0;
            }
            else
            {
                // Example: table|init at 5,000 and this message at 7,500 give Timer 2,500 ms.
                obj.Timer = time - _initTime;
            }

            switch (tm)
            {
                // Sets SceneID while parsing and is not stored, so this message never plays.
                case "room|normalMatch":
                    if(data["S2CMsg"] != null)
                    {
                        int SceneID = int.Parse(String.Format("{0}", data["S2CMsg"]["Send"]["SceneID"]));
                        Singleton<GameData>.Inst.SceneID = SceneID;
                    }
                    break;
                case "table|init":
                    var token = data["S2CMsg"];
                    JToken timeDuration = token?["Send"];
                    // A chapter key wins: SceneID is only overwritten when neither chapter key has
                    // text and SceneID is positive, e.g. SceneID 3 with no chapter keys sets 3.
                    bool haveChapter = !string.IsNullOrEmpty(timeDuration?["ChapterMainKey"]?.ToString()) ||
                                       !string.IsNullOrEmpty(timeDuration?["ChapterCharacterKey"]?.ToString());
                    int sceneIDNum = timeDuration?["SceneID"]?.Value<int>() ?? 0;
                    if (haveChapter == false && sceneIDNum > 0)
                    {
                        Singleton<GameData>.Inst.SceneID = sceneIDNum;
                    }
                    _records.Add(obj);
                    break;
                // Dropped, though it has already used up an Index.
                case "user|ready":
                    break;
                // Every other kind is stored, including kinds DoPacket has no case for, which then
                // send nothing.
                default:
                    _records.Add(obj);
                    break;
            }
        }

        private void ResetAllData()
        {
            StopPlaybackLoop();
            _records = new List<JsonData>();
            // The speed returns to 1, so a new recording starts at normal speed.
            _timeScale = 1f;
            _isStop = false;
            _isPaused = false;
            _pausedPlaybackSec = 0.0;
            _anchorRealSec = 0.0;
            playIndex = 0;
            index = 0;

            // Until the next RecordStart, EnsurePlaybackLoop and TryGetPlaybackServerTime do
            // nothing.
            _hasPlaybackStarted = false;
            _initTime = 0;
            _startTime = 0;
            _endTime = 0;
        }
    }
}
