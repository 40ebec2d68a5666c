/*
 * Runs one opening step around a single request and its reply. Entering subscribes to the
 * system-info reply and fires the request, and exiting unsubscribes. A usable reply leads either
 * to Version or to Failed; a Failed outcome shows a message and quits. A failed call or an empty
 * payload shows a retry box, which sends the request again only if the state is still active.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    /// <summary>
    /// Asks /system/info: syncs the server clock and the closed-test window, and stops the
    /// opening with the maintenance message while the server does not allow logging in
    /// (System 0).
    /// </summary>
    //---------------------------------------------------------
    public class MaintainCheckState : IState, IEventListener<SystemInfoResponseEvent>
    //---------------------------------------------------------
    {
        //    Fields
        const int SystemClosed = 0;
        /// <summary>
        /// True from OnEnter until OnExit. The retry box waits for the user, so the state can be
        /// left while it is open; this flag is checked after the box closes.
        /// </summary>
        bool _isActive;

        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            _isActive = true;
            // Subscribing before firing the request means even a reply raised during the request
            // call is heard.
            EventMGR.Subscribe<SystemInfoResponseEvent>( this );
            SystemInfoRequestEvent.Trigger( SystemInfoRequestEventType.DoSystemInfoAPI );
        }
        public void OnExit( string nextState )
        {
            _isActive = false;
            EventMGR.UnSubscribe<SystemInfoResponseEvent>( this );
        }
        public void OnUpdate() {}

        public void OnEventTrigger( SystemInfoResponseEvent events )
        {
            switch( events.Type )
            {
            case SystemInfoResponseEventType.OnSystemInfoComplete:
                // A missing response or a missing c payload is treated like a failed call and goes
                // to the retry box.
                var info = events.SystemInfoResponseData?.c;
                if( info == null )
                {
                    RetryAsync().Forget();
                    return;
                }
                // The clock and the test window are synced before the closed check, so they are
                // kept even when the opening stops for maintenance.
                Singleton<ServerSchedule>.Inst.SyncSystemInfo( info.ServerTime, info.CbtStart, info.CbtEnd );
                if( info.System == SystemClosed )
                {
                    // Leaving for Failed first runs OnExit (unsubscribe, flag cleared), so no
                    // later reply is handled; the message is shown afterwards.
                    State.Trigger( OpeningState.Failed.ToString() );
                    ShowMaintainAsync( info.MaintenanceTimeup ).Forget();
                    return;
                }
                State.Trigger( OpeningState.Version.ToString() );
                break;
            case SystemInfoResponseEventType.OnSystemInfoFailed:
                RetryAsync().Forget();
                break;
            }
        }

        //    Private Methods
        static async UniTaskVoid ShowMaintainAsync( long endTime )
        {
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult( string.Empty,
                KickCustomerComment.MaintainMessage( endTime ), false );
            // Runs only after the message box is closed.
            Application.Quit();
        }

        async UniTaskVoid RetryAsync()
        {
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult( string.Empty,
                FallbackText.Get( string.Empty, "網路連線失敗，請稍後再試", "网络连线失败，请稍后再试", "Connection failed. Please try again later." ),
                FallbackText.Get( string.Empty, "重試", "重试", "Retry" ) );
            // If the machine has left this state while the box was open, nothing is sent again.
            if( !_isActive ) return;
            SystemInfoRequestEvent.Trigger( SystemInfoRequestEventType.DoSystemInfoAPI );
        }
    }
}
