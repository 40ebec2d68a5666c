/*
 * Drives the monthly sign-in entry in the lobby. RequestState asks the shared MonthlySignSource to
 * refresh, raises Changed, and then decides whether to open the sign-in canvas automatically for
 * today. OpenFromEntrance refreshes first and then opens the canvas when the player asks for it.
 * Automatic opening reports requested, waiting, showing, closed or done to LobbyLoginPopupQueue.
 * While lobby popups are up it waits, and gives up once 10 seconds pass with no popup. The day key
 * stored in Source.AutoSignTriedDay limits the automatic popup to one attempt per day.
 */
using System;
using Utility;
using Utility.Singleton;
using Cysharp.Threading.Tasks;

namespace Lobby
{
  /// <summary>每月簽到入口狀態／判斷（設計書 2.1／2.5）。</summary>
  public static class MonthlySignEntry
  {
    /// <summary>
    /// Set while a refresh started from the entrance is in flight. It blocks a second
    /// OpenFromEntrance and makes ShouldAutoSign return false until the refresh answers.
    /// </summary>
    private static bool _opening;
    /// <summary>
    /// Keeps repeated TryAutoSign calls from starting more than one WaitLobbyThenOpen loop.
    /// </summary>
    private static bool _waitingLobby;
    private const float LobbyWaitSeconds = 10f;

    /// <summary>狀態更新後發（入口閃爍刷新）。</summary>
    public static event Action Changed;

    private static MonthlySignSource Source
    {
      get
      {
        return MonthlySignSource.Inst;
      }
    }

    /// <summary>入口顯示條件：新手已完成。</summary>
    public static bool Available
    {
      get
      {
        return GuideDone;
      }
    }

    /// <summary>拉 SigninSigned，刷新後檢查每日自動簽到（設計書 2.5）。</summary>
    public static void RequestState()
    {
      // Tells the popup queue that the sign-in step has started before the asynchronous refresh,
      // so the queue knows a SignDone, SignShowing or SignWaiting report will follow.
      LobbyLoginPopupQueue.SignRequested();
      Source.Refresh(delegate
      {
        if (Changed != null)
        {
          Changed();
        }
        // Source runs this callback on a reply, on a timeout or on a session clear, so TryAutoSign
        // reports an outcome to the queue in each of those cases.
        TryAutoSign();
      });
    }

    public static void OpenFromEntrance()
    {
      if (!Available || _opening)
      {
        return;
      }
      _opening = true;
      Source.Refresh(delegate
      {
        _opening = false;
        // Info is still null when no successful reply has arrived since the session began or was
        // cleared, so the canvas is not opened and only listeners are told to redraw.
        if (Source.Info == null)
        {
          if (Changed != null)
          {
            Changed();
          }
          return;
        }
        CanvasMonthlySign.Open(Source, delegate
        {
          if (Changed != null)
          {
            Changed();
          }
        });
      });
    }

    /// <summary>新手已完成（GuideStatePoint ≥ 8399）。</summary>
    private static bool GuideDone
    {
      get
      {
        return Utility.Singleton.Singleton<UserEditorHandler>.Inst.GuideStatePoint >= 8399;
      }
    }

    private static void TryAutoSign()
    {
      long day;
      if (!ShouldAutoSign(out day))
      {
        LobbyLoginPopupQueue.SignDone();
        return;
      }
      LobbyLoginPopupQueue.SignWaiting();
      if (CanOpenNow)
      {
        OpenAuto();
        return;
      }
      // If a wait loop is already running, this request relies on it instead of starting another.
      if (!_waitingLobby)
      {
        WaitLobbyThenOpen().Forget();
      }
    }

    private static bool CanOpenNow
    {
      get
      {
        return CanvasMonthlySign.CanOpen && !LobbyLoginPopupQueue.IsWinBusy && !LobbyLoginPopupQueue.IsMaskShown;
      }
    }

    /// <summary>等大廳彈窗收掉；期間每次看到彈窗就重置 10 秒。</summary>
    private static async UniTaskVoid WaitLobbyThenOpen()
    {
      _waitingLobby = true;
      // Uses realtimeSinceStartup so that time scaling does not stretch or shrink the 10-second
      // wait.
      var deadline = UnityEngine.Time.realtimeSinceStartup + LobbyWaitSeconds;
      await UniTask.WaitUntil(delegate
      {
        if (LobbyLoginPopupQueue.IsWinBusy || LobbyLoginPopupQueue.IsMaskShown)
        {
          // Each frame that shows a lobby popup or mask pushes the deadline out again, so only
          // popup-free time counts toward the timeout.
          deadline = UnityEngine.Time.realtimeSinceStartup + LobbyWaitSeconds;
          return false;
        }
        // For example, if a popup closes at t=3 s and nothing else appears, the wait ends at about
        // t=13 s at the latest, or earlier once the canvas can open.
        return CanvasMonthlySign.CanOpen || UnityEngine.Time.realtimeSinceStartup > deadline;
      });
      _waitingLobby = false;
      // Checks again because leaving the wait by the deadline does not mean the canvas can open.
      if (CanOpenNow)
      {
        OpenAuto();
      }
      else
      {
        LobbyLoginPopupQueue.SignDone();
      }
    }

    private static void OpenAuto()
    {
      long day;
      CanvasLobby canvasLobby;
      // Checks ShouldAutoSign again because the state may have changed during the wait. The
      // current position must be the lobby and the lobby canvas must be shown.
      if (!ShouldAutoSign(out day)
        || CacheData.Inst.GetNowPosition() != NowPosition.Lobby
        || !LobbyServiceLocator.Inst.TryGetService(out canvasLobby)
        || canvasLobby == null
        || !canvasLobby.IsCanvasShown)
      {
        LobbyLoginPopupQueue.SignDone();
        return;
      }
      // Stored before the canvas opens, so later refreshes on the same day do not pop it again
      // even if the player closes it without signing.
      Source.AutoSignTriedDay = day;
      LobbyLoginPopupQueue.SignShowing();
      CanvasMonthlySign.Open(Source, delegate
      {
        LobbyLoginPopupQueue.SignClosed();
        if (Changed != null)
        {
          Changed();
        }
      });
    }

    private static bool ShouldAutoSign(out long day)
    {
      day = 0;
      MonthlySignInfo info = Source.Info;
      // Today 0 means the server sent no date, so there is no day to sign automatically.
      if (info == null || info.Today <= 0 || info.IsSigned(info.Today))
      {
        return false;
      }
      // 教學進行中都跳過；留待玩家自己到大廳才會自動簽
      if (!GuideDone || CacheData.Inst.IsGuideRunning)
      {
        return false;
      }
      if (CanvasRankingGuide.IsInProgress || CanvasEsterGuide.IsInProgress)
      {
        return false;
      }
      if (_opening || CanvasMonthlySign.IsOpened)
      {
        return false;
      }
      // Builds a unique key per calendar day. For example, Month 3 and Today 7 add 307 to
      // Year×10000.
      day = info.Year * 10000L + info.Month * 100 + info.Today;
      return Source.AutoSignTriedDay != day;
    }
  }

  /// <summary>
  /// Holds a single static instance; Trigger overwrites its Type and sends it to EventMGR
  /// listeners.
  /// </summary>
  public struct MonthlySignEvent
  {
    public MonthlySignEventType Type;
    private static MonthlySignEvent _event;
    public static void Trigger(MonthlySignEventType type)
    {
      _event.Type = type;
      Utility.Event.EventMGR.SendNotify<MonthlySignEvent>(_event);
    }
  }
}
