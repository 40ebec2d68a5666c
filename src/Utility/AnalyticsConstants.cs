/*
 * Gathers the fixed strings for analytics reporting into static classes of string constants: event
 * names, parameter keys, user property keys and the allowed values for each kind of parameter.
 * Every value is lowercase snake_case except the capital letter in the card ids. Each use of a
 * const compiles its literal into the calling code. Nothing here checks that a value is paired
 * with the right key; the classes only group strings by purpose.
 */
namespace Utility
{
    /// <summary>API 錯誤類型</summary>
    public static class AnalyticsApiErrorType
    {
        /// <summary>
        /// Timeout here and AnalyticsResult.Timeout are both "timeout". Other is "other" here, in
        /// AnalyticsMode and in AnalyticsNameRejectReason. Identical text under different keys is
        /// told apart only by the key it is sent with.
        /// </summary>
        public const string Timeout = "timeout";
        public const string Offline = "offline";
        public const string Server = "server";
        public const string Auth = "auth";
        public const string Other = "other";
    }

    /// <summary>追蹤授權狀態</summary>
    public static class AnalyticsAttStatus
    {
        /// <summary>
        /// NotDetermined is written "not_determined", in the same snake_case as the other values.
        /// </summary>
        public const string Authorized = "authorized";
        public const string Denied = "denied";
        public const string Restricted = "restricted";
        public const string NotDetermined = "not_determined";
    }

    /// <summary>資源包群組</summary>
    public static class AnalyticsBundleGroup
    {
        /// <summary>
        /// Launch is the only bundle group value defined here.
        /// </summary>
        public const string Launch = "launch";
    }

    /// <summary>教學卡片 Id</summary>
    public static class AnalyticsCardId
    {
        /// <summary>
        /// Card ids keep a capital A, B or C after card_, unlike every other value in these
        /// classes, so a lowercase spelling would not match them.
        /// </summary>
        public const string CardA = "card_A";
        public const string CardB = "card_B";
        public const string CardC = "card_C";
    }

    /// <summary>章節</summary>
    public static class AnalyticsChapter
    {
        public const string Intro = "intro";
    }

    /// <summary>刪除帳號步驟</summary>
    public static class AnalyticsDeleteStep
    {
        public const string Open = "open";
        public const string Confirm = "confirm";
        public const string Cancel = "cancel";
    }

    /// <summary>文件類型</summary>
    public static class AnalyticsDocType
    {
        public const string TermsPrivacy = "terms_privacy";
    }

    /// <summary>事件名稱</summary>
    public static class AnalyticsEvents
    {
        public const string DebugTest = "debug_test";
        public const string TosView = "tos_view";
        public const string TosAgree = "tos_agree";
        public const string LoginMethodView = "login_method_view";
        public const string LoginMethodSelect = "login_method_select";
        public const string LoginResult = "login_result";
        public const string AccountCreated = "account_created";
        public const string PlayerNameView = "player_name_view";
        public const string PlayerNameSubmit = "player_name_submit";
        public const string PlayerNameResult = "player_name_result";
        public const string StoryIntroStart = "story_intro_start";
        public const string StoryIntroLine = "story_intro_line";
        public const string StoryIntroSkip = "story_intro_skip";
        public const string StoryIntroComplete = "story_intro_complete";
        public const string TutorialBattleStart = "tutorial_battle_start";
        public const string TutorialBattleComplete = "tutorial_battle_complete";
        /// <summary>
        /// TutorialStepPrefix is the shared stem of the two names after it. "tutorial_step" plus
        /// "_start" gives "tutorial_step_start", the value of TutorialStepStart, and plus
        /// "_complete" gives TutorialStepComplete. Renaming the stem alone leaves those two values
        /// unchanged.
        /// </summary>
        public const string TutorialStepPrefix = "tutorial_step";
        public const string TutorialStepStart = "tutorial_step_start";
        public const string TutorialStepComplete = "tutorial_step_complete";
        /// <summary>
        /// TutorialCardPrefix relates to TutorialCardStart and TutorialCardComplete in the same
        /// way. tutorial_card_page_view and tutorial_card_cta_click also begin with the stem but
        /// are not start or complete names.
        /// </summary>
        public const string TutorialCardPrefix = "tutorial_card";
        public const string TutorialCardStart = "tutorial_card_start";
        public const string TutorialCardComplete = "tutorial_card_complete";
        public const string TutorialActionAttempt = "tutorial_action_attempt";
        public const string TutorialHintShown = "tutorial_hint_shown";
        public const string TutorialIdle = "tutorial_idle";
        public const string TutorialCardPageView = "tutorial_card_page_view";
        public const string TutorialCardCtaClick = "tutorial_card_cta_click";
        public const string TutorialAbandon = "tutorial_abandon";
        public const string GuideComplete = "guide_complete";
        public const string MatchmakingStart = "matchmaking_start";
        public const string MatchmakingResult = "matchmaking_result";
        public const string BattleStart = "battle_start";
        public const string BattleEnd = "battle_end";
        public const string BattleReconnect = "battle_reconnect";
        public const string BattleWaitTurn = "battle_wait_turn";
        public const string LoadingStart = "loading_start";
        public const string LoadingComplete = "loading_complete";
        public const string AssetDownloadStart = "asset_download_start";
        public const string AssetDownloadResult = "asset_download_result";
        public const string ApiError = "api_error";
        public const string NotificationPermissionResult = "notification_permission_result";
        public const string AttPromptResult = "att_prompt_result";
        public const string AccountBindStart = "account_bind_start";
        public const string AccountBindResult = "account_bind_result";
        public const string AccountDeleteRequest = "account_delete_request";
        /// <summary>
        /// SignUp and Login are short names with no flow stem. Login's value "login" is also
        /// AnalyticsLoadingStage.Login, so the same text appears both as an event name and as a
        /// stage value.
        /// </summary>
        public const string SignUp = "sign_up";
        public const string Login = "login";
    }

    /// <summary>載入階段</summary>
    public static class AnalyticsLoadingStage
    {
        public const string Boot = "boot";
        public const string Hotfix = "hotfix";
        public const string Asset = "asset";
        public const string Login = "login";
        public const string Lobby = "lobby";
    }

    /// <summary>登入方式</summary>
    public static class AnalyticsMethod
    {
        public const string Guest = "guest";
        public const string Facebook = "facebook";
        public const string Apple = "apple";
        public const string Google = "google";
        public const string Email = "email";
        public const string Cbt = "cbt";
        public const string Discord = "discord";
    }

    /// <summary>遊戲模式</summary>
    public static class AnalyticsMode
    {
        public const string Points = "points";
        /// <summary>
        /// RankLegacy's value is "rank_1v1", not its member name, so reports show rank_1v1 beside
        /// the separate "rank" value of Rank.
        /// </summary>
        public const string RankLegacy = "rank_1v1";
        public const string Trial = "trial";
        public const string Beginner = "beginner";
        public const string Story = "story";
        public const string Rank = "rank";
        public const string CharacterStory = "character_story";
        /// <summary>
        /// The club modes share the club_ stem. ClubRace's "club_race" is also
        /// AnalyticsQueueType.ClubRace, so the text alone does not say whether it is a mode or a
        /// queue type.
        /// </summary>
        public const string ClubBoss = "club_boss";
        public const string ClubWeekBoss = "club_week_boss";
        public const string ClubRace = "club_race";
        public const string MonsterTest = "monster_test";
        public const string Other = "other";
    }

    /// <summary>名稱被拒原因</summary>
    public static class AnalyticsNameRejectReason
    {
        public const string Duplicate = "duplicate";
        public const string InvalidChar = "invalid_char";
        public const string Length = "length";
        public const string Other = "other";
    }

    /// <summary>對手類型</summary>
    public static class AnalyticsOpponentType
    {
        public const string Human = "human";
        public const string Bot = "bot";
    }

    /// <summary>事件參數名稱</summary>
    public static class AnalyticsParams
    {
        public const string PlayerId = "player_id";
        public const string AppVersion = "app_version";
        public const string DataVersion = "data_version";
        public const string Platform = "platform";
        public const string SessionSeq = "session_seq";
        public const string TrafficType = "traffic_type";
        /// <summary>
        /// Most members are parameter keys, but TrafficTypeInternal and the three Platform values
        /// are not. They are values for the TrafficType and Platform keys declared just before
        /// them.
        /// </summary>
        public const string TrafficTypeInternal = "internal";
        public const string PlatformAndroid = "android";
        public const string PlatformIos = "ios";
        public const string PlatformEditor = "editor";
        public const string Source = "source";
        public const string StepId = "step_id";
        public const string StepInstanceId = "step_instance_id";
        public const string DurationMs = "duration_ms";
        public const string Resumed = "resumed";
        public const string DocType = "doc_type";
        public const string Methods = "methods";
        public const string Method = "method";
        /// <summary>
        /// Success is the key "success" here, while AnalyticsResult.Success is the same text used
        /// as a value. The two constants are equal by value but differ in role.
        /// </summary>
        public const string Success = "success";
        public const string ErrorCode = "error_code";
        public const string AttemptNo = "attempt_no";
        public const string NameLength = "name_length";
        public const string RejectReason = "reject_reason";
        public const string Step = "step";
        public const string Chapter = "chapter";
        public const string MsgId = "msg_id";
        public const string LineSeq = "line_seq";
        public const string Speaker = "speaker";
        public const string Skipped = "skipped";
        public const string CardId = "card_id";
        public const string PageNo = "page_no";
        public const string DwellMs = "dwell_ms";
        public const string HintNo = "hint_no";
        public const string IdleMs = "idle_ms";
        public const string Truncated = "truncated";
        public const string Mode = "mode";
        public const string QueueType = "queue_type";
        public const string WaitMs = "wait_ms";
        public const string OpponentType = "opponent_type";
        public const string Result = "result";
        public const string OfflineMs = "offline_ms";
        public const string TurnNo = "turn_no";
        public const string StageId = "stage_id";
        public const string DeckSize = "deck_size";
        public const string Stage = "stage";
        public const string BundleGroup = "bundle_group";
        public const string TotalBytes = "total_bytes";
        public const string Bytes = "bytes";
        public const string RetryCount = "retry_count";
        public const string Endpoint = "endpoint";
        public const string HttpCode = "http_code";
        public const string Type = "type";
        public const string Granted = "granted";
        public const string Status = "status";
    }

    /// <summary>配對佇列類型</summary>
    public static class AnalyticsQueueType
    {
        public const string Solo = "solo";
        public const string Group = "group";
        public const string ClubRace = "club_race";
        /// <summary>
        /// BotSuffix begins with an underscore: appending it to Solo gives "solo_bot", and
        /// appending it to ClubRace gives "club_race_bot".
        /// </summary>
        public const string BotSuffix = "_bot";
    }

    /// <summary>結果</summary>
    public static class AnalyticsResult
    {
        /// <summary>
        /// One set holds all result values, so it mixes outcomes of different kinds: found and
        /// timeout, win, lose and draw, and wrong_target and invalid. Nothing here restricts which
        /// event gets which value.
        /// </summary>
        public const string Found = "found";
        public const string Timeout = "timeout";
        public const string Cancel = "cancel";
        public const string Error = "error";
        public const string Win = "win";
        public const string Lose = "lose";
        public const string Draw = "draw";
        public const string Disconnect = "disconnect";
        public const string Abandon = "abandon";
        public const string Surrender = "surrender";
        public const string Success = "success";
        public const string WrongTarget = "wrong_target";
        public const string Invalid = "invalid";
    }

    /// <summary>伺服器環境</summary>
    public static class AnalyticsServerEnv
    {
        /// <summary>
        /// The four environment values are dev, qa, demo and prod. As with the other value sets,
        /// nothing in this code rejects a string outside them.
        /// </summary>
        public const string Dev = "dev";
        public const string Qa = "qa";
        public const string Demo = "demo";
        public const string Prod = "prod";
    }

    /// <summary>劇情說話者</summary>
    public static class AnalyticsSpeaker
    {
        public const string Heroine = "heroine";
        public const string Owl = "owl";
        public const string Dean = "dean";
        public const string Narrator = "narrator";
    }

    /// <summary>教學步驟 Id</summary>
    public static class AnalyticsStepId
    {
        /// <summary>
        /// Step ids are t_, a group letter and a two-digit number. Group A runs 01 to 06 and group
        /// B 01 to 07, so the next B step under this pattern would be t_b_08.
        /// </summary>
        public const string TutorialA01 = "t_a_01";
        public const string TutorialA02 = "t_a_02";
        public const string TutorialA03 = "t_a_03";
        public const string TutorialA04 = "t_a_04";
        public const string TutorialA05 = "t_a_05";
        public const string TutorialA06 = "t_a_06";
        public const string TutorialB01 = "t_b_01";
        public const string TutorialB02 = "t_b_02";
        public const string TutorialB03 = "t_b_03";
        public const string TutorialB04 = "t_b_04";
        public const string TutorialB05 = "t_b_05";
        public const string TutorialB06 = "t_b_06";
        public const string TutorialB07 = "t_b_07";
    }

    /// <summary>使用者屬性</summary>
    public static class AnalyticsUserProps
    {
        /// <summary>
        /// These are user property keys rather than event parameters. LoginMethod is
        /// "login_method", separate from the per-event "method" key in AnalyticsParams.
        /// </summary>
        public const string TestBatch = "test_batch";
        public const string IsInternal = "is_internal";
        public const string LoginMethod = "login_method";
        public const string FirstAppVersion = "first_app_version";
        public const string ServerEnv = "server_env";
    }
}
