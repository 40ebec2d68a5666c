/*
 * Drives six board-effect layer managers from server board-state snapshots. A TableBoardstate
 * event feeds its snapshot into the resolver only while the canvas is shown. Refresh then drops
 * entries that have expired by the current time, passes the resolver to each manager, and
 * schedules one later refresh at the resolver's next expiry. TableInit shows and resets,
 * TableResult hides, and a lobby SwitchFun event resets. At most one pending expiry exists, held
 * in _expireCts, and it is cancelled before every reschedule, reset or hide.
 */
#pragma warning disable 0219

using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Utility.Event;

namespace Utility
{
    public class CanvasLayerEffect : BaseUIController, Event.IEventListener<GameEvent>, Event.IEventListener<LobbyEvent>
    {
        // 背景
        [UnityEngine.SerializeField]
        private LayerEffectBackgroundMRG _backgroundMRG;
        // 板子上層
        [UnityEngine.SerializeField]
        private LayerEffectBoardTopMGR _boardTopMGR;
        // 板子下層
        [UnityEngine.SerializeField]
        private LayerEffectBoardBottomMGR _boardBottomMGR;
        // 施放特效層
        [UnityEngine.SerializeField]
        private LayerEffectCastingMRG _castingMGR;
        // 技能排序層
        [UnityEngine.SerializeField]
        private LayerEffectSkillsortingMRG _skillSoringMGR;
        // HP層
        [UnityEngine.SerializeField]
        private LayerEffectHpMRG _hpMGR;

        // 服务端快照解析器 (仅由 GameEvent.TableBoardstateInfo 驱动)
        private readonly BoardStateResolver _resolver = new BoardStateResolver();

        // 失效时间调度: 到期时触发一次刷新
        private CancellationTokenSource _expireCts;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.SwitchFun)
            {
                Reset();
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableBoardstate:
                    // Snapshots that arrive while the canvas is hidden are dropped, not queued.
                    if (IsCanvasShown) SetBoardStatus(events.TableBoardstateInfo);
                    break;

                case GameEventType.TableInit:
                    ShowCanvas();
                    // Reset after showing clears resolver entries and layer state left over from
                    // an earlier table.
                    Reset();
                    break;

                case GameEventType.TableResult:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Cancelling first stops a pending timer from calling Refresh, which does not check
            // IsCanvasShown, and redrawing layers that are being cleared here.
            CancelExpire();
            _resolver.Clear();

            _backgroundMRG.ResetEffectLayer();
            _boardTopMGR.ResetEffectLayer();
            _boardBottomMGR.ResetEffectLayer();
            _castingMGR.ResetEffectLayer();
            _skillSoringMGR.ResetEffectLayer();
            _hpMGR.ResetEffectLayer();
        }

        #region Initialize

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _backgroundMRG.InitializeUI();
            _boardTopMGR.InitializeUI();
            _boardBottomMGR.InitializeUI();
            _castingMGR.InitializeUI();
            _skillSoringMGR.InitializeUI();
            _hpMGR.InitializeUI();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Leaves the canvas hidden and empty until a TableInit event arrives.
            Reset();
            HideCanvas();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Each cast selects one listener interface, so both event types are subscribed
            // separately and must be unsubscribed the same way.
            EventMGR.Subscribe(this as Event.IEventListener<GameEvent>);
            EventMGR.Subscribe(this as Event.IEventListener<LobbyEvent>);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this as Event.IEventListener<GameEvent>);
            EventMGR.UnSubscribe(this as Event.IEventListener<LobbyEvent>);
        }

        private void Reset()
        {
            CancelExpire();
            _resolver.Clear();
            _backgroundMRG.ResetEffectLayer();
            _boardTopMGR.ResetEffectLayer();
            _boardBottomMGR.ResetEffectLayer();
            _castingMGR.ResetEffectLayer();
            _skillSoringMGR.ResetEffectLayer();
            _hpMGR.ResetEffectLayer();
        }
        #endregion

        #region Functions

        private void SetBoardStatus(TableBoardstateInfo info)
        {
            _resolver.ApplySnapshot(info);
            Refresh();
        }

        private void Refresh()
        {
            // Expired entries are removed before any manager reads the resolver, so layers only
            // see entries still live at the current time.
            _resolver.RemoveExpired(GetNow());
            _backgroundMRG.Refresh(_resolver);
            _boardBottomMGR.Refresh(_resolver);
            _castingMGR.Refresh(_resolver);
            _skillSoringMGR.Refresh(_resolver);
            _hpMGR.Refresh(_resolver);
            _boardTopMGR.Refresh(_resolver);
            // Each refresh reschedules, forming a chain in which every expiry triggers a Refresh
            // that schedules the next one.
            ScheduleExpire();
        }

        private void ScheduleExpire()
        {
            CancelExpire();
            long next = _resolver.NextExpireTime();
            // A non-positive value is treated as having nothing left to expire, so no timer is
            // started.
            if (next <= 0) return;

            // The link to destroyCancellationToken also cancels the wait when the component is
            // destroyed.
            _expireCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            // Playback time is read from the record parser rather than the server clock, so it is
            // polled every frame instead of waited on with a fixed delay.
            if (TryGetPlaybackTime(out _))
            {
                WaitPlaybackAndRefresh(next, _expireCts.Token).Forget();
            }
            else
            {
                // For example, next 10500 and server time 10000 give a 500 ms wait; if next has
                // already passed, the wait clamps to 0 and the refresh runs right away.
                long delayMs = Math.Max(next - GetServerTime(), 0);
                WaitAndRefresh(delayMs, _expireCts.Token).Forget();
            }
        }

        private async UniTaskVoid WaitAndRefresh(long delayMs, CancellationToken token)
        {
            // ignoreTimeScale keeps a scaled or paused Time.timeScale from stretching the wait;
            // SuppressCancellationThrow returns true instead of throwing when cancelled.
            var cancelled = await UniTask.Delay(TimeSpan.FromMilliseconds(delayMs), ignoreTimeScale: true, cancellationToken: token)
                .SuppressCancellationThrow();
            if (cancelled) return;
            Refresh();
        }

        private async UniTaskVoid WaitPlaybackAndRefresh(long expireAt, CancellationToken token)
        {
            // The loop also ends when playback time stops being available; that case still falls
            // through to Refresh unless the token was cancelled.
            while (TryGetPlaybackTime(out long now) && now < expireAt)
            {
                if (await UniTask.Yield(PlayerLoopTiming.Update, token)
                    .SuppressCancellationThrow())
                {
                    return;
                }
            }

            if (!token.IsCancellationRequested)
            {
                Refresh();
            }
        }

        private void CancelExpire()
        {
            if (_expireCts == null) return;
            // Disposing and nulling the source makes the next CancelExpire a no-op.
            _expireCts.Cancel();
            _expireCts.Dispose();
            _expireCts = null;
        }

        private static long GetServerTime()
        {
            return GeneralServiceLocator.Inst.GetService<Public.Tools.ServerTimeStamp>().GetTimeStamp();
        }

        private static long GetNow()
        {
            // Playback time takes priority, so expiry checks follow the replay clock whenever a
            // record is being viewed.
            return TryGetPlaybackTime(out long playbackTime) ? playbackTime : GetServerTime();
        }

        private static bool TryGetPlaybackTime(out long now)
        {
            now = 0;
            // Outside record mode there is no playback time; now stays 0 and callers fall back to
            // server time.
            if (!CacheData.Inst.EnterRecord) return false;

            RecordParse recordParse = BaseServiceLocator.Inst.GetService<RecordParse>();
            return recordParse != null && recordParse.TryGetPlaybackServerTime(out now);
        }
        #endregion
    }
}
