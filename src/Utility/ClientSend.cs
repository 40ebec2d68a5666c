/*
 * Turns client requests into outgoing packets. Each public method names a route pair through
 * PacketBuilder.Create, attaches its arguments as named fields, and may tag the request with a
 * source string through WithSource. It then hands the packet off with Send, or with Build plus
 * PacketHandler.Inst.C2S_Server when the packet may be routed elsewhere first. State that outlasts
 * a call lives in CacheData.Inst and TutorialData.Inst: room flags set on entering the gacha,
 * store and club rooms are read by the matching quit methods, and a stored deadline throttles card
 * redeem queries. Matchmaking methods build their packet inside a lambda given to
 * MatchRetry.SendAndTrack and report to AnalyticsBattleTracker, and the match cancel methods call
 * MatchRetry.Cancel first. In-battle card and skill actions check TutorialData.Inst.IsTutorial
 * and, when it is set, pass their packet to the tutorial simulation instead of the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppleAuth.Enums;
using AppleAuth.Interfaces;
using Firebase;
using Firebase.Analytics;
using Firebase.Crashlytics;
using Firebase.Extensions;
using Firebase.Messaging;
using Lobby;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using Utility;
using Utility.Singleton;
using Newtonsoft.Json;



namespace Utility
{
    /// <summary>
    /// Each method builds a new packet on every call, so fields from one request never carry into
    /// the next. The class's only data of its own are the constants below.
    /// </summary>
    public class ClientSend : Singleton<ClientSend>
    {
        /// <summary>
        /// Source tags for the two room-observe requests. Both rooms are entered through the same
        /// room/obs route with the same table, so this tag and the room ID are what TryGetMallTab
        /// reads back to tell the replies apart.
        /// </summary>
        private const string ObsSourceGacha = "mallGacha";
        private const string ObsSourceStore = "mallStore";
        /// <summary>
        /// Length of the throttle window in StoreuserCardredeem. It is measured on
        /// UnityEngine.Time.realtimeSinceStartup, which keeps running when game time is paused or
        /// scaled.
        /// </summary>
        private const float CardRedeemResponseWindowSec = 5f;
        /// <summary>
        /// Largest number of IDs per packet in FightingRecordRead; longer lists are split into
        /// several packets.
        /// </summary>
        private const int FightingRecordReadBatchSize = 100;
        /// <summary>
        /// Sent as RoomID by GachaRoomObs and StoreRoomObs, and compared against reply room IDs in
        /// TryGetMallTab.
        /// </summary>
        private const int GachaRoomID = 41000;
        private const int StoreRoomID = 41200;
        /// <summary>
        /// Table ID shared by both mall room-observe requests; the club room sends a real club
        /// table ID instead.
        /// </summary>
        private const int ObsTableID = -6;
        /// <summary>
        /// Room ID used by ClubRoomObs, which pairs it with the club's own table ID.
        /// </summary>
        private const int ClubRoomID = 42000;
        /// <summary>
        /// Sent as Limit by the character list and skill list requests, and by the skin and card
        /// lists when a character ID is given.
        /// </summary>
        private const int CharacterListLimit = 100;
        /// <summary>
        /// Default PrizeType for StoreuserCardredeem.
        /// </summary>
        private const string CardTypeWeekly = "WeeklyCard";

        #region Tool
        /// <summary>
        /// Forwards the optional key through WithSource, as most methods here do, so the request
        /// carries a caller-chosen source tag; TryGetMallTab shows such a tag being read back from
        /// a reply.
        /// </summary>
        public void BindingList(string key = "")
        {
            var p = PacketBuilder.Create("binding", "list");
            p.WithSource(key);
            p.Send();
        }
        /// <summary>
        /// Forwards every field of an Apple sign-in result as given, including the IPersonName
        /// object and the scope array; how these non-string values are serialised is up to
        /// PacketBuilder.Add. Ends with Send(false), like the other binding calls that carry
        /// tokens, passwords or codes, whereas BindingList and BindingEmail call Send() with no
        /// argument.
        /// </summary>
        public void BindingApple(string identityToken, RealUserStatus realUserStatus, string state, string user, IPersonName fullName, string email, string[] authorizedScopes, string authorizationCode, string key = "")
        {
            var p = PacketBuilder.Create("binding", "apple");
            p.WithSource(key);
            p.Add("IdentityToken", identityToken);
            p.Add("RealUserStatus", realUserStatus);
            p.Add("State", state);
            p.Add("User", user);
            p.Add("FullName", fullName);
            p.Add("Email", email);
            p.Add("AuthorizedScopes", authorizedScopes);
            p.Add("AuthorizationCode", authorizationCode);
            p.Send(false);
        }
        /// <summary>
        /// Sends only the address; the password and verification code go in a separate request,
        /// BindingEmailVerify.
        /// </summary>
        public void BindingEmail(string emailAccount, string key = "")
        {
            var p = PacketBuilder.Create("binding", "email");
            p.WithSource(key);
            p.Add("EmailAccount", emailAccount);
            p.Send();
        }
        public void BindingEmailVerify(string emailAccount, string password, string verifyCode, string key = "")
        {
            var p = PacketBuilder.Create("binding", "emailverify");
            p.WithSource(key);
            p.Add("EmailAccount", emailAccount);
            p.Add("Password", password);
            p.Add("VerifyCode", verifyCode);
            p.Send(false);
        }
        /// <summary>
        /// Old and new password travel in the same request, next to the account they belong to.
        /// </summary>
        public void BindingEmailPassword(string emailAccount, string oldPassword, string newPassword, string key = "")
        {
            var p = PacketBuilder.Create("binding", "emailpassword");
            p.WithSource(key);
            p.Add("EmailAccount", emailAccount);
            p.Add("OldPassword", oldPassword);
            p.Add("NewPassword", newPassword);
            p.Send(false);
        }
        /// <summary>
        /// All seven Facebook token fields are strings, including ExpirationTime and LastRefresh,
        /// so the caller must format those values before passing them.
        /// </summary>
        public void BindingFacebook(string userId, string tokenString, string expirationTime, string graphDomain, string lastRefresh, string permissions, string appSecretProof, string key = "")
        {
            var p = PacketBuilder.Create("binding", "fb");
            p.WithSource(key);
            p.Add("UserId", userId);
            p.Add("TokenString", tokenString);
            p.Add("ExpirationTime", expirationTime);
            p.Add("GraphDomain", graphDomain);
            p.Add("LastRefresh", lastRefresh);
            p.Add("Permissions", permissions);
            p.Add("AppSecretProof", appSecretProof);
            p.Send(false);
        }

        /// <summary>
        /// Forwards the Google ID token together with the account's profile fields under the gmail
        /// binding action.
        /// </summary>
        public void BindingGoogle(string userId, string idToken, string email, string displayName, string familyName, string givenName, string imageUrl, string key = "")
        {
            var p = PacketBuilder.Create("binding", "gmail");
            p.WithSource(key);
            p.Add("UserId", userId);
            p.Add("IdToken", idToken);
            p.Add("Email", email);
            p.Add("DisplayName", displayName);
            p.Add("FamilyName", familyName);
            p.Add("GivenName", givenName);
            p.Add("ImageUrl", imageUrl);
            p.Send(false);
        }

        /// <summary>
        /// The Discord binding carries only the state value, whereas the other providers send token
        /// or credential fields.
        /// </summary>
        public void BindingDiscord(string state, string key = "")
        {
            var p = PacketBuilder.Create("binding", "discord");
            p.WithSource(key);
            p.Add("State", state);
            p.Send(false);
        }
        /// <summary>
        /// Sends the CharacterSkillLevelUpItem list as the UpLv array for one character. IsUpMax is
        /// always included and is false unless the caller asks for max.
        /// </summary>
        public void CharacterSkillLevelUp(int characterID, List<CharacterSkillLevelUpItem> skillIDs, bool max = false, string key = "")
        {
            var p = PacketBuilder.Create("skill", "uplv");
            p.WithSource(key);
            p.Add("CharacterID", characterID);
            p.AddArray("UpLv", skillIDs);
            p.Add("IsUpMax", max);
            p.Send();
        }

        /// <summary>
        /// PrizeTypes chooses which collections are listed. Send's result is returned so the caller
        /// can tell whether the request was handed off.
        /// </summary>
        public bool GetCollectList(List<string> list, string key = "")
        {
            var p = PacketBuilder.Create("collect", "list");
            p.WithSource(key);
            p.AddArray("PrizeTypes", list);
            return p.Send();
        }

        /// <summary>
        /// Takes no key, so this request carries no source tag; the item list goes out as
        /// UseExpItems.
        /// </summary>
        public void CharacterExpItemUse(int characterID, List<int> list)
        {
            var p = PacketBuilder.Create("character", "expItemUse");
            p.Add("CharacterID", characterID);
            p.AddArray("UseExpItems", list);
            p.Send();
        }
        #endregion

        #region 獲得列表
        /// <summary>
        /// CharacterID is added only for a non-null string, while Limit is always sent.
        /// GetCharacterSkin and GetCharacterCard attach Limit only together with an ID. The ID is a
        /// string here but an int in the setter methods below.
        /// </summary>
        public void GetCharacterList(string characterID = null, string key = "")
        {
            var p = PacketBuilder.Create("character", "list");
            p.WithSource(key);
            if (characterID != null)
                p.Add("CharacterID", characterID);
            p.Add("Limit", CharacterListLimit);
            p.Send();
        }

        public void DefaultVersion()
        {
            var p = PacketBuilder.Create("character", "defaultVersion");
            p.Send();
        }
        
        /// <summary>
        /// The skin, victory pose and match effect setters each pair a character with one cosmetic
        /// ID and send no source tag. The victory pose ID is a string; the other two are ints.
        /// </summary>
        public void SetCharacterSkin(int characterID, int skinID)
        {
            var p = PacketBuilder.Create("skin", "set");
            p.Add("CharacterID", characterID);
            p.Add("SkinID", skinID);
            p.Send();
        }

        public void SetVictoryPose(int characterID, string victoryPoseID)
        {
            var p = PacketBuilder.Create("victoryPose", "set");
            p.Add("CharacterID", characterID);
            p.Add("VictoryPoseID", victoryPoseID);
            p.Send();
        }

        public void SetMatchEffect(int characterID, int matchEffectID)
        {
            var p = PacketBuilder.Create("matchEffect", "set");
            p.Add("CharacterID", characterID);
            p.Add("MatchEffectID", matchEffectID);
            p.Send();
        }

        /// <summary>
        /// Returns Send's result, so a caller can react when the request was not handed off.
        /// </summary>
        public bool SetTitle(int titleID, string key = "")
        {
            var p = PacketBuilder.Create("title", "set");
            p.WithSource(key);
            p.Add("TitleID", titleID);
            return p.Send();
        }

        /// <summary>
        /// CharacterIDs lets one request cover several characters, with Limit fixed at
        /// CharacterListLimit.
        /// </summary>
        public void GetCharacterSkill(List<int> list, string key = "")
        {
            var p = PacketBuilder.Create("skill", "list");
            p.WithSource(key);
            p.AddArray("CharacterIDs", list);
            p.Add("Limit", CharacterListLimit);
            p.Send();
        }

        /// <summary>
        /// Without an ID, neither CharacterID nor Limit is added, and the request goes out with
        /// only its source tag.
        /// </summary>
        public void GetCharacterSkin(string id = null, string key = "")
        {
            var p = PacketBuilder.Create("skin", "list");
            p.WithSource(key);
            if (id != null)
            {
                p.Add("CharacterID", id);
                p.Add("Limit", CharacterListLimit);
            }
            p.Send();
        }

        public void SetCharacterCard(int characterID, int cardID)
        {
            var p = PacketBuilder.Create("card", "set");
            p.Add("CharacterID", characterID);
            p.Add("CardID", cardID);
            p.Send();
        }

        /// <summary>
        /// Same shape as GetCharacterSkin, on the card route.
        /// </summary>
        public void GetCharacterCard(string id = null, string key = "")
        {
            var p = PacketBuilder.Create("card", "list");
            p.WithSource(key);
            if (id != null)
            {
                p.Add("CharacterID", id);
                p.Add("Limit", CharacterListLimit);
            }
            p.Send();
        }
        #endregion

        #region 故事(settle)
        /// <summary>
        /// Reports a finished character chapter together with the scene IDs passed in;
        /// ChapterMainDone is the main-story counterpart.
        /// </summary>
        public void ChapterCharacterDone(string chapterCharacterKey, List<int> sceneIDs, string key = "")
        {
            var p = PacketBuilder.Create("chapter", "characterDone");
            p.WithSource(key);
            p.Add("ChapterCharacterKey", chapterCharacterKey);
            p.AddArray("ChapterSceneIDs", sceneIDs);
            p.Send();
        }

        /// <summary>
        /// Both chapter list requests accept several keys at once and send them as an array.
        /// </summary>
        public void ChapterCharacterList(List<string> chapterCharacterKey, string key = "")
        {
            var p = PacketBuilder.Create("chapter", "characterList");
            p.WithSource(key);
            p.AddArray("ChapterCharacterKeys", chapterCharacterKey);
            p.Send();
        }

        public void ChapterMainList(List<string> chapterMainKey, string key = "")
        {
            var p = PacketBuilder.Create("chapter", "mainList");
            p.WithSource(key);
            p.AddArray("ChapterMainKeys", chapterMainKey);
            p.Send();
        }

        /// <summary>
        /// The value passed as chapterCharacterKey is sent under the ChapterMainKey field.
        /// </summary>
        public void ChapterMainDone(string chapterCharacterKey, List<int> sceneIDs, string key = "")
        {
            var p = PacketBuilder.Create("chapter", "mainDone");
            p.WithSource(key);
            p.Add("ChapterMainKey", chapterCharacterKey);
            p.AddArray("ChapterSceneIDs", sceneIDs);
            p.Send();
        }
        #endregion

        #region 抽卡
        /// <summary>
        /// 由 obs 回包反查 Mall 分頁。只吃 roomID（41000=抽卡/41200=Store）
        /// 或 caller source（mallGacha/mallStore）。
        /// </summary>
        public static bool TryGetMallTab(long roomID, string source, out MallTab tab)
        {
            // The gacha test runs first, so a reply that matches it wins even when the other value
            // points at the store; for example, roomID 41200 with source mallGacha gives Library.
            // Otherwise roomID 41200 or source mallStore gives Store. Anything else, such as
            // roomID 42000 with no matching source, falls through to false.
            if (roomID == GachaRoomID || source == ObsSourceGacha)
            {
                tab = MallTab.Library;
                return true;
            }
            if (roomID == StoreRoomID || source == ObsSourceStore)
            {
                tab = MallTab.Store;
                return true;
            }
            // C# requires the out value to be set even when nothing matches, so it is set to Store
            // here; callers must check the returned bool rather than the tab.
            tab = MallTab.Store;
            return false;
        }

        #region GachaUser 卡池
        /// <summary>
        /// 進抽卡房。<paramref name="navigate"/>=false 時不自動跳 UI。
        /// </summary>
        public void GachaRoomObs(bool navigate = true)
        {
            // Both flags are written before the packet is built and are not changed by what Send
            // returns. InGachaRoom is the flag GachaUserQuit checks, and PendingGachaEnter keeps
            // the navigate choice for later use.
            CacheData.Inst.PendingGachaEnter = navigate;
            CacheData.Inst.InGachaRoom = true;
            // The gacha and store rooms share this route and TableID; only RoomID and the
            // mallGacha source tag set this request apart.
            PacketBuilder.Create("room", "obs")
                .WithSource(ObsSourceGacha)
                .Add("RoomID", GachaRoomID)
                .Add("TableID", ObsTableID)
                .Send();
        }

        /// <summary>
        /// Raises the blocking overlay before sending and lowers it here only when Send reports the
        /// packet was not accepted. After an accepted send, this method leaves the overlay up.
        /// GachaPoolUserExchangeUse and StoreuserCheckout follow the same pattern.
        /// </summary>
        public void GachaUserSpin(int poolID, long count, long ticketUse, long coinUse)
        {
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            var accepted = PacketBuilder.Create("gachapooluser", "spin")
                .Add("PoolID", poolID)
                .Add("SpinCount", count)
                .Add("TicketUse", ticketUse)
                .Add("CoinUse", coinUse)
                .Send();
            if (!accepted)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
        }

        /// <summary>
        /// Client->前端：抽卡室：退出抽卡室
        /// 僅當我們曾送過 GachaRoomObs 時才退出。
        /// </summary>
        public void GachaUserQuit()
        {
            // The flag is cleared before sending, so a second call does nothing even if this send
            // did not go through.
            if (!CacheData.Inst.InGachaRoom) return;
            CacheData.Inst.InGachaRoom = false;
            PacketBuilder.Create("gachapooluser", "quit").Send();
        }

        /// <summary>
        /// Client->backend：抽卡室：拿取抽卡紀錄 
        /// </summary>
        public void GachaUserRecord() => PacketBuilder.Create("gachapooluser", "record").Send();

        /// <summary>
        /// Client->前端：抽卡兌換店：進入     
        /// </summary>
        public void GachaPoolUserExchangeOpen() => PacketBuilder.Create("gachapooluser", "exchangeopen").Send();

        /// <summary>
        /// Client->前端：抽卡兌換店：拿取兌換列表
        /// </summary>
        public void GachaPoolUserExchangeList() => PacketBuilder.Create("gachapooluser", "exchangelist").WithSource("ClientCall").Send();

        /// <summary>
        /// Client->前端：抽卡室：兌換物品
        /// </summary>
        public void GachaPoolUserExchangeUse(int exchangeID, long resetTime, int useCount)
        {
            // Uses the same overlay handling as GachaUserSpin: shown first, lowered only on a
            // rejected send. ResetTime and UseCount are forwarded as given.
            BlockEvent.Trigger(BlockEventType.ShowBlock);
            var accepted = PacketBuilder.Create("gachapooluser", "exchangeuse")
                .Add("ExchangeID", exchangeID)
                .Add("ResetTime", resetTime)
                .Add("UseCount", useCount)
                .Send();
            if (!accepted)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
        }

        /// <summary>
        /// Client->前端：抽卡購買店：離開抽卡購買店
        /// </summary>
        public void GachaPoolUserExchangeClose() => PacketBuilder.Create("gachapooluser", "exchangeclose").Send();
        #endregion

        #region DrawUser 抽卡
        /// <summary>
        /// The draw route is separate from the gachapooluser spin above; DrawCard sends its pool ID
        /// and count with no overlay and returns no result.
        /// </summary>
        public void DrawCardPoolType() => PacketBuilder.Create("draw", "cardPoolType").Send();

        public void DrawCard(int poolID, int count) => PacketBuilder.Create("draw", "card")
            .Add("CardPoolID", poolID)
            .Add("Count", count)
            .Send();
        #endregion
        #endregion

        #region 序號兌換(SerialNumber)
        /// <summary>
        /// The code string is sent exactly as given under Code.
        /// </summary>
        public void SerialRedeem(string code, string key = "")
        {
            var p = PacketBuilder.Create("serial", "redeem");
            p.WithSource(key);
            p.Add("Code", code);
            p.Send();
        }
        #endregion

        #region 積分商店
        /// <summary>
        /// Client->前端：進入積分商店房間(obs)
        /// </summary>
        public void StoreRoomObs(bool navigate = true)
        {
            // Mirrors GachaRoomObs. The store flags are set first, so StoreUserQuit will send its
            // quit once this has been called, and the request goes out with StoreRoomID and the
            // mallStore tag.
            CacheData.Inst.PendingStoreEnter = navigate;
            CacheData.Inst.InStoreRoom = true;
            PacketBuilder.Create("room", "obs")
                .WithSource(ObsSourceStore)
                .Add("RoomID", StoreRoomID)
                .Add("TableID", ObsTableID)
                .Send();
        }

        /// <summary>
        /// Client->前端：退出積分商店房間
        /// 僅當目前在房間中才送（與 GachaUserQuit 一致）。
        /// </summary>
        public void StoreUserQuit()
        {
            // As in GachaUserQuit, the flag is cleared before the send, so repeated calls send at
            // most one quit.
            if (!CacheData.Inst.InStoreRoom) return;
            CacheData.Inst.InStoreRoom = false;
            PacketBuilder.Create("storeuser", "quit").Send();
        }

        /// <summary>
        /// Client->前端：查詢每週禮包/月卡狀態
        /// </summary>
        public void StoreuserCardredeem(string key = "", string cardType = CardTypeWeekly)
        {
            // 5 秒內防止重複發送
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Example: a call at 10.0 s sets the deadline to 15.0 s, a call at 12.3 s returns here
            // with nothing sent, and a call at exactly 15.0 s passes because the comparison is
            // strict. The deadline is shared by every caller whatever key or cardType they pass,
            // so a query for a different card type inside the window is dropped too.
            if (now < CacheData.Inst.CardRedeemDeadline)
            {
                return;
            }
            // The deadline moves forward before Send runs, so a send that fails still keeps the
            // next five seconds closed.
            CacheData.Inst.CardRedeemDeadline = now + CardRedeemResponseWindowSec;
            var p = PacketBuilder.Create("storeuser", "cardredeem");
            p.WithSource(key);
            p.Add("PrizeType", cardType);
            p.Send();
        }

        /// <summary>
        /// Client->前端：選取商品
        /// </summary>
        public void StoreuserSelect(int storeID, int amount, string thirdPartyProvider = "", string key = "", long resetTime = 0)
        {
            // ThirdPartyProvider defaults to an empty string and ResetTime to 0; both are sent in
            // every case.
            var p = PacketBuilder.Create("storeuser", "select");
            p.WithSource(key);
            p.Add("ThirdPartyProvider", thirdPartyProvider);
            p.Add("StoreID", storeID);
            p.Add("Amount", amount);
            p.Add("ResetTime", resetTime);
            p.Send();
        }

        /// <summary>
        /// Client->前端：storecheckout，回傳是否成功送出封包。
        /// </summary>
        public bool StoreuserCheckout(string thirdPartyProvider = "", string token = "", string key = "", bool checkout = true, string transactionId = "", bool showBlock = true)
        {
            // With showBlock false the overlay is neither raised nor lowered by this method, so a
            // caller can send a checkout without it.
            if (showBlock)
            {
                BlockEvent.Trigger(BlockEventType.ShowBlock);
            }
            // Checkout defaults to true and is sent together with the third-party provider, token
            // and transaction ID.
            bool ok = PacketBuilder.Create("storeuser", "checkout")
                .WithSource(key)
                .Add("Checkout", checkout)
                .Add("ThirdPartyProvider", thirdPartyProvider)
                .Add("ThirdPartyToken", token)
                .Add("TransactionID", transactionId)
                .Send();
            // The overlay is lowered only on failure, and only if this call raised it; after an
            // accepted checkout it stays up.
            if (!ok && showBlock)
            {
                BlockEvent.Trigger(BlockEventType.HideBlock);
            }
            return ok;
        }

        #endregion

        #region 道具商店
        /// <summary>
        /// Asks for the purchase list of one location; no source tag is attached.
        /// </summary>
        public void StorePurchaselist(string location)
        {
            var p = PacketBuilder.Create("store", "purchaselist");
            p.Add("PurchaseLocation", location);
            p.Send();
        }

        /// <summary>
        /// Buys a skin by its store entry ID, on the skin route rather than the store route.
        /// </summary>
        public void StoreSkinBuy(int storeId, string key = "")
        {
            var p = PacketBuilder.Create("skin", "buy");
            p.WithSource(key);
            p.Add("StoreID", storeId);
            p.Send();
        }

        /// <summary>
        /// Sends StoreID, Amount and ThirdPartyProvider. StorePurchase sends StoreID and Amount
        /// again, together with the order ID, third-party token and transaction ID.
        /// </summary>
        public void StorePurchaseSelect(int storeId, int amount, string thirdPartyProvider = "", string key = "")
        {
            var p = PacketBuilder.Create("store", "purchaseselect");
            p.WithSource(key);
            p.Add("StoreID", storeId);
            p.Add("Amount", amount);
            p.Add("ThirdPartyProvider", thirdPartyProvider);
            p.Send();
        }

        public void StorePurchase(int storeId, int amount, string orderId = "", string token = "", string key = "", string transactionId = "")
        {
            var p = PacketBuilder.Create("store", "purchase");
            p.WithSource(key);
            p.Add("StoreID", storeId);
            p.Add("Amount", amount);
            p.Add("OrderID", orderId);
            p.Add("ThirdPartyToken", token);
            p.Add("TransactionID", transactionId);
            p.Send();
        }

        /// <summary>
        /// 查詢「未完成入庫」的 IAP 單
        /// </summary>
        public void StorePendingList(string key = "")
        {
            // Takes no filter; only the source tag is attached.
            var p = PacketBuilder.Create("store", "pendingList");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// 補正單筆未入庫 IAP。
        /// </summary>
        public void StorePendingCheckout(string thirdPartyProvider, string productCode, string token, string key = "", string transactionId = "", long storeId = 0L)
        {
            // StoreID is attached only for positive IDs. With the default 0L, ProductCode, the
            // token and the transaction ID are the only item data in the request.
            var p = PacketBuilder.Create("store", "pendingCheckout");
            p.WithSource(key);
            p.Add("ThirdPartyProvider", thirdPartyProvider);
            p.Add("ProductCode", productCode);
            p.Add("ThirdPartyToken", token);
            p.Add("TransactionID", transactionId);
            p.AddIf(storeId > 0L, "StoreID", storeId);
            p.Send();
        }

        /// <summary>
        /// 拿取新手金流的列表
        /// </summary>
        public void StoreNewbieGiftList()
        {
            var p = PacketBuilder.Create("storeNewbie", "giftList");
            p.Send();
        }

        /// <summary>
        /// 購買新手金流
        /// </summary>
        public void StoreNewbieGiftBuy(int storeId, int amount, string thirdPartyProvider = "")
        {
            var p = PacketBuilder.Create("storeNewbie", "giftBuy");
            p.Add("StoreID", storeId);
            p.Add("ThirdPartyProvider", thirdPartyProvider);
            p.Send();
        }
        #endregion

        #region 戰鬥
        public void FightingDailyList(string key = "")
        {
            var p = PacketBuilder.Create("fighting", "dailyList");
            p.WithSource(key);
            p.Send();
        }

        public void CardGameList() => PacketBuilder.Create("cardgame", "list").Send();
        #endregion

        #region 信件
        /// <summary>
        /// Takes only a source key. The read, award and delete requests below each send a list of
        /// IDs as MailIDs, so one packet covers several mails; MailRecordDetail takes a single ID.
        /// </summary>
        public void MailList(string key = "")
        {
            var p = PacketBuilder.Create("mail", "list");
            p.WithSource(key);
            p.Send();
        }
        public void MailRead(List<int> ids) => PacketBuilder.Create("mail", "read").AddArray("MailIDs", ids).Send();
        public void MailAwardGet(List<int> ids) => PacketBuilder.Create("mail", "awardget").AddArray("MailIDs", ids).Send();
        public void MailDelete(List<int> ids) => PacketBuilder.Create("mail", "delete").AddArray("MailIDs", ids).Send();
        public void MailRecord() => PacketBuilder.Create("mail", "getrecord").Send();
        public void MailRecordDetail(int id) => PacketBuilder.Create("mail", "getrecorddetail").Add("MailID", id).Send();
        #endregion

        #region 碎片
        /// <summary>
        /// Both parameters are optional; the fragment list defaults to null and is passed to
        /// AddArray as given.
        /// </summary>
        public void SkilletherSkillfragment(string key = "", List<EtherSkillfragment> skillfragments = null)
        {
            var p = PacketBuilder.Create("skillether", "skillfragment");
            p.WithSource(key);
            p.AddArray("SkillFragmentlist", skillfragments);
            p.Send();
        }

        /// <summary>
        /// Every argument defaults to zero. Like the other exchange requests, it forwards
        /// ExchangeID, ResetTime and UseCount.
        /// </summary>
        public void SkilletherExchangeskill(string key = "", int exchangeID = 0, long resetTime = 0, int useCount = 0)
        {
            var p = PacketBuilder.Create("skillether", "exchangeskill");
            p.WithSource(key);
            p.Add("ExchangeID", exchangeID);
            p.Add("ResetTime", resetTime);
            p.Add("UseCount", useCount);
            p.Send();
        }

        public void SkilletherExchangelist(string key = "")
        {
            var p = PacketBuilder.Create("skillether", "exchangelist");
            p.WithSource(key);
            p.Send();
        }
        #endregion

        #region 月卡

        public void PassticketInfo(string key = "")
        {
            var p = PacketBuilder.Create("passticket", "info");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Redeems the listed items of one pass ticket. PassticketRedeemAll uses the same
        /// passticket/redeem route with a different payload shape.
        /// </summary>
        public void PassticketRedeem(int passTicketID = 0, List<RedemptionItems> redemptionItems = null)
        {
            var p = PacketBuilder.Create("passticket", "redeem");
            p.Add("PassTicketID", passTicketID);
            p.AddArray("RedemptionItems", redemptionItems);
            p.Send();
        }

        public void PassticketRedeemAll(int passTicketID = 0, RedemptionItemsList freeItems = null, RedemptionItemsList buyItems = null)
        {
            var p = PacketBuilder.Create("passticket", "redeem");
            p.Add("PassTicketID", passTicketID);
            // Each side is sent only when given, wrapped as an object whose single Levels field
            // holds the levels array, so the shape is FreeItems = { Levels: [...] }. Passing only
            // buyItems sends BuyItems alone.
            if (freeItems != null)
            {
                JObject freeObj = new JObject();
                freeObj["Levels"] = JArray.FromObject(freeItems.Levels);
                p.Add("FreeItems", freeObj);
            }
            if (buyItems != null)
            {
                JObject buyObj = new JObject();
                buyObj["Levels"] = JArray.FromObject(buyItems.Levels);
                p.Add("BuyItems", buyObj);
            }
            p.Send();
        }

        /// <summary>
        /// 月卡購買經驗（有 amount 才帶入）
        /// </summary>
        public void PassTicketBuyExp(int passTicketID, int? amount = null)
        {
            // Amount is added only when the nullable has a value; an Amount of 0 still counts as a
            // value and is sent.
            var p = PacketBuilder.Create("passticket", "buyexp");
            p.Add("PassTicketID", passTicketID);
            p.AddIf(amount.HasValue, "Amount", amount);
            p.Send();
        }

        #endregion

        #region 雷德
        public void SeasonactivityInfo(string key = "")
        {
            var p = PacketBuilder.Create("seasonactivity", "info");
            p.WithSource(key);
            p.Send();
        }

        public void SeasonactivityMissionList(int eventID)
        {
            var p = PacketBuilder.Create("seasonactivity", "missionlist");
            // The season activity requests use the ID or key they act on as their source tag, here
            // the event ID as a decimal string; event 12 is tagged "12".
            p.WithSource(eventID.ToString());
            p.Add("EventID", eventID);
            p.Send();
        }

        public void SeasonactivityMilestoneInfo(int eventID)
        {
            var p = PacketBuilder.Create("seasonactivity", "milestoneinfo");
            p.WithSource(eventID.ToString());
            p.Add("EventID", eventID);
            p.Send();
        }

        public void SeasonactivityMissionRewardget(int missionID)
        {
            var p = PacketBuilder.Create("seasonactivity", "missionrewardget");
            p.WithSource(missionID.ToString());
            p.Add("MissionID", missionID);
            p.Send();
        }

        public void SeasonactivityStoryList() => PacketBuilder.Create("seasonactivity", "storylist").Send();

        public void SeasonactivityStoryRead(string storyKey)
        {
            var p = PacketBuilder.Create("seasonactivity", "storyread");
            p.WithSource(storyKey);
            p.Add("StoryKey", storyKey);
            p.Send();
        }

        /// <summary>
        /// The source tag is the level ID, not the event ID. A null ReuseStartID is sent as an
        /// empty string.
        /// </summary>
        public void SeasonactivityMinigameStart(int eventID, int levelID, string reuseStartID = "")
        {
            var p = PacketBuilder.Create("seasonactivity", "minigamestart");
            p.WithSource(levelID.ToString());
            p.Add("EventID", eventID);
            p.Add("LevelID", levelID);
            p.Add("ReuseStartID", reuseStartID ?? string.Empty);
            p.Send();
        }

        public void SeasonactivityMinigameList() => PacketBuilder.Create("seasonactivity", "minigamelist").Send();

        /// <summary>
        /// The start ID serves as both the source tag and the StartID field, and Star is sent
        /// alongside it.
        /// </summary>
        public void SeasonactivityMinigameFinish(string startID, int star)
        {
            var p = PacketBuilder.Create("seasonactivity", "minigamefinish");
            p.WithSource(startID);
            p.Add("StartID", startID);
            p.Add("Star", star);
            p.Send();
        }

        public void SeasonactivityMinigameRewardGet(string startID)
        {
            var p = PacketBuilder.Create("seasonactivity", "minigamerewardget");
            p.WithSource(startID);
            p.Add("StartID", startID);
            p.Send();
        }

        /// <summary>
        /// The relay and team-vs requests send only the event ID, with no source tag.
        /// </summary>
        public void SeasonactivityRelayinfo(int eventID) => PacketBuilder.Create("seasonactivity", "relayinfo")
            .Add("EventID", eventID)
            .Send();

        public void SeasonactivityTeamvsinfo(int eventID) => PacketBuilder.Create("seasonactivity", "teamvsinfo")
            .Add("EventID", eventID)
            .Send();

        public void SeasonactivityTeamvsjoin(int eventID) => PacketBuilder.Create("seasonactivity", "teamvsjoin")
            .Add("EventID", eventID)
            .Send();
        #endregion

        #region 會員
        /// <summary>
        /// The key defaults to the literal text "key" rather than an empty string, so calls that
        /// give no key pass that text to WithSource; AccountUpLvPrizeRedeem does the same.
        /// </summary>
        public void AccountUpLv(string key = "key")
        {
            var p = PacketBuilder.Create("accountuplv", "prizelist");
            p.WithSource(key);
            p.Send();
        }

        public void AccountUpLvPrizeRedeem(string key = "key", List<int> lvs = null)
        {
            var p = PacketBuilder.Create("accountuplv", "prizeredeem");
            p.WithSource(key);
            p.AddArray("PrizeredeemLvs", lvs);
            p.Send();
        }
        #endregion

        #region 每日登入
        public void DailyBonus() => PacketBuilder.Create("daily", "bonus").Send();

        public void DailyRewardGet(int id) => PacketBuilder.Create("daily", "rewardget")
            .Add("RewardID", id)
            .Send();
        #endregion

        #region 成就
        public void AchievementList() => PacketBuilder.Create("achievement", "list").Send();

        /// <summary>
        /// AchievementType and AchievementID are sent together in one request.
        /// </summary>
        public void AchievementAwardGet(int type,int id) => PacketBuilder.Create("achievement", "awardGet")
            .Add("AchievementType", type)
            .Add("AchievementID", id)
            .Send();
        #endregion

        #region 活動
        public void ActivityList() => PacketBuilder.Create("activity", "list").Send();

        public void ActivityExchangelist(long activityID, string key = "")
        {
            var p = PacketBuilder.Create("activity", "exchangelist");
            p.WithSource(key);
            p.Add("ActivityID", activityID);
            p.Send();
        }

        /// <summary>
        /// All four IDs and counters are longs here, whereas the gacha and skill-ether exchange
        /// requests use ints for ExchangeID and UseCount.
        /// </summary>
        public void ActivityExchangeget(long activityID, long exchangeID, long resetTime, long useCount, string key = "")
        {
            var p = PacketBuilder.Create("activity", "exchangeget");
            p.WithSource(key);
            p.Add("ActivityID", activityID);
            p.Add("ExchangeID", exchangeID);
            p.Add("ResetTime", resetTime);
            p.Add("UseCount", useCount);
            p.Send();
        }
        #endregion
        #region 段位戰
        /// <summary>
        /// Saves the ranked-match selections on the user route. RoomGroupMatch sends its own
        /// Selects array with the match request.
        /// </summary>
        public void UserGroupMatchSet(string key = "key",List<SelectsInfo> selects = null)
        {
            var p = PacketBuilder.Create("user", "groupMatchSet");
            p.WithSource(key);
            p.AddArray("Selects", selects);
            p.Send();
        }
        #endregion

        #region 對戰
        /// <summary>
        /// Only sets the normal-match selection; no room request is made and MatchRetry is not
        /// involved.
        /// </summary>
        public void UserNormalMatchSet(int selectCharacterID, List<int> skill = null) => PacketBuilder.Create("user", "normalMatchSet")
            .Add("SelectCharacterID", selectCharacterID)
            .AddArray("SelectSkillIDs", skill)
            .Send();
        /// <summary>
        /// Pauses the mall room first, then gives the packet-building code to
        /// MatchRetry.SendAndTrack instead of sending directly, so the build and send happen
        /// whenever that call runs the lambda. Every argument has a default, including characterID
        /// = 1.
        /// </summary>
        public void RoomPVE(string key = "",string chapterMainKey ="", string chapterCharacterKey = "",int chapterSceneID =0,int characterID = 1, List<int> skillList = null)
        {
            MallRoom.PauseForMatch();
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "pVE");
                p.WithSource(key);
                p.Add("ChapterMainKey", chapterMainKey);
                p.Add("ChapterCharacterKey", chapterCharacterKey);
                p.Add("ChapterSceneID", chapterSceneID);
                p.Add("SelectCharacterID", characterID);
                p.AddArray("SelectSkillIDs", skillList);
                p.Send();
            });
        }

        /// <summary>
        /// Pauses the mall room but sends directly, without MatchRetry. AiID is nullable and is
        /// added whether or not it has a value.
        /// </summary>
        public void RoomMonsterTest(long monsterID, string luaName, long? aiID, int characterID, List<int> skillList)
        {
            MallRoom.PauseForMatch();
            var p = PacketBuilder.Create("room", "monsterTest");
            p.Add("MonsterID", monsterID);
            p.Add("LuaName", luaName);
            p.Add("AiID", aiID);
            p.Add("SelectCharacterID", characterID);
            p.AddArray("SelectSkillIDs", skillList);
            p.Send();
        }

        public void RobotMatch(string key = "normalMatch",int characterID = 1, List<int> skillList = null, bool isOpenFightTip = false)
        {
            MallRoom.PauseForMatch();
            // The match type is read from CacheData once, before the lambda, so every run of the
            // lambda sends that captured value.
            int matchType = CacheData.Inst.GetCardGameType();
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "normalMatch");
                p.WithSource(key);
                p.Add("SelectCharacterID", characterID);
                if (skillList != null)
                {
                    p.AddArray("SelectSkillIDs", skillList);
                }
                // IsBotTest = true is the only field that sets this apart from RoomNormalMatch,
                // which leaves the field out.
                p.Add("IsBotTest", true);
                p.Add("IsOpenFightTip", isOpenFightTip);
                p.Add("MatchType", matchType);
                p.Send();
            });
            // Recorded as a solo matchmaking start with the bot flag true; RoomNormalMatch records
            // the same mode with false.
            AnalyticsBattleTracker.OnMatchmakingStart("solo", true);
        }

        /// <summary>
        /// Skills are added only for a non-null list; IsOpenFightTip and MatchType are always sent.
        /// </summary>
        public void RoomNormalMatch(string key = "normalMatch", int characterID = 1, List<int> skillList = null, bool isOpenFightTip = false)
        {
            MallRoom.PauseForMatch();
            int matchType = CacheData.Inst.GetCardGameType();
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "normalMatch");
                p.WithSource(key);
                p.Add("SelectCharacterID", characterID);
                if (skillList != null)
                {
                    p.AddArray("SelectSkillIDs", skillList);
                }
                p.Add("IsOpenFightTip", isOpenFightTip);
                p.Add("MatchType", matchType);
                p.Send();
            });
            AnalyticsBattleTracker.OnMatchmakingStart("solo", false);
        }

        /// <summary>
        /// The group match sends IsBotTest explicitly as false, unlike the normal match, and sends
        /// Selects only when given.
        /// </summary>
        public void RoomGroupMatch(string key = "groupMatch", List<SelectsInfo> selects = null, bool isOpenFightTip = false)
        {
            MallRoom.PauseForMatch();
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "groupMatch");
                p.WithSource(key);
                p.Add("IsBotTest", false);
                if (selects != null)
                {
                    p.AddArray("Selects", selects);
                }
                p.Add("IsOpenFightTip", isOpenFightTip);
                p.Send();
            });
            AnalyticsBattleTracker.OnMatchmakingStart("group", false);
        }

        /// <summary>
        /// 段位戰機器人入口：以 IsBotTest=true 送出段位戰配對。
        /// 一般對戰仍走 <see cref="RoomNormalMatch"/>。
        /// </summary>
        public void RobotRoomGroupMatch(string key = "groupMatch", List<SelectsInfo> selects = null, bool isOpenFightTip = false)
        {
            // Identical to RoomGroupMatch except that IsBotTest is true and analytics records a
            // bot run.
            MallRoom.PauseForMatch();
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "groupMatch");
                p.WithSource(key);
                p.Add("IsBotTest", true);
                if (selects != null)
                {
                    p.AddArray("Selects", selects);
                }
                p.Add("IsOpenFightTip", isOpenFightTip);
                p.Send();
            });
            AnalyticsBattleTracker.OnMatchmakingStart("group", true);
        }

        /// <summary>
        /// 社團賽段位戰（支援 BotTest）。
        /// </summary>
        public void RoomClubRaceGroup(
            string key = "cRG",
            List<SelectsInfo> selects = null,
            bool isOpenFightTip = false,
            bool isBotTest = false,
            int pace = 0,
            bool force = false)
        {
            // Unlike the other match starters, this one does not call MallRoom.PauseForMatch. Pace
            // is always sent, while Force is added only when true, so false leaves the field out.
            // Analytics gets the mode club_race with the caller's bot flag.
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "cRG");
                p.WithSource(key);
                p.Add("IsBotTest", isBotTest);
                if (selects != null)
                {
                    p.AddArray("Selects", selects);
                }
                p.Add("IsOpenFightTip", isOpenFightTip);
                p.Add("Pace", pace);
                if (force)
                    p.Add("Force", true);
                p.Send();
            });
            AnalyticsBattleTracker.OnMatchmakingStart("club_race", isBotTest);
        }

        /// <summary>
        /// CharacterSortID is sent only when a list is given.
        /// </summary>
        public void UserReadyGroup(string key = "readyGroup", List<int> characterSortID = null)
        {
            var p = PacketBuilder.Create("user", "readyGroup");
            p.WithSource(key);
            if (characterSortID != null)
            {
                p.AddArray("CharacterSortID", characterSortID);
            }
            p.Send();
        }

        public void UserGroupMatchCancel(string key = "groupMatchCancel")
        {
            // MatchRetry.Cancel is called before the cancel packet is built, whatever Send then
            // returns; UserNormalMatchCancel does the same.
            MatchRetry.Cancel();
            var p = PacketBuilder.Create("user", "groupMatchCancel");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// 一般對戰取消配對（段位戰用 <see cref="UserGroupMatchCancel"/>）。
        /// </summary>
        public void UserNormalMatchCancel(string key = "normalMatchCancel")
        {
            MatchRetry.Cancel();
            var p = PacketBuilder.Create("user", "normalMatchCancel");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Always sends Reconnect = true; the method has no parameter for false.
        /// </summary>
        public void RoomReconnect() => PacketBuilder.Create("room", "reconnect").Add("Reconnect", true).Send();

        public void UserTimePause(string key = "")
        {
            var p = PacketBuilder.Create("user", "timePause");
            p.WithSource(key);
            p.Send();
        }

        public void UserQuit(string key = "")
        {
            // 教學模式下不送後端
            if (TutorialData.Inst.IsTutorial) return;
            var p = PacketBuilder.Create("user", "quit");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Skills is sent only for a non-null list.
        /// </summary>
        public void UserReady(string key = "", List<int> skill = null)
        {
            var p = PacketBuilder.Create("user", "ready");
            p.WithSource(key);
            if (skill != null)
            {
                p.AddArray("Skills", skill);
            }
            p.Send();
        }

        public void UserReadyFight(string key = "")
        {
            var p = PacketBuilder.Create("user", "readyfight");
            p.WithSource(key);
            p.Send();
        }

        public void UserNext(string key = "")
        {
            var p = PacketBuilder.Create("user", "next");
            p.WithSource(key);
            p.Send();
        }

        public void UserPVECancel(string key = "")
        {
            var p = PacketBuilder.Create("user", "pVECancel");
            p.WithSource(key);
            p.Send();
        }

        public void UserReleaseSkill()
        {
            // Resets the combo display before anything is sent. In tutorial mode the simulation
            // event receives null as its packet argument, together with
            // TargetMethod.UserReleaseSkill. Outside the tutorial, the built packet goes to
            // PacketHandler.Inst.C2S_Server.
            ComboEvent.Trigger(ComboEventType.ResetCombo, null);
            var recyclePacket = PacketBuilder.Create("user", "releaseSkill").Build();
            if(TutorialData.Inst.IsTutorial)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, null, TargetMethod.UserReleaseSkill);
            }
            else
            PacketHandler.Inst.C2S_Server(recyclePacket);
        }

        /// <summary>
        /// 取消選牌。
        /// </summary>
        public bool UserCancelSelect()
        {
            // The cancel goes out through Send in both modes, unlike the select, unselect, release
            // and cancel-skill methods, which divert to the tutorial simulation. Send's result is
            // returned unchanged.
            bool accepted = PacketBuilder.Create("user", "cancelSelect").Send();
            if (TutorialData.Inst.IsTutorial)
            {
                // 教學本機 sim 需立刻感知選牌已被取消
                TutorialData.Inst.UserSelectCard = new List<int>();
                TutorialData.Inst.ResumeUserWaittingRelease();
            }
            return accepted;
        }

        public void UserSelectCard(List<int> cardIndexList)
        {
            // The combo event gets the same list that is sent as PosIDs.
            // TutorialData.UserSelectCard is set in both modes, so it holds the latest selection
            // even outside the tutorial.
            ComboEvent.Trigger(ComboEventType.SelectCombo, cardIndexList);
            var protocol = PacketBuilder.Create("user", "selectCard")
                .AddArray("PosIDs", cardIndexList)
                .Build();
            TutorialData.Inst.UserSelectCard = cardIndexList;
            if (TutorialData.Inst.IsTutorial)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, protocol, TargetMethod.UserSelectCard);
            }
            else
            PacketHandler.Inst.C2S_Server(protocol);
        }

        public void UserUnselectCard(List<int> cardIndexList)
        {
            // Fires SelectCombo, the same event type UserSelectCard uses, with the positions being
            // sent, and stores that list as the current tutorial selection.
            ComboEvent.Trigger(ComboEventType.SelectCombo, cardIndexList);
            var protocol = PacketBuilder.Create("user", "unselectCard")
                .AddArray("PosIDs", cardIndexList)
                .Build();
            TutorialData.Inst.UserSelectCard = cardIndexList;
            if (TutorialData.Inst.IsTutorial)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, protocol, TargetMethod.UserUnselectCard);
                // cardIndexList is dereferenced here, so in tutorial mode a null list throws. An
                // empty list is what lets the simulation resume.
                if (cardIndexList.Count == 0)
                {
                    // 已無選牌時讓教學本機 sim 繼續
                    TutorialData.Inst.ResumeUserWaittingRelease();
                }
            }
            else
                PacketHandler.Inst.C2S_Server(protocol);
        }

        public void UserCancelSkill(List<int> releaseIDs = null)
        {
            // ReleaseIDs defaults to null and is passed to AddArray as given. The tutorial branch
            // passes the built packet to the simulation.
            var protocol = PacketBuilder.Create("user", "cancelSkill")
                .AddArray("ReleaseIDs", releaseIDs)
                .Build();
            if(TutorialData.Inst.IsTutorial)
            {
                TutorialSimulationEvent.Trigger(TutorialSimulationEventType.SendPacket, protocol, TargetMethod.UserCancelSkill);
            }
            else
            PacketHandler.Inst.C2S_Server(protocol);
        }

        public void UserGiveup(string key = "")
        {
            var p = PacketBuilder.Create("user", "giveup");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// The same method turns auto fight on and off; AutoFight carries the requested state.
        /// </summary>
        public void UserAutoFight(bool state, string key = "")
        {
            var p = PacketBuilder.Create("user", "autofight");
            p.WithSource(key);
            p.Add("AutoFight", state);
            p.Send();
        }

        public void UserFakeAttack(string key = "")
        {
            var p = PacketBuilder.Create("user", "fakeAttack");
            p.WithSource(key);
            p.Send();
        }

        public void UserSkillTest(int skillID, int level)
        {
            var p = PacketBuilder.Create("user", "skillTest");
            // Skill ID and level travel together as a two-element array under the single field
            // SkillID, ID first; skillID 305 at level 2 is sent as [305, 2].
            p.AddArray("SkillID", new List<int>() { skillID, level });
            p.Send();
        }

        /// <summary>
        /// The emoji is named by a string rather than by an ID.
        /// </summary>
        public void UserEmoji(string emojiName, string key = "")
        {
            var p = PacketBuilder.Create("user", "emoji");
            p.WithSource(key);
            p.Add("EmojiName", emojiName);
            p.Send();
        }
        #endregion

        #region 戰鬥紀錄
        /// <summary>
        /// Uses the recordList2 action of the fighting route.
        /// </summary>
        public void FightingRecordList() => PacketBuilder.Create("fighting", "recordList2").Send();

        /// <summary>
        /// 每批最多 100 筆。
        /// 回傳實際送出的批次數（0 = 無資料 / 封包送出失敗）。
        /// </summary>
        public int FightingRecordRead(List<int> getList)
        {
            // A null or empty list returns 0 without building any packet.
            if (getList == null || getList.Count == 0) return 0;
            int batches = 0;
            // Example: 250 IDs give offsets 0, 100 and 200 and chunks of 100, 100 and 50, the last
            // size coming from Math.Min(100, 250 - 200). Each chunk is a separate packet sent
            // through C2S_Server, and only chunks it accepts are counted, so the result here
            // ranges from 0 to 3. A rejected chunk is not resent, and the loop goes on with the
            // next one.
            for (int offset = 0; offset < getList.Count; offset += FightingRecordReadBatchSize)
            {
                var chunk = getList.GetRange(offset, Math.Min(FightingRecordReadBatchSize, getList.Count - offset));
                var packet = PacketBuilder.Create("fighting", "recordRead").AddArray("IDs", chunk).Build();
                if (PacketHandler.Inst.C2S_Server(packet)) batches++;
            }
            return batches;
        }
        #endregion

        #region 任務
        public void MissionDailyList(string key = "")
        {
            var p = PacketBuilder.Create("mission", "dailyList");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Timeup defaults to 0 and both ID lists may be null; all three are passed on in every
        /// call.
        /// </summary>
        public void MissionDailyRewardGet(long timeup = 0,List<int> missionExpIDs = null, List<int> missionIDs = null)
        {
            var p = PacketBuilder.Create("mission", "dailyRewardget");
            p.Add("Timeup", timeup);
            p.AddArray("MissionExpIDs", missionExpIDs);
            p.AddArray("MissionIDs", missionIDs);
            p.Send();
        }

        public void MissionNewbieList(string key = "")
        {
            var p = PacketBuilder.Create("mission", "newbieList");
            p.WithSource(key);
            p.Send();
        }

        public void MissionNewbieRewardGet(List<int> missionIDs) => PacketBuilder.Create("mission", "newbieRewardget")
            .AddArray("MissionIDs", missionIDs)
            .Send();

        /// <summary>
        /// Returns Send's result so the caller knows whether the request was handed off.
        /// </summary>
        public bool MissionCollectList() => PacketBuilder.Create("mission", "collectList").Send();

        public void MissionCollectRewardget(List<int> missionIDs) => PacketBuilder.Create("mission", "collectRewardget")
            .AddArray("MissionIDs", missionIDs)
            .Send();
        #endregion

        #region 排行榜
        public void RankingList(int type) => PacketBuilder.Create("ranking", "list")
            .Add("RankingType", type)
            .Send();

        /// <summary>
        /// SeasonID is added before the source tag is set; the packet goes out with both.
        /// </summary>
        public void GroupRankPrizeList(int id, string key = "") 
        {
            var p = PacketBuilder.Create("groupRank", "prizeList");
            p.Add("SeasonID", id);
            p.WithSource(key);
            p.Send();
        }

        public void GroupRankSortList(int id) => PacketBuilder.Create("groupRank", "sortList")
            .Add("SeasonID", id)
            .Send();

        public void GroupRankPrizeGet(int id) => PacketBuilder.Create("groupRank", "prizeGet")
            .Add("SeasonID", id)
            .Send();
        #endregion
  
        #region 角色積分賽
        public void CharacterScoreRankSortList(int characterID) => PacketBuilder.Create("characterRank", "sortList")
           .Add("CharacterID", characterID)
           .Send();
        #endregion

        #region 好友
        public void FriendList(string key = "key")
        {
            var p = PacketBuilder.Create("friend", "list");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// The source tag is built from the player's own account through SourceKeys.FriendAdd, not
        /// from the target; the target account goes in PlayerAccount.
        /// </summary>
        public void FriendAdd(string account) => PacketBuilder.Create("friend", "add")
            .WithSource(SourceKeys.FriendAdd(CacheData.Inst.SelfInfo.Account))
            .Add("PlayerAccount", account)
            .Send();

        public void FriendDelete(string account) => PacketBuilder.Create("friend", "delete")
            .Add("PlayerAccount", account)
            .Send();

        public void FriendApplyCancel(string account) => PacketBuilder.Create("friend", "applyCancel")
            .Add("PlayerAccount", account)
            .Send();

        public bool FriendConfirmed(string account, bool state)
        {
            // The source tag names both the other account and the decision, so accepting and
            // rejecting the same account carry different tags. Send's result is returned.
            return PacketBuilder.Create("friend", "confirmed")
                .WithSource(SourceKeys.FriendConfirm(account, state))
                .Add("PlayerAccount", account)
                .Add("IsConfirmed", state)
                .Send();
        }

        /// <summary>
        /// All three lookup values are sent, left empty or zero when not given.
        /// </summary>
        public void FriendDetail(string account = "", string nickname = "", int playerID = 0) => PacketBuilder.Create("friend", "detail")
            .Add("PlayerAccount", account)
            .Add("PlayerNickname", nickname)
            .Add("PlayerID", playerID)
            .Send();

        /// <summary>
        /// IsBusy defaults to false and is always sent alongside IsReject, the table ID and the
        /// password.
        /// </summary>
        public void FriendFightAnswer(long tableID, string password, bool isReject, bool isBusy = false) => PacketBuilder.Create("friendFight", "inviteAnswer")
           .Add("TableID", tableID)
           .Add("Password", password)
           .Add("IsReject", isReject)
           .Add("IsBusy", isBusy)
           .Send();

        /// <summary>
        /// 發送好友對戰邀請，攜帶 <b>MatchType</b>。
        /// </summary>
        public void FriendFightInvite(long playerID, int matchType = 0) => PacketBuilder.Create("friendFight", "invite")
           .Add("PlayerID", playerID)
           .Add("MatchType", matchType)
           .Send();
        #endregion

        #region 拉新活動
        public void InviteInfo(string key = "key")
        {
            var p = PacketBuilder.Create("invite", "info");
            p.WithSource(key);
            p.Send();
        }

        public void InviteBind(string code) => PacketBuilder.Create("invite", "bind")
            .Add("Code", code)
            .Send();

        public void InviteRedeem(int lv) => PacketBuilder.Create("invite", "redeem")
            .Add("Lv", lv)
            .Send();
        #endregion

        #region 黑名單
        public void BlacklistList(string key = "")
        {
            var p = PacketBuilder.Create("blacklist", "list");
            p.WithSource(key);
            p.Send();
        }

        public void BlacklistAdd(string account) => PacketBuilder.Create("blacklist", "add")
            .Add("PlayerAccount", account)
            .Send();

        public void BlacklistDelete(string account) => PacketBuilder.Create("blacklist", "delete")
            .Add("PlayerAccount", account)
            .Send();
        #endregion

        #region 世界聊天
        /// <summary>
        /// Text messages and emoticons both go to chat/sendMessage. This method fills Message;
        /// ChatSendEmoticons fills EmoticonsID instead.
        /// </summary>
        public void ChatSendMessage(int channelID,string message) => PacketBuilder.Create("chat", "sendMessage")
            .Add("ChannelID", channelID)
            .Add("Message", message)
            .Send();

        public void ChatSendEmoticons(int channelID,int emoticons) => PacketBuilder.Create("chat", "sendMessage")
            .Add("ChannelID", channelID)
            .Add("EmoticonsID", emoticons)
            .Send();
        #endregion

        #region 臾닷똣
        public void AnnouncementList(string key = "")
        {
            var p = PacketBuilder.Create("announcement", "list");
            p.WithSource(key);
            p.Send();
        }
        #endregion

        #region 聊天室
        /// <summary>
        /// StickerName defaults to an empty string and is sent even with plain text messages.
        /// </summary>
        public void ChatSend(int playerId, int msgType, string message, string stickerID = "") => PacketBuilder.Create("chat", "send")
            .Add("ReceiverID", playerId)
            .Add("MsgType", msgType)
            .Add("MsgContent", message)
            .Add("StickerName", stickerID)
            .Send();

        /// <summary>
        /// 聊天紀錄分頁：<paramref name="beforeMsgID"/>=0 取最新；傳入本次最老一則 MsgID 往前翻。
        /// </summary>
        public void ChatHistory(int playerId, int beforeMsgID = 0, int limit = 20) => PacketBuilder.Create("chat", "history")
            .Add("TargetID", playerId)
            .Add("BeforeMsgID", beforeMsgID)
            .Add("Limit", limit)
            .Send();

        /// <summary>
        /// The other player is sent under the field SenderID.
        /// </summary>
        public void ChatMarkRead(int playerId) => PacketBuilder.Create("chat", "markread")
            .Add("SenderID", playerId)
            .Send();

        public void FriendMessageList() => PacketBuilder.Create("friend", "messagelist").Send();
        #endregion

        #region 社團
        public void ClubGroupRecommendList(int sortType) => PacketBuilder.Create("clubgroup", "recommendlist")
            .Add("SortType", sortType)
            .Send();

        public void ClubGroupSearch(string name) => PacketBuilder.Create("clubgroup", "search")
            .Add("Name", name)
            .Send();

        public void ClubGroupDetail(long clubId) => PacketBuilder.Create("clubgroup", "detail")
            .Add("ClubID", clubId)
            .Send();

        /// <summary>
        /// Sends every club setting in one request: name, badge, join type, score threshold and
        /// intro.
        /// </summary>
        public void ClubGroupCreate(string name, long badgeId, int joinType, long scoreThreshold, string intro) => PacketBuilder.Create("clubgroup", "create")
            .Add("Name", name)
            .Add("BadgeID", badgeId)
            .Add("JoinType", joinType)
            .Add("ScoreThreshold", scoreThreshold)
            .Add("Intro", intro)
            .Send();

        public void ClubGroupApply(long clubId) => PacketBuilder.Create("clubgroup", "apply")
            .Add("ClubID", clubId)
            .Send();

        public void ClubGroupQuickJoin() => PacketBuilder.Create("clubgroup", "quickjoin").Send();

        public void ClubGroupApplyList() => PacketBuilder.Create("clubgroup", "applylist").Send();

        public void ClubGroupApplyCancel(long clubId) => PacketBuilder.Create("clubgroup", "applycancel")
            .Add("ClubID", clubId)
            .Send();

        public void ClubGroupInviteList(string key = "")
        {
            var p = PacketBuilder.Create("clubgroup", "invitelist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubGroupInviteReply(long clubId, bool accept) => PacketBuilder.Create("clubgroup", "invitereply")
            .Add("ClubID", clubId)
            .Add("Accept", accept)
            .Send();

        /// <summary>
        /// 進入社團房間(obs)。已在房內或等待進房時不重送。
        /// </summary>
        public void ClubRoomObs(long clubID)
        {
            // Returns early while already in the room or while an enter is pending, so repeated
            // calls during the wait send nothing.
            if (CacheData.Inst.InClubRoom || CacheData.Inst.PendingClubEnter) return;
            // The player's own club ID takes priority; the clubID argument is used only when that
            // is missing or not positive. Example: SelfInfo.ClubID 0 with clubID 77 gives tableID
            // 77, while SelfInfo.ClubID 55 ignores the argument and uses 55.
            long tableID = CacheData.Inst?.SelfInfo?.ClubID ?? 0L;
            if (tableID <= 0L)
            {
                tableID = clubID;
            }
            // A positive table already recorded in ClubObsTableID is not observed again. A zero
            // table skips this check and is sent as TableID 0.
            if (tableID > 0L && CacheData.Inst.ClubObsTableID == tableID) return;
            // The pending flag and the table are recorded before Send runs and are not changed by
            // its result.
            CacheData.Inst.PendingClubEnter = true;
            CacheData.Inst.ClubObsTableID = tableID;
            PacketBuilder.Create("room", "obs")
                .Add("RoomID", ClubRoomID)
                .Add("TableID", tableID)
                .Send();
        }

        /// <summary>
        /// 退出社團房間：先清本地狀態，僅當目前在房間中才送封包。
        /// </summary>
        public void ClubQuit()
        {
            // The room flag is read before it is cleared, so the quit packet goes out only if the
            // player was in the room. A call made while an enter was only pending clears the
            // pending flag and the table without sending anything.
            bool wasInRoom = CacheData.Inst.InClubRoom;
            CacheData.Inst.InClubRoom = false;
            CacheData.Inst.PendingClubEnter = false;
            CacheData.Inst.ClubObsLateAckDeadline = 0f;
            CacheData.Inst.ClubObsTableID = 0L;
            // SocietiesRoom.MarkLeftTable runs in every case, including when no quit packet
            // follows.
            SocietiesRoom.MarkLeftTable();
            if (!wasInRoom) return;
            PacketBuilder.Create("club", "quit").Send();
        }

        public void ClubChatSend(int msgType, string content) => PacketBuilder.Create("club", "chatsend")
            .Add("MsgType", msgType)
            .Add("Content", content)
            .Send();

        public void ClubChatHistory() => PacketBuilder.Create("club", "chathistory").Send();

        public void ClubReportList() => PacketBuilder.Create("club", "reportlist").Send();

        public void ClubReportShare(int roundID) => PacketBuilder.Create("club", "reportshare")
            .Add("RoundID", roundID)
            .Send();

        public void ClubExchangeList() => PacketBuilder.Create("club", "exchangelist").Send();

        public void ClubExchangeSkillPool(int rarity) => PacketBuilder.Create("club", "exchangeskillpool")
            .Add("Rarity", rarity)
            .Send();

        /// <summary>
        /// One wanted skill is offered against several skills, sent as an array of long IDs under
        /// OfferSkillID.
        /// </summary>
        public void ClubExchangeCreate(long wantSkillID, List<long> offerSkillIDs) => PacketBuilder.Create("club", "exchangecreate")
            .Add("WantSkillID", wantSkillID)
            .AddArray("OfferSkillID", offerSkillIDs)
            .Send();

        public void ClubExchangeTake(long exchangeOrderID, long takeSkillID) => PacketBuilder.Create("club", "exchangetake")
            .Add("ExchangeOrderID", exchangeOrderID)
            .Add("TakeSkillID", takeSkillID)
            .Send();

        public void ClubExchangeCancel(long exchangeOrderID) => PacketBuilder.Create("club", "exchangecancel")
            .Add("ExchangeOrderID", exchangeOrderID)
            .Send();

        public void ClubInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "info");
            p.WithSource(key);
            p.Send();
        }

        public void ClubMemberList(string key = "")
        {
            var p = PacketBuilder.Create("club", "memberlist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubLevelInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "levelinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubRankList(string name = "", string key = "")
        {
            var p = PacketBuilder.Create("club", "ranklist");
            p.WithSource(key);
            p.Add("Name", name);
            p.Send();
        }

        public void ClubRecruitSet(long scoreThreshold, int joinType) => PacketBuilder.Create("club", "recruitset")
            .Add("ScoreThreshold", scoreThreshold)
            .Add("JoinType", joinType)
            .Send();

        public void ClubAppoint(long playerId, int role) => PacketBuilder.Create("club", "appoint")
            .Add("PlayerID", playerId)
            .Add("Role", role)
            .Send();

        public void ClubKick(long playerId) => PacketBuilder.Create("club", "kick")
            .Add("PlayerID", playerId)
            .Send();

        /// <summary>
        /// Each text is added only when non-null, so passing just a notice sends only Notice. An
        /// empty string is non-null and is sent.
        /// </summary>
        public void ClubTextSet(string intro = null, string notice = null) => PacketBuilder.Create("club", "textset")
            .AddIf(intro != null, "Intro", intro)
            .AddIf(notice != null, "Notice", notice)
            .Send();

        public void ClubLeave() => PacketBuilder.Create("club", "leave").Send();

        public void ClubApplyList(string key = "")
        {
            var p = PacketBuilder.Create("club", "applylist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubApplyReview(long applyId, bool accept) => PacketBuilder.Create("club", "applyreview")
            .Add("ApplyID", applyId)
            .Add("Accept", accept)
            .Send();

        public void ClubInviteSearch(string account = "", string nickname = "") => PacketBuilder.Create("club", "invitesearch")
            .Add("PlayerAccount", account)
            .Add("PlayerNickname", nickname)
            .Send();

        public void ClubInvite(string account) => PacketBuilder.Create("club", "invite")
            .Add("PlayerAccount", account)
            .Send();

        public void ClubLogList(string key = "")
        {
            var p = PacketBuilder.Create("club", "loglist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubDisband() => PacketBuilder.Create("club", "disband").Send();

        public void ClubBadgeSet(long badgeId) => PacketBuilder.Create("club", "badgeset")
            .Add("BadgeID", badgeId)
            .Send();

        public void ClubDailyBossInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "dailybossinfo");
            p.WithSource(key);
            p.Send();
        }

        public void RoomClubDayBoss(long clubDayBossID, long selectCharacterID, List<int> skillIDs, long selectSkinID = 0L, long tableID = 0L, long listenLauchID = 0L)
        {
            // The skin, table and listen-launch IDs are added only when positive, and skills only
            // when the list is non-empty, so with all defaults the packet carries just the boss
            // and character IDs. It goes through MatchRetry.SendAndTrack without pausing the mall
            // room.
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "cDB");
                p.Add("ClubDayBossID", clubDayBossID);
                p.Add("SelectCharacterID", selectCharacterID);
                p.AddIf(selectSkinID > 0L, "SelectSkinID", selectSkinID);
                p.AddIf(tableID > 0L, "TableID", tableID);
                p.AddIf(listenLauchID > 0L, "ListenLauchID", listenLauchID);
                if (skillIDs != null && skillIDs.Count > 0)
                {
                    p.AddArray("SelectSkillIDs", skillIDs);
                }
                p.Send();
            });
        }

        public void ClubWeekBossInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "weekbossinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubWeekBossStart(long characterID, int payType) => PacketBuilder.Create("club", "weekbossstart")
            .Add("CharacterID", characterID)
            .Add("PayType", payType)
            .Send();

        public void RoomClubWeekBoss(long selectCharacterID, List<int> skillIDs, long selectSkinID = 0L)
        {
            // Follows the same optional-field rules as RoomClubDayBoss, with the skin ID as the
            // only optional ID.
            MatchRetry.SendAndTrack(() =>
            {
                var p = PacketBuilder.Create("room", "cWB");
                p.Add("SelectCharacterID", selectCharacterID);
                p.AddIf(selectSkinID > 0L, "SelectSkinID", selectSkinID);
                if (skillIDs != null && skillIDs.Count > 0)
                {
                    p.AddArray("SelectSkillIDs", skillIDs);
                }
                p.Send();
            });
        }

        public void ClubWeekBossPersonalRank() => PacketBuilder.Create("club", "weekbosspersonalrank").Send();

        public void ClubWeekBossClubRank() => PacketBuilder.Create("club", "weekbossclubrank").Send();

        public void ClubWeekBossClubRankPrizeGet(long weekID, string key = "")
        {
            var p = PacketBuilder.Create("club", "weekbossclubrankprizeget");
            p.Add("WeekID", weekID);
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// ClubPrizeID is attached only when positive; WeekID is always sent.
        /// </summary>
        public void ClubWeekBossPrizeGet(long weekID, long clubPrizeID = 0L, string key = "")
        {
            var p = PacketBuilder.Create("club", "weekbossprizeget");
            p.Add("WeekID", weekID);
            p.AddIf(clubPrizeID > 0L, "ClubPrizeID", clubPrizeID);
            p.WithSource(key);
            p.Send();
        }

        public void ClubWeekBossPrizeGetRecord(string key = "")
        {
            var p = PacketBuilder.Create("club", "weekbossprizegetrecord");
            p.WithSource(key);
            p.Send();
        }

        public void ClubWeekBossClubRankPrizeGetRecord(string key = "")
        {
            var p = PacketBuilder.Create("club", "weekbossclubrankprizegetrecord");
            p.WithSource(key);
            p.Send();
        }

        public void ClubExchangeSlotUpLv() => PacketBuilder.Create("club", "exchangeslotuplv").Send();

        public void ClubPlanList(string key = "")
        {
            var p = PacketBuilder.Create("club", "planlist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubPlanBuy(long planLevel) => PacketBuilder.Create("club", "planbuy")
            .Add("PlanLevel", planLevel)
            .Send();

        public void ClubPlanUpLv() => PacketBuilder.Create("club", "planuplv").Send();

        public void ClubPlanPrizeGetRecord(string key = "")
        {
            var p = PacketBuilder.Create("club", "planprizegetrecord");
            p.WithSource(key);
            p.Send();
        }

        public void ClubPlanActivation() => PacketBuilder.Create("club", "planactivation").Send();

        public void ClubPlanPrizeGet(long weekID, string key = "")
        {
            var p = PacketBuilder.Create("club", "planprizeget");
            p.Add("WeekID", weekID);
            p.WithSource(key);
            p.Send();
        }

        public void ClubReviewInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "reviewinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubEvaluationInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "evaluationinfo");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// WeekID defaults to 0 and is sent even then.
        /// </summary>
        public void ClubEvaluationRank(long weekID = 0L) => PacketBuilder.Create("club", "evaluationrank")
            .Add("WeekID", weekID)
            .Send();

        public void ClubEvaluationPrizeGet(long weekID, string key = "")
        {
            var p = PacketBuilder.Create("club", "evaluationprizeget");
            p.Add("WeekID", weekID);
            p.WithSource(key);
            p.Send();
        }

        public void ClubEvaluationPrizeGetRecord(string key = "")
        {
            var p = PacketBuilder.Create("club", "evaluationprizegetrecord");
            p.WithSource(key);
            p.Send();
        }

        public void ClubDispatchInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "dispatchinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubDispatchStart(string direction, long characterID) => PacketBuilder.Create("club", "dispatchstart")
            .Add("Direction", direction)
            .Add("CharacterID", characterID)
            .Send();

        public void ClubDispatchClaim() => PacketBuilder.Create("club", "dispatchclaim").Send();

        public void ClubDispatchRecommend(string direction) => PacketBuilder.Create("club", "dispatchrecommend")
            .Add("Direction", direction)
            .Send();

        public void ClubShopList(string key = "")
        {
            var p = PacketBuilder.Create("club", "shoplist");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Count defaults to 1.
        /// </summary>
        public void ClubShopBuy(long shelfID, int count = 1) => PacketBuilder.Create("club", "shopbuy")
            .Add("ShelfID", shelfID)
            .Add("Count", count)
            .Send();

        public void ClubRaceGroupInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupEntryInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupentryinfo");
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupSignup() => PacketBuilder.Create("club", "racegroupsignup").Send();

        public void ClubRaceGroupAutoSignup(bool enable) => PacketBuilder.Create("club", "racegroupautosignup")
            .Add("Enable", enable)
            .Send();

        public void ClubRaceGroupMemberList(string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupmemberlist");
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupRoundResult(long seasonID, int round, string key = "")
        {
            var p = PacketBuilder.Create("club", "racegrouproundresult");
            p.Add("SeasonID", seasonID);
            p.Add("Round", round);
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupSeasonRank(int which, string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupseasonrank");
            p.Add("Which", which);
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupPrizeGetRecord(string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupprizegetrecord");
            p.WithSource(key);
            p.Send();
        }

        public void ClubRaceGroupPrizeInfo(string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupprizeinfo");
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// Source here is an int field of the packet, separate from the string tag set by
        /// WithSource.
        /// </summary>
        public void ClubRaceGroupPrizeGet(long seasonID, int source, int round, long prizeID, string key = "")
        {
            var p = PacketBuilder.Create("club", "racegroupprizeget");
            p.Add("SeasonID", seasonID);
            p.Add("Source", source);
            p.Add("Round", round);
            p.Add("PrizeID", prizeID);
            p.WithSource(key);
            p.Send();
        }
        #endregion

        #region 會員資訊
        public void SelfInfo(string key = "")
        {
            var p = PacketBuilder.Create("self", "info");
            p.WithSource(key);
            // Always asks with IsUpdate = true.
            p.Add("IsUpdate", true);
            p.Send();
        }

        public void SelfPrizeType(List<PrizesTypeItemInput> data = null, string key = "")
        {
            var p = PacketBuilder.Create("self", "prizetype");
            p.WithSource(key);
            p.AddArray("Prizes", data);
            p.Send();
        }

        public void SelfIcon(int icon, string key = "")
        {
            var p = PacketBuilder.Create("self", "icon");
            p.WithSource(key);
            p.Add("NewIconID", icon);
            p.Send();
        }

        public void SelfCharacter(int characterID) => PacketBuilder.Create("self", "character")
            .Add("CharacterID", characterID)
            .Send();

        /// <summary>
        /// IsTestTool is added only when true; Send's result is returned.
        /// </summary>
        public bool SelfNickname(string nickname, bool isTestTool = false)
        {
            var p = PacketBuilder.Create("self", "nickname")
                .Add("NewNickname", nickname);
            if (isTestTool)
            {
                p.Add("IsTestTool",true);
            }
            return p.Send();
        }

        public void GetRandomNickname(string language) => PacketBuilder.Create("nickname", "randomget")
            .Add("Language", language)
            .Send();

        /// <summary>
        /// Lock and unlock share the self/lock action and differ only in Disable: true for
        /// SelfLock, false for SelfUnlock.
        /// </summary>
        public void SelfLock() => PacketBuilder.Create("self", "lock")
            .Add("Disable", true)
            .Send();

        public void SelfUnlock() => PacketBuilder.Create("self", "lock")
            .Add("Disable", false)
            .Send();

        public void SelfVersion() => PacketBuilder.Create("self", "version").Send();
        #endregion

        #region 使用者管理
        public void UserRecord() => PacketBuilder.Create("user", "record").Send();

        #region 檢舉
        public void UserReport(string account, int type, string msg = null)
        {
            var p = PacketBuilder.Create("user", "report")
                .Add("Account", account)
                .Add("ReportType", type);
            // Message is attached only when non-null; an empty string is still sent.
            if (msg != null)
            {
                p.Add("Message", msg);
            }
            p.Send();
        }
        #endregion
        #endregion

        #region result
        /// <summary>
        /// 星團統計：玩家查詢(該角色積分排名等數據)
        /// </summary>
        public void ResultStatistics(string account = "", int PlayerID = 0, string key = "")
        {
            // Account and PlayerID are both sent, defaulting to an empty string and 0.
            var p = PacketBuilder.Create("result", "statistics")
                .Add("PlayerAccount", account)
                .Add("PlayerID", PlayerID);
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// 星團統計：積分排行榜物件查詢。
        /// </summary>
        public void ScoreRankStatistics(string account = "", int PlayerID = 0, string key = "")
        {
            // Same lookup fields as ResultStatistics, on the scoreRankStatistics action.
            var p = PacketBuilder.Create("result", "scoreRankStatistics")
                .Add("PlayerAccount", account)
                .Add("PlayerID", PlayerID);
            p.WithSource(key);
            p.Send();
        }
        #endregion

        #region 學院
        /// <summary>
        /// 星團統計：學院查詢
        /// </summary>
        public void AcademyInfo(string account = "", int PlayerID = 0, string key = "")
        {
            // Same lookup fields, on the academy route.
            var p = PacketBuilder.Create("academy", "info")
                .Add("PlayerAccount", account)
                .Add("PlayerID", PlayerID);
            p.WithSource(key);
            p.Send();
        }

        /// <summary>
        /// 星團統計：學院設定公開性
        /// </summary>
        public void AcademyVisibility(bool isPublic, string key = "")
        {
            var p = PacketBuilder.Create("academy", "visibility");
            p.WithSource(key);
            p.Add("IsPublic", isPublic);
            p.Send();
        }

        #endregion

        #region 圖標
        public void IconList(string characterID = null, string key = "")
        {
            var p = PacketBuilder.Create("icon", "list");
            p.WithSource(key);
            if (characterID != null)
                p.Add("CharacterID", characterID);
            p.Send();
        }
        #endregion

        #region 表情+貼圖
        public void EmojiList(string key = "")
        {
            var p = PacketBuilder.Create("emoji", "list");
            p.WithSource(key);
            p.Send();
        }
        #endregion

        #region 備註
        public void RemarkUserGet(string key = "")
        {
            var p = PacketBuilder.Create("remark", "userget");
            p.WithSource(key);
            p.Send();
        }

        public void RemarkUserSet(string data, string key)
        {
            // The remark text is GZip-compressed into a string before it is added, so the Remark
            // field carries the compressed form. The key has no default here, unlike
            // RemarkCharacterSet.
            string result = Gzip.Inst.GZipCompressString(data);
            var p = PacketBuilder.Create("remark", "userset");
            p.WithSource(key);
            p.Add("Remark", result);
            p.Send();
        }

        public void RemarkCharacterGet(List<int> ids, string key = "")
        {
            var p = PacketBuilder.Create("remark", "characterget");
            p.WithSource(key);
            // Several character IDs are fetched at once, as an array under the singular field name
            // CharacterID.
            p.AddArray("CharacterID", ids);
            p.Send();
        }

        public void RemarkCharacterSet(int id, string data, string key = "")
        {
            // Compressed the same way as RemarkUserSet, but stored per character ID.
            string result = Gzip.Inst.GZipCompressString(data);
            var p = PacketBuilder.Create("remark", "characterset");
            p.WithSource(key);
            p.Add("CharacterID", id);
            p.Add("Remark", result);
            p.Send();
        }
        #endregion

        #region 道具商店

        public void BackpackList() => PacketBuilder.Create("backpack", "list").Send();
        #endregion

        #region 戰報分析
        /// <summary>
        /// Uses Send(false), like the binding requests; the other system and battle-review requests
        /// call Send() with no argument.
        /// </summary>
        public void SystemTime() => PacketBuilder.Create("system", "time")
           .Send(false);


        public void SystemCondition() => PacketBuilder.Create("system", "condition")
           .Send();

        public void BattleReviewScore() => PacketBuilder.Create("battlereview", "score")
           .Send();


        public void BattleReviewScoreGroup() => PacketBuilder.Create("battlereview", "scoregroup")
           .Send();

        /// <summary>
        /// 拿取戰報資訊
        /// </summary>
        public void BattleReviewDetail(List<int> roundIDs) => PacketBuilder.Create("battlereview", "detail")
           .AddArray("RoundIDs", roundIDs)
           .Send();
        #endregion

        #region 新手
        public void GuideRewardget(List<GuideAwardInfo> awards, string key = "")
        {
            var p = PacketBuilder.Create("guide", "rewardget");
            p.AddArray("Awards", awards);
            p.WithSource(key);
            // Passes true to Send explicitly, where most methods here use the call with no
            // argument.
            p.Send(true);
        }


        /// <summary>
        /// Client->前端：新手抽卡
        /// </summary>
        public void GuideGachaspin()
        {
            var p = PacketBuilder.Create("guide", "gachaspin");
            p.Send();
        }
        #endregion

        #region 簽到
        public void SigninSigned() => PacketBuilder.Create("signin", "signed").Send();

        /// <summary>
        /// Sends the day number as Day.
        /// </summary>
        public void SigninRecord(int day) => PacketBuilder.Create("signin", "record")
            .Add("Day", day)
            .Send();
        #endregion

        /// <summary>
        /// Builds the source tags for the friend add and confirm requests, so both tag formats are
        /// defined in one place.
        /// </summary>
        private static class SourceKeys
        {
            public static string FriendAdd(string selfAccount)
            {
                // Example: own account "abc" gives "Add:abc".
                return "Add:" + selfAccount;
            }

            public static string FriendConfirm(string account, bool state)
            {
                // string.Format writes the bool as True or False, so account "abc" with state true
                // gives "confirmed:abc:True".
                return string.Format("confirmed:{0}:{1}", account, state);
            }
        }
    }
}
