/*
 * Fetches the game version once the domain is ready, then moves the opening on to Maintain.
 * Entering subscribes to the reply and starts an async wait; exiting unsubscribes and clears
 * _isActive. Both the delayed request and the retry box check _isActive before sending. A failed
 * reply shows a retry box that sends the request again, while a successful one fills any store
 * links that are still empty.
 */
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    /// <summary>
    /// Waits until the boot has settled the domain, then asks the version API of that line
    /// (/app/version) and keeps the store links it names where the pipes gave none.
    /// </summary>
    //---------------------------------------------------------
    public class PipeCheckState : IState, IEventListener<GameVersionResponseEvent>
    //---------------------------------------------------------
    {
        //    Fields
        bool _isActive;

        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            _isActive = true;
            EventMGR.Subscribe<GameVersionResponseEvent>( this );
            // The request must wait for the domain, so it runs async and is not awaited; OnEnter
            // returns at once.
            RequestAsync().Forget();
        }
        public void OnExit( string nextState )
        {
            _isActive = false;
            EventMGR.UnSubscribe<GameVersionResponseEvent>( this );
        }
        public void OnUpdate() {}

        public void OnEventTrigger( GameVersionResponseEvent events )
        {
            switch( events.Type )
            {
            case GameVersionResponseEventType.OnGameVersionComplete:
                // A null payload is skipped here, and the opening still moves on to Maintain.
                ApplyStoreUrls( events.GameVersionResponseData );
                State.Trigger( OpeningState.Maintain.ToString() );
                break;
            case GameVersionResponseEventType.OnGameVersionFailed:
                RetryAsync().Forget();
                break;
            }
        }

        //    Private Methods
        async UniTaskVoid RequestAsync()
        {
            await Singleton<StaticData>.Inst.WaitDomainReady();
            // The state may have been left while the domain was pending; then no request is sent.
            if( !_isActive ) return;
            GameVersionRequestEvent.Trigger( GameVersionRequestEventType.DoGameVersionAPI );
        }

        static void ApplyStoreUrls( GameVersionResponseData data )
        {
            if( data == null ) return;
            var staticData = Singleton<StaticData>.Inst;
            // A link that is already set keeps its value, and an empty reply value never
            // overwrites. For example, an empty GooglePlayerURL with a non-empty googlestore takes
            // googlestore; a set GooglePlayerURL stays unchanged.
            if( string.IsNullOrEmpty( staticData.GooglePlayerURL ) && !string.IsNullOrEmpty( data.googlestore ) )
                staticData.GooglePlayerURL = data.googlestore;
            if( string.IsNullOrEmpty( staticData.AppleStoreURL ) && !string.IsNullOrEmpty( data.applestore ) )
                staticData.AppleStoreURL = data.applestore;
        }

        async UniTaskVoid RetryAsync()
        {
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult( string.Empty,
                FallbackText.Get( string.Empty, "網路連線失敗，請稍後再試", "网络连线失败，请稍后再试", "Connection failed. Please try again later." ),
                FallbackText.Get( string.Empty, "重試", "重试", "Retry" ) );
            // Same guard as the delayed request: a box closed after leaving the state sends
            // nothing.
            if( !_isActive ) return;
            GameVersionRequestEvent.Trigger( GameVersionRequestEventType.DoGameVersionAPI );
        }
    }
}
