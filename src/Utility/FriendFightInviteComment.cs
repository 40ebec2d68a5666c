/*
 * Handles the server's reply to sending a friend fight invite. On success it marks a friend fight
 * as active, stores the match type in CacheData and raises FriendFightInviteComplete with the
 * timeout. On any error it hides the invite UI and starts KickMessage without awaiting it.
 * KickMessage maps the error to a localization key, shows the text in an OK box and closes the box
 * once the player replies.
 */
using System;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class FriendFightInviteComment : IPacketHandler
    {
        /// <summary>
        /// Numeric codes are checked before the error strings, so a reply carrying both is resolved
        /// by its code: e 506 with ErrString "Not Timeup ReInvite" shows key 8102, not 8011.
        /// </summary>
        private const int ErrFriendNotExist = 504;
        private const int ErrInviteTooFast = 506;
        private const int ErrFriendCharactersLen = 507;
        /// <summary>
        /// These are compared with ErrString by exact string equality, so the text must match the
        /// server's wording character for character.
        /// </summary>
        private const string ErrStrNotTimeupReInvite = "Not Timeup ReInvite";
        private const string ErrStrFriendNotOnline = "Friend Not Onlive";
        private const string ErrStrFriendCantJoin = "Friend Cant Join Your Game";
        private const string KeyFriendNotExist = "8006";
        private const string KeyReInviteNotTimeup = "8011";
        private const string KeyInviteTooFast = "8102";
        private const string KeyCharactersLen = "8127";
        private const string KeyFriendNotOnline = "8128";
        private const string KeyInviteFailed = "8001";

        public void Process( JObject data )
        {
            FriendFightInviteInfo info = JsonUtility.FromJson<FriendFightInviteInfo>( data.ToString() );
            if( info.e != 0 || info.ErrString != "" ) {
                Debug.LogError( $"e:{info.e} ErrString:{info.ErrString}" );
                BaseService.InviteFriendPKEvent.Trigger( BaseService.InviteFriendPKEventType.HideInvite );
                // Forget runs the message box flow in the background, so Process returns right
                // away.
                KickMessage( info.e, info.ErrString ).Forget();
                return;
            }
            Singleton<CacheData>.Inst.IsFriendFight = true;
            Singleton<CacheData>.Inst.SetCardGameType( info.MatchType );
            FriendListEvent.Trigger( FriendListEventType.FriendFightInviteComplete, timeup: info.Timeup );
        }

        private async UniTaskVoid KickMessage( int errorCode, string errorContent = null )
        {
            string key;
            if( errorCode == ErrFriendCharactersLen ) {
                key = KeyCharactersLen; // 對手的角色卡數量不足。
            }
            else if( errorCode == ErrInviteTooFast ) {
                key = KeyInviteTooFast; // 發起邀請頻率過高。
            }
            else if( errorCode == ErrFriendNotExist ) {
                key = KeyFriendNotExist; // 好友已刪除。
            }
            else if( errorContent == ErrStrNotTimeupReInvite ) {
                key = KeyReInviteNotTimeup; // 倒數讀秒中，請稍後再邀請。
            }
            else if( errorContent == ErrStrFriendNotOnline ) {
                key = KeyFriendNotOnline; // 您的好友已離線。
            }
            else if( errorContent == ErrStrFriendCantJoin ) {
                key = KeyInviteFailed; // 邀請失敗。
            }
            else {
                Debug.LogWarning( $"[FriendFightInviteComment] 未對應的邀請錯誤 e:{errorCode} ErrString:{errorContent}" );
                key = KeyInviteFailed; // 邀請失敗。
            }
            string body = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString( key );
            string title = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString( "8219" ); // 訊息提示
            CanvasMessageBox messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            MessageBox box = messageBox.ShowOKWindow( title, body );
            // Close runs only after the player answers, so the box stays on screen until then.
            await box.GetReplyAsync();
            messageBox.Close( box );
        }
    }

    [Serializable]
    public class FriendFightInviteInfo
    {
        public int e;
        public string s;
        public int MatchType;
        public long Timeup;
        public string ErrString = "";
    }
}
