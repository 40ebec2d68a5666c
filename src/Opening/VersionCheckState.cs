/*
 * Checks the force-update flag while the opening flow is in the Version state. Without the flag,
 * the flow moves on to Spec. With it, the state moves to Failed and a dialog points the player to
 * the platform's store, then quits the game. LocalText picks the dialog strings based on the
 * language setting in LocalConfig.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    //---------------------------------------------------------
    public class VersionCheckState : IState
    //---------------------------------------------------------
    {
        //    Properties 
        public FSState State {get;set;}

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            if( Singleton<StaticData>.Inst.NeedForceUpdate )
            {
                // Failed is triggered before the dialog, so the flow stops advancing while the
                // prompt is still open.
                State.Trigger( OpeningState.Failed.ToString() );
                ShowForceUpdateAsync().Forget();
                return;
            }

            State.Trigger( OpeningState.Spec.ToString() );
        }
        public void OnExit( string nextState ) {}
        public void OnUpdate() {}

        // 強制更新提示：確認後依平台導向對應商店；「關閉」則關閉遊戲。
        async UniTaskVoid ShowForceUpdateAsync()
        {
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );

            var msgBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            var title  = LocalText( "版本更新", "版本更新", "Version Update" );
            var text   = LocalText( "請更新最新版本", "请更新最新版本", "Please update to the latest version" );
            var cancel = LocalText( "關閉", "关闭", "Close" );
            var go     = LocalText( "前往", "前往", "Go to" );
            // Only iOS and Android have store links. Every other platform gets an empty string and
            // falls through to the install-only dialog below.
            var storeUrl = Application.platform switch
            {
                RuntimePlatform.IPhonePlayer => Singleton<StaticData>.Inst.AppleStoreURL,
                RuntimePlatform.Android      => Singleton<StaticData>.Inst.GooglePlayerURL,
                _                            => string.Empty
            };

            if( !string.IsNullOrEmpty( storeUrl ) )
            {
                // Confirm opens the store and shows the prompt again, so a player who returns
                // without updating is asked once more; any other result leaves the loop and quits.
                while( true )
                {
                    var result = await msgBox.ShowSubmitWindowResult( title, text, cancel, go, true, false, false, false, "", false, false );
                    if( result != MessageBox.BoxResult.Confirm ) break;
                    Application.OpenURL( storeUrl );
                }
                Application.Quit();
                return;
            }

            // Without a store link, only an OK window is shown, and the game quits once it closes.
            await msgBox.ShowOKWindowResult( title, LocalText( "請安裝最新版本", "请安装最新版本", "Please install the latest version" ), cancel );
            Application.Quit();
        }

        static string LocalText( string tw, string cn, string en )
        {
            var data = Singleton<LocalConfig>.Inst.GetData();
            // Language 1 picks the cn argument and 2 picks en. Any other value, such as 0 or 5,
            // falls back to tw.
            return data.Language == 1 ? cn
                 : data.Language == 2 ? en
                 :                      tw;
        }
    }
}
