/*
 * Owns the single monthly sign-in session. It sends SigninSigned refreshes and SigninRecord
 * make-up requests, keeps the latest MonthlySignInfo, and calls back waiting callers. Only one
 * refresh and one record are in flight at a time; extra Refresh callers queue, and FinishRefresh
 * releases all of them together. Each request has a 10-second timeout tied to a sequence number,
 * so an older timer cannot finish a newer request. A record timeout opens a 10-second window in
 * which a late reply is applied without a callback. A logout or account switch clears the session
 * and releases pending callbacks.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Singleton;
using Cysharp.Threading.Tasks;

namespace Lobby
{
  /// <summary>
  /// 每月簽到資料（設計書 2.3／4.4）。
  /// </summary>
  public sealed class MonthlySignSource : IEventListener<LobbyEvent>, IEventListener<BaseService.BaseServiceEvent>
  {
    /// <summary>
    /// 拿不到回應的超時。送出 Signin* 後那組狀態卡死 → 永遠不解禁 → 入口失效。
    /// 只放回狀態、不補發，免得 server 收到兩次 record。
    /// </summary>
    private const int ReplyTimeoutMs = 10000;

    // 一次只送一個 Signin*
    private bool _refreshing;
    /// <summary>
    /// Raised on each send and on each finish, so a timeout only acts if nothing has happened since
    /// its own request.
    /// </summary>
    private int _refreshSeq;

    /// <summary>
    /// Not null means a record is pending; Record refuses new requests while it is set.
    /// </summary>
    private Action<MonthlySignRecordResult> _recordCallback;
    /// <summary>
    /// Gives the result its Day, and a value above 0 makes ApplyAwards resync the wallet.
    /// </summary>
    private int _recordDay;
    private int _recordSeq;

    /// <summary>補登逾時後設；窗口內到達的回應視為遲到並吞掉。</summary>
    private float _staleRecordUntil;
    /// <summary>
    /// True while ClearSession runs, so callbacks it fires that call Refresh or Record return at
    /// once without sending.
    /// </summary>
    private bool _clearing;

    public static MonthlySignSource Inst { get; } = new MonthlySignSource();

    public MonthlySignInfo Info { get; private set; }
    public long AutoSignTriedDay { get; set; }
    private readonly List<Action> _refreshWaiters = new List<Action>();

    private MonthlySignSource()
    {
      EventMGR.Subscribe<LobbyEvent>(this);
      EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
    }

    public long OwnedDiamond
    {
      get
      {
        return SocietiesDefine.GetOwnedDiamond();
      }
    }
    public long OwnedMakeupDiamond
    {
      get
      {
        // 補登扣款與持有鑽石同源
        return SocietiesDefine.GetOwnedDiamond();
      }
    }

    /// <summary>SigninSigned，回應後才叫 onDone。</summary>
    public void Refresh(Action onDone = null)
    {
      // During a clear, onDone runs at once without a request, and sees Info as null.
      if (_clearing)
      {
        if (onDone != null)
        {
          onDone();
        }
        return;
      }
      if (onDone != null)
      {
        _refreshWaiters.Add(onDone);
      }
      // Joins the refresh already in flight; this callback fires when that refresh finishes.
      if (_refreshing)
      {
        return;
      }
      _refreshing = true;
      int seq = ++_refreshSeq;
      ClientSend.Inst.SigninSigned();
      RefreshTimeoutAsync(seq).Forget();
    }

    /// <summary>補登指定日。false＝忙碌／剛逾時，本次未送，不代表失敗。</summary>
    public bool Record(int day, Action<MonthlySignRecordResult> onDone)
    {
      if (_clearing || _recordCallback != null)
      {
        return false;
      }
      // Refuses during the window after a timeout, so a new request cannot take the late reply to
      // the old one as its own.
      if (_staleRecordUntil > 0f && UnityEngine.Time.realtimeSinceStartup < _staleRecordUntil)
      {
        return false;
      }
      _recordCallback = onDone;
      _recordDay = day;
      int seq = ++_recordSeq;
      ClientSend.Inst.SigninRecord(day);
      RecordTimeoutAsync(seq).Forget();
      return true;
    }

    public void OnSigned(SigninSignedInfo reply)
    {
      if (IsOk(reply))
      {
        Info = MonthlySignInfo.FromState(reply.State);
      }
      // Finishes even on failure so waiters still run; a failed reply leaves the previous Info in
      // place.
      FinishRefresh();
    }

    public void OnRecord(SigninRecordInfo reply)
    {
      if (ConsumeStaleRecordReply(reply))
      {
        return;
      }
      var result = new MonthlySignRecordResult();
      // Captured before the update to catch threshold crossings. For example, Count going from 19
      // to 20 with the default CumulativeDay sets Cumulative to true.
      MonthlySignInfo before = Info;
      if (IsOk(reply))
      {
        Info = MonthlySignInfo.FromState(reply.State);
        // Falls back to Today when no positive day was recorded.
        result.Day = _recordDay > 0 ? _recordDay : Info.Today;
        result.Awards = reply.Awards ?? new List<MailPrizesInfo>();
        result.Cumulative = before != null && !before.CumulativeGot && Info.CumulativeGot;
        result.Full = before != null && !before.FullGot && Info.FullGot;
        ApplyAwards(result);
      }
      else
      {
        // A reply with e 0 but an error string or a missing State may classify as None, so it is
        // forced to Other and the caller always sees a failure.
        result.Error = MonthlySignDefine.ClassifyError(reply != null ? reply.e : -1, reply != null ? reply.ErrString : null);
        if (result.Error == MonthlySignRecordError.None)
        {
          result.Error = MonthlySignRecordError.Other;
        }
        result.ErrString = reply != null ? reply.ErrString ?? string.Empty : string.Empty;
      }
      FinishRecord(result);
    }

    /// <summary>登出離開大廳時清掉會話（設計書 2.3）。</summary>
    public void OnEventTrigger(LobbyEvent events)
    {
      if (events.Type != LobbyEventType.LogoutComplete)
      {
        return;
      }
      ClearSession();
    }

    /// <summary>換帳號：大廳會重建，不發舊帳號的 LobbyEvent。</summary>
    public void OnEventTrigger(BaseService.BaseServiceEvent events)
    {
      if (events.Type != BaseService.BaseServiceEventType.TriggerLogOut)
      {
        return;
      }
      ClearSession();
    }

    /// <summary>清掉跨回合狀態，殘留回應不得套到新登入。</summary>
    private void ClearSession()
    {
      // Stops re-entry if a callback run during the clear triggers another clear.
      if (_clearing) return;
      _clearing = true;
      try
      {
        Info = null;
        AutoSignTriedDay = 0;
        _staleRecordUntil = 0f;
        // Releases queued refresh callbacks, which now see Info as null.
        FinishRefresh();
        if (_recordCallback != null)
        {
          // 等待中的補登以失敗收尾
          FinishRecord(new MonthlySignRecordResult
          {
            Error = MonthlySignRecordError.Other
          });
        }
      }
      finally
      {
        _clearing = false;
      }
    }

    private static bool IsOk(SigninSignedInfo reply)
    {
      return reply != null && reply.e == 0 && string.IsNullOrEmpty(reply.ErrString) && reply.State != null;
    }

    /// <summary>獎勵一律 server 派發，這裡只依 schema 入帳（設計書 1.4／4.5）。</summary>
    private void ApplyAwards(MonthlySignRecordResult result)
    {
      if (result.HasAwards)
      {
        PrizeGrantHelper.ApplyAndShow(result.Awards, null, false);
      }
      // 補登後重新同步錢包
      if (_recordDay > 0)
      {
        PrizeGrantHelper.ResyncWallet();
      }
    }

    /// <summary>逾時窗口內遲到的 record 回應：只套狀態與獎勵，不回呼。</summary>
    private bool ConsumeStaleRecordReply(SigninRecordInfo reply)
    {
      if (_staleRecordUntil <= 0f)
      {
        return false;
      }
      bool stale = UnityEngine.Time.realtimeSinceStartup < _staleRecordUntil;
      // The first record reply after a timeout closes the window, whether or not it came in time.
      _staleRecordUntil = 0f;
      if (!stale)
      {
        return false;
      }
      if (IsOk(reply))
      {
        Info = MonthlySignInfo.FromState(reply.State);
        if (reply.Awards != null && reply.Awards.Count > 0)
        {
          PrizeGrantHelper.ApplyAndShow(reply.Awards, null, false);
        }
        PrizeGrantHelper.ResyncWallet();
      }
      // Returns true even for a failed reply, because the caller was already given a failure when
      // the timeout fired.
      return true;
    }

    private void FinishRefresh()
    {
      _refreshing = false;
      // Raising the sequence number makes any pending refresh timeout ignore itself.
      _refreshSeq++;
      if (_refreshWaiters.Count == 0)
      {
        return;
      }
      // Copied first, so callbacks that call Refresh again queue for the next request and not the
      // list being run.
      Action[] waiters = _refreshWaiters.ToArray();
      _refreshWaiters.Clear();
      for (int i = 0; i < waiters.Length; i++)
      {
        if (waiters[i] != null)
        {
          waiters[i]();
        }
      }
    }

    private void FinishRecord(MonthlySignRecordResult result)
    {
      Action<MonthlySignRecordResult> callback = _recordCallback;
      // Cleared before the callback runs, so the callback can start another Record.
      _recordCallback = null;
      _recordSeq++;
      if (callback == null)
      {
        return;
      }
      callback(result);
    }

    private async UniTaskVoid RefreshTimeoutAsync(int seq)
    {
      // The true argument makes the delay ignore time scaling, matching the realtime clock used
      // for the stale window.
      await UniTask.Delay(ReplyTimeoutMs, true, PlayerLoopTiming.Update);
      if (seq != _refreshSeq || !_refreshing)
      {
        return;
      }
      FinishRefresh();
    }

    private async UniTaskVoid RecordTimeoutAsync(int seq)
    {
      await UniTask.Delay(ReplyTimeoutMs, true, PlayerLoopTiming.Update);
      if (seq != _recordSeq || _recordCallback == null)
      {
        return;
      }
      // Late replies arriving within the next 10 seconds go to ConsumeStaleRecordReply instead of
      // a callback.
      _staleRecordUntil = UnityEngine.Time.realtimeSinceStartup + 10f;
      FinishRecord(new MonthlySignRecordResult
      {
        Error = MonthlySignRecordError.Other
      });
    }
  }
}
