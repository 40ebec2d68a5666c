/*
 * Handles the server's user-remark read and write replies. A successful read is stored in
 * UserEditorHandler and announced, then routed by its context string to a character-list reload, a
 * lobby background skin update, or a follow-up character-remark request after reconnect. A failed
 * first load is resent up to two times through RetryGetAsync, which waits, re-checks the login
 * attempt and the connection, and arms a response watchdog. Once the resends run out, a fight
 * character and tutorial status are derived so login can go on. The write reply acknowledges to
 * UserEditorHandler and, on success, re-reads remarks with the same context, so the read handler
 * does the context refresh.
 */
using Utility.Analytics;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class RemarkUserGetComment:IPacketHandler
    {
        /// <summary>
        /// Context values come back in the reply's s field. Process switches on them after a
        /// successful read, and a resend passes the same value along.
        /// </summary>
        private const string ContextFavorites = "Favorites";
        private const string ContextSkinFavorites = "SkinFavorites";
        private const string ContextReconnect = "Reconnect";
        /// <summary>
        /// These IDs are used in the skin-favorites branch when the fight character ID or the found
        /// skin ID is 0.
        /// </summary>
        private const int DefaultCharacterID = 100001;
        private const int DefaultSkinID = 100101;
        /// <summary>
        /// These values are used only when the resends are used up: analytics receives the
        /// uninitialized value while CacheData is set to the initialized one.
        /// </summary>
        private const int TutorialStatusInitialized = 1;
        private const int TutorialStatusUninitialized = -1;
        /// <summary>
        /// With a limit of 2, a first load makes at most three requests: the original and two
        /// resends. The third failure falls through to the defaults branch.
        /// </summary>
        private const int FirstLoadMaxRetry = 2;
        private const int FirstLoadRetryDelayMs = 1000;
        private const int FirstLoadResponseTimeoutMs = 5000;

        /// <summary>
        /// Generation counter for the resend watchdog. Process bumps it on every reply and each
        /// armed watchdog takes its own value, so a watchdog that wakes to a different value knows
        /// a reply or a newer watchdog came first.
        /// </summary>
        private int _retryWaitSerial;

        public void Process(JObject data)
        {
            _retryWaitSerial++;  // 任何回應都作廢前一輪重試的逾時
            var info = JsonUtility.FromJson<RemarkUserGetInfo>(data.ToString());
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Singleton<UserEditorHandler>.Inst.SetUserRemark(info);
                RemarkEvent.Trigger(RemarkEventType.RemarkUserGet);
                switch (info.s)
                {
                    case ContextFavorites:
                        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterList);
                        break;
                    case ContextSkinFavorites:
                        // The skin comes from the cached entry that matches the current fight
                        // character. If CharacterListInfo is null, neither fallback runs and the
                        // raw fight ID is sent with skin 0.
                        int fightCharacterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;
                        int skinId = 0;
                        if (Singleton<CacheData>.Inst.CharacterListInfo != null)
                        {
                            CharacterDataInfo foundCharacter =
                                Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x =>
                                    x.CharacterID == fightCharacterID);
                            if (foundCharacter != null)
                            {
                                skinId = foundCharacter.SkinID;
                            }
                            
                            // 若無有效的 CharacterID，fallback 到預設 ID
                            if (fightCharacterID == 0)
                            {
                                fightCharacterID = DefaultCharacterID;
                            }
                            // 若無有效的 SkinID，fallback 到預設 ID
                            if (skinId == 0)
                            {
                                skinId = DefaultSkinID;
                            }
                        }
                        
                        BackgroundEvent.Trigger(BackgroundEventType.SetCharacterSkin, fightCharacterID, skinId.ToString());
                        break;
                    // 重連來的：remark 就緒後再要顯示用角色清單
                    case ContextReconnect:
                        // Collects every CHARACTERS_ID in CharacterTable and requests character
                        // remarks for all of them in one call.
                        List<int> ids = new List<int>();
                        foreach (var character in Singleton<CharacterTable>.Inst.GetAllCharacters())
                        {
                            ids.Add(character.CHARACTERS_ID);
                        }

                        Singleton<ClientSend>.Inst.RemarkCharacterGet(ids);
                        break;
                }
            }
            // 讀取失敗：不可讓登入流程永遠停在轉圈。倒數重送數次；連續失敗才放行主線 + 埋點
            else if (Singleton<UserEditorHandler>.Inst.HasLoadedRemarkFromServer)
            {
                // 非首次載入失敗：沿用已載入資料
                Debug.LogWarning($"[RemarkUserGet] remark 讀取失敗，沿用已載入資料 e={info.e} err={info.ErrString}");
            }
            else if (Singleton<UserEditorHandler>.Inst.FirstLoadRetryCount
                     < FirstLoadMaxRetry)
            {
                // The count is raised before logging, so the log shows the resend being sent, 1
                // and then 2. The login attempt serial is captured now, so RetryGetAsync can
                // compare it after its delays.
                Singleton<UserEditorHandler>.Inst.IncrementFirstLoadRetry();
                Debug.LogWarning($"[RemarkUserGet] remark 讀取失敗，第 {Singleton<UserEditorHandler>.Inst.FirstLoadRetryCount} 次重送 e={info.e} err={info.ErrString}");
                RetryGetAsync(info.s, Singleton<CacheData>.Inst.LoginAttemptSerial).Forget();
                // Returning here holds back the Remark login event. The reply to the resend raises
                // it later, unless the watchdog calls FailLoginPacket first.
                return;
            }
            else
            {
                // 推導主角：取角色列表第一隻
                if (Singleton<CacheData>.Inst.CharacterListInfo != null)
                {
                    // Only the first cached character becomes the fight character. An empty or
                    // missing list leaves the fight character as it was.
                    List<CharacterDataInfo> nList = Singleton<CacheData>.Inst.CharacterListInfo.Characters;
                    if (nList != null && nList.Count > 0)
                    {
                        Singleton<UserEditorHandler>.Inst.SetFightCharacterID(nList[0].CharacterID);
                    }
                }

                // Without server remark data the account is handled like a fresh one: analytics
                // gets the uninitialized tutorial status, the cached status is set to initialized,
                // and an account-created event is logged.
                TutorialAnalytics.OnRemarkTutorialStatusLoaded(TutorialStatusUninitialized);
                Singleton<CacheData>.Inst.SetTutorialStatus(TutorialStatusInitialized);
                AnalyticsAccountTracker.LogAccountCreated();
            }
            // 登入主線放行：成功 / 沿用資料 / 重送用盡皆到達
            Login.CanvasLoginEvent.Trigger(Login.CanvasLoginEventType.Remark);
        }

        // 延遲後先查實況：仍在 Login 且連線已斷則直接失敗；否則重送，仍在 Login 才起回應逾時看門狗
        private async UniTaskVoid RetryGetAsync(string context, int loginAttempt)
        {
            await UniTask.Delay(FirstLoadRetryDelayMs, true);
            if (loginAttempt != Singleton<CacheData>.Inst.LoginAttemptSerial)
                return;  // 期間重登 → 是上一輪殘留，絕不誤導向登入錯誤
            // The state is read once after the delay and reused, so the disconnect check, the send
            // and the watchdog decision all see the same state.
            bool stillLogging = Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.Login;
            if (stillLogging && !MonoSingleton<WebSocketService>.Inst.IsOpen)
            {
                FailLoginPacket();  // 明確斷線直接失敗
                return;
            }
            Singleton<ClientSend>.Inst.RemarkUserGet(context);
            if (!stillLogging)  // 重送期間已推進/出登 → 不再武裝看門狗
                return;
            // The pre-increment claims a fresh value and also cancels any older watchdog that is
            // still waiting.
            int waitSerial = ++_retryWaitSerial;  // 自己這輪的回應視窗
            await UniTask.Delay(FirstLoadResponseTimeoutMs, true);
            // All three checks must still match for the timeout to count. For example, if the
            // reply arrives at 3 s, Process bumps _retryWaitSerial, the values differ at 5 s and
            // the method returns.
            if (waitSerial != _retryWaitSerial
                || loginAttempt != Singleton<CacheData>.Inst.LoginAttemptSerial
                || Singleton<CacheData>.Inst.NowState != BaseService.BaseServiceState.Login)
                return;  // 這輪回應已到或使用者已推進/出登
            FailLoginPacket();
        }

        /// <summary>
        /// Hides the auth loading canvas and closes the socket, then raises LoginPacketFail, so the
        /// login page handles the failure with the connection already closed.
        /// </summary>
        private void FailLoginPacket()
        {
            Debug.LogWarning("[RemarkUserGet] 登入頁重送 remark 失敗（未連線或逾時），回登入頁");
            AuthLoadingEvent.Trigger(AuthLoadingEventType.LoginHideCanvas);
            MonoSingleton<WebSocketService>.Inst.CloseWebsocket();
            Login.CanvasLoginEvent.Trigger(Login.CanvasLoginEventType.LoginPacketFail);
        }
    }

    [System.Serializable]
    public class RemarkUserGetInfo
    {
        /// <summary>
        /// e is the error code, and success needs it to be 0 with an empty ErrString. s is the
        /// context that comes back from the request.
        /// </summary>
        public int e;
        public string s = "";
        public string Remark;
        public string ErrString = "";
    }

    public class RemarkUserSetComment:IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<RemarkUserSetInfo>(data.ToString());
            Singleton<UserEditorHandler>.Inst.OnRemarkSetAck();  // 成敗都先回報寫入確認
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // Re-reading with the returned context lets RemarkUserGetComment run the matching
                // refresh. For example, s "Favorites" ends in a character-list reload.
                Singleton<ClientSend>.Inst.RemarkUserGet(info.s);
            }
        }
    }

    [System.Serializable]
    public class RemarkUserSetInfo
    {
        public int e;
        public string s;
        public string ErrString = "";
    }
}
