/*
 * Loads the server's spec tables while the opening flow is in the Spec state. On entry it starts a
 * fresh cancellation scope, caches the scene's MessageTable and requests the spec list. The
 * response event either starts the background loader or offers a retry. The loader decompresses
 * and saves each table in turn, spreading the work across frames, and then saves the message table
 * on the main thread. Success triggers Complate and sets up language and in-app purchases. A fatal
 * error triggers Failed and shows a dialog that quits the game. Leaving the state cancels any load
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.FSM;
using Utility.Singleton;

namespace Opening
{
    //---------------------------------------------------------
    public class SpecCheckState : IState, IEventListener<SpecListResponseEvent>
    //---------------------------------------------------------
    {
        //    Fields    
        const int SpecLoadYieldInterval = 2;

        /// <summary>
        /// Created in OnEnter and set to null in OnExit, so null means the state has been left;
        /// RetryAsync checks exactly this.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// The MessageTable on the LocalizationUpdate object. It stays null if that object is
        /// missing at entry, and is looked up again just before the message save.
        /// </summary>
        MessageTable _messageTable;

        //    Properties    
        public FSState         State { get; set; }

        //    Public Methods    
        public void OnEnter( string prevState )
        {
            // Subscribes before the request below is sent, so a response raised while sending is
            // still received.
            EventMGR.Subscribe<SpecListResponseEvent>( this );
            // Guards re-entry: any source still present is cancelled and disposed, so a load from
            // an earlier visit cannot keep writing tables.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // GameObject.Find returns null when no active object has this name; that case is
            // allowed here and handled in the message step.
            var localizationGo = GameObject.Find( "LocalizationUpdate" );
            _messageTable = localizationGo != null ? localizationGo.GetComponent<MessageTable>() : null;

            // Only sends the request; the outcome arrives later through OnEventTrigger.
            SpecListEvent.Trigger( SpecListRequestEventType.DoSpecListAPI );
        }
        public void OnExit( string nextState )
        {
            // Unsubscribing and cancelling stops further responses and ends any loader or save
            // awaiting this token. A running load exits quietly through its
            // OperationCanceledException catch.
            EventMGR.UnSubscribe<SpecListResponseEvent>( this );
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
        public void OnUpdate() {}

        // 解壓+解析若同步執行會凍結 UI，這裡改為 fire-and-forget
        // 的背景工作：內部每處理固定數量的表格 idle 一次，讓 main thread 有空隙跑 UI。
        public void OnEventTrigger( SpecListResponseEvent events )
        {
            switch( events.Type )
            {
            case SpecListResponseEventType.OnSpecListComplete:
                RunSpecListAsync( events.SpecListResponseData.c ).Forget();
                break;
            case SpecListResponseEventType.OnSpecListFailed:
                // A failed request is not fatal: the player is prompted, and the request is sent
                // again unless the state was left meanwhile.
                RetryAsync().Forget();
                break;
            }
        }

        async UniTaskVoid RunSpecListAsync( SpecListResponseData.SpecListData data )
        {
            // The token is captured once. If _cts is already null because the state was left,
            // CancellationToken.None is used.
            var ct = _cts?.Token ?? CancellationToken.None;
            try
            {
                // Each job pairs a table name, its compressed string from the response, and the
                // action that stores the decompressed text. Jobs run one at a time in list order.
                var jobs = new List<Job>( 35 )
                {
                    new Job( "AccountUpLvs",        data.AccountUpLvs,        v => Singleton<AccountUpLvTable>.Inst.SaveData( v ) ),
                    new Job( "Achievements",        data.Achievements,        v => Singleton<AchievementTable>.Inst.SaveData( v ) ),
                    new Job( "Buffs",               data.Buffs,               v => Singleton<BuffTable>.Inst.SaveData( v ) ),
                    new Job( "Boards",              data.Boards,              v => Singleton<BoardTable>.Inst.SaveData( v ) ),
                    new Job( "Cards",               data.Cards,               v => Singleton<CardTable>.Inst.SaveData( v ) ),
                    new Job( "Characters",          data.Characters,          v => Singleton<CharacterTable>.Inst.SaveData( v ) ),
                    new Job( "CharactersLvs",       data.CharactersLvs,       v => Singleton<CharacterLevelTable>.Inst.SaveData( v ) ),
                    new Job( "CharactersVersion",   data.CharactersVersion,   v => Singleton<CharactersVersionTable>.Inst.SaveData( v ) ),
                    new Job( "ChapterMains",        data.ChapterMains,        v => Singleton<ChapterMainsTable>.Inst.SaveData( v ) ),
                    new Job( "ChapterCharacters",   data.ChapterCharacters,   v => Singleton<ChapterCharactersTable>.Inst.SaveData( v ) ),
                    new Job( "KeySetting",          data.GetKeySetting(),     v =>
                    {
                        // The one decompressed KeySetting string is passed to three settings
                        // tables in turn.
                        Singleton<ClubSettingTable>.Inst.SaveData( v );
                        Singleton<FightingSettingTable>.Inst.SaveData( v );
                        Singleton<SignInviteSettingTable>.Inst.SaveData( v );
                    } ),
                    new Job( "ClubUpLvs",           data.ClubUpLvs,           v => Singleton<ClubUpLvTable>.Inst.SaveData( v ) ),
                    new Job( "ClubDayBosses",       data.ClubDayBosses,       v => Singleton<ClubDayBossTable>.Inst.SaveData( v ) ),
                    new Job( "ClubWeekBosses",      data.ClubWeekBosses,      v => Singleton<ClubWeekBossTable>.Inst.SaveData( v ) ),
                    new Job( "ClubRaceNpcs",        data.ClubRaceNpcs,        v => Singleton<ClubRaceNpcTable>.Inst.SaveData( v ) ),
                    new Job( "DisableLanguage",     data.DisableLanguage,     v => Singleton<DisableLanguageTable>.Inst.SaveData( v ) ),
                    new Job( "GachaExchange",       data.GachaExchange,       v => Singleton<GachaExchangeTable>.Inst.SaveData( v ) ),
                    new Job( "Items",               data.Items,               v => Singleton<ItemTable>.Inst.SaveData( v ) ),
                    new Job( "Icon",                data.Icon,                v => Singleton<IconTable>.Inst.SaveData( v ) ),
                    new Job( "Monsters",            data.Monsters,            v => Singleton<MonsterTable>.Inst.SaveData( v ) ),
                    new Job( "Missions",            data.Missions,            v => Singleton<MissionsTable>.Inst.SaveData( v ) ),
                    new Job( "MissionExps",         data.MissionExps,         v => Singleton<MissionsExpTable>.Inst.SaveData( v ) ),
                    new Job( "MonthlyCards",        data.MonthlyCards,        v => Singleton<MonthlyDayTable>.Inst.SaveData( v ) ),
                    new Job( "PassTickets",         data.PassTickets,         v => Singleton<PassTicketsTable>.Inst.SaveData( v ) ),
                    new Job( "Prizes",              data.Prizes,              v => Singleton<PrizeTable>.Inst.SaveData( v ) ),
                    new Job( "ClubPrizes",          data.ClubPrizes,          v => Singleton<ClubPrizeTable>.Inst.SaveData( v ) ),
                    new Job( "ClubPlanUpLvs",       data.ClubPlanUpLvs,       v => Singleton<ClubPlanUpLvTable>.Inst.SaveData( v ) ),
                    new Job( "Ranks",               data.Ranks,               v => Singleton<RankTable>.Inst.SaveData( v ) ),
                    new Job( "Skills",              data.Skills,              v => Singleton<SkillTable>.Inst.SaveData( v ) ),
                    new Job( "Stores",              data.Stores,              v => Singleton<StoreTable>.Inst.SaveData( v ) ),
                    new Job( "Scenes",              data.Scenes,              v => Singleton<SceneTable>.Inst.SaveData( v ) ),
                    new Job( "Storys",              data.Storys,              v => Singleton<StoryTable>.Inst.SaveData( v ) ),
                    new Job( "Skins",               data.Skins,               v => Singleton<SkinTable>.Inst.SaveData( v ) ),
                    new Job( "SkillUpLvs",          data.SkillUpLvs,          v => Singleton<SkillUpLevelTable>.Inst.SaveData( v ) ),
                    new Job( "Scores",              data.Scores,              v => Singleton<ScoreTable>.Inst.SaveData( v ) ),
                    new Job( "SkillsDraws",         data.SkillsDraws,         v => Singleton<SkillPerformanceTable>.Inst.SaveData( v ) ),
                    new Job( "WeeklyCards",         data.WeeklyCards,         v => Singleton<WeeklyDayTable>.Inst.SaveData( v ) ),
                    new Job( "Seasons",             data.Seasons,             v => Singleton<SeasonTable>.Inst.SaveData( v ) ),
                    new Job( "SeasonEvents",        data.SeasonEvents,        v => Singleton<SeasonEventTable>.Inst.SaveData( v ) ),
                    new Job( "SeasonMissions",      data.SeasonMissions,      v => Singleton<SeasonMissionTable>.Inst.SaveData( v ) ),
                    new Job( "MiniGameLevels",      data.MiniGameLevels,      v => Singleton<MiniGameLevelTable>.Inst.SaveData( v ) ),
                };

                var counter = 0;
                foreach( var job in jobs )
                {
                    // Checked before each table, so cancellation stops the loop between tables.
                    ct.ThrowIfCancellationRequested();
                    var startTime = Time.realtimeSinceStartup;
                    try
                    {
                        // Awaited, so the next job starts only after this job's
                        // decompress-and-save call has completed.
                        await Singleton<Gzip>.Inst.DecompressAndProcessOnThreadPoolAsync( job.Compressed, job.Save, ct );
                    }
                    catch( OperationCanceledException ) { throw; }
                    catch( Exception e )
                    {
                        // A failure other than cancellation is recorded as "<name> _ False" in the
                        // TableCheck list and logged. Only names accepted by
                        // TableCheck.IsCriticalTable rethrow and abort the whole load; the rest
                        // are skipped. Cancellation is rethrown first, so it never counts as a
                        // table failure.
                        Singleton<TableCheck>.Inst.CheckTableList.Add( $"{job.Name} _ False" );
                        Debug.LogError( $"[SpecCheck] {job.Name} 載入失敗：{e}" );
                        if( TableCheck.IsCriticalTable( job.Name ) )
                            throw;
                    }
                    // A job that took over 0.016 s, about one frame at 60 fps, gets an extra yield
                    // to the next Update.
                    if( Time.realtimeSinceStartup - startTime > 0.016f )
                        await UniTask.Yield( PlayerLoopTiming.Update, ct );
                    counter++;
                    // With SpecLoadYieldInterval at 2, the loop yields after jobs 2, 4, 6 and so
                    // on, even when they were fast. If job 2 took 0.03 s, it yields twice: once
                    // above, and once here because counter becomes 2.
                    if( counter % SpecLoadYieldInterval == 0 )
                        await UniTask.Yield( PlayerLoopTiming.Update, ct );
                }

                // MessageTable 需要 main thread 保存：先在背景解壓，再切回 main 寫檔。
                await Singleton<Gzip>.Inst.DecompressAndProcessStreamAsync( data.Messages, v =>
                {
                    // Repeats the scene lookup in case LocalizationUpdate appeared after OnEnter
                    // ran.
                    if( _messageTable == null )
                    {
                        var go = GameObject.Find( "LocalizationUpdate" );
                        _messageTable = go != null ? go.GetComponent<MessageTable>() : null;
                    }
                    if( _messageTable == null )
                    {
                        // A missing table is fatal: the quitting dialog is shown, Failed is
                        // triggered, and the return skips the save.
                        FailedMessage( "LocalizationUpdate 物件不存在，請檢查場景初始化流程" ).Forget();
                        State.Trigger( OpeningState.Failed.ToString() );
                        return;
                    }
                    // Not awaited. The save runs separately, so this method can finish before the
                    // message table is stored, and exceptions inside the save are outside this
                    // try.
                    SaveMessageTableAsync( v, ct ).Forget();
                }, ct );
            }
            catch( OperationCanceledException ) { }
            catch( Exception e )
            {
                // Reached through a critical table failure or a failure in the message step.
                // Cancellation is caught separately, so leaving the state never shows this dialog.
                Debug.LogException( e );
                FailedMessage( InitFailedText() ).Forget();
                State.Trigger( OpeningState.Failed.ToString() );
            }
        }

        async UniTaskVoid SaveMessageTableAsync( string json, CancellationToken ct )
        {
            // Returns to Unity's main thread before touching _messageTable and the state machine;
            // it throws instead if the state is left first.
            await UniTask.SwitchToMainThread( ct );
            // SaveData reports through a callback, so a completion source turns it into something
            // awaitable, and saved keeps the callback's ok flag.
            var tcs = new UniTaskCompletionSource();
            var saved = false;
            _messageTable.SaveData( json, ok =>
            {
                saved = ok;
                tcs.TrySetResult();
            } );
            // External cancellation ends the wait when the state is left, even if the callback
            // never fires; the await then throws and nothing below runs.
            await tcs.Task.AttachExternalCancellation( ct );
            if( !saved )
            {
                FailedMessage( InitFailedText() ).Forget();
                State.Trigger( OpeningState.Failed.ToString() );
                return;
            }
            // Complate is requested before the setup below, so the language switch and purchase
            // registration follow the transition request.
            State.Trigger( OpeningState.Complate.ToString() );

            // Applies the language stored in LocalConfig now that the message table has been
            // saved.
            MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.SetLanguage( Singleton<LocalConfig>.Inst.GetData().Language );
            Singleton<IapOrphanRecovery>.Inst.Enable();
            // Product codes come from StoreTable, which the Stores job above fills, so this step
            // depends on that job's data.
            Singleton<IapManager>.Inst.Register( Singleton<StoreTable>.Inst.GetRealMoneyProductCodes() );
        }
        async UniTaskVoid RetryAsync()
        {
            // Ends the waiting indicator before showing the retry prompt.
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult( string.Empty,
                FallbackText.Get(string.Empty, "網路連線失敗，請稍後再試", "网络连线失败，请稍后再试", "Connection failed. Please try again later."),
                FallbackText.Get(string.Empty, "重試", "重试", "Retry") );
            // If the player answers after the state was left, _cts is null and no new request is
            // sent.
            if( _cts == null ) return;
            SpecListEvent.Trigger( SpecListRequestEventType.DoSpecListAPI );
        }
        /// <summary>
        /// Shared fatal message for load failures and message-save failures, with Traditional
        /// Chinese, Simplified Chinese and English fallbacks.
        /// </summary>
        static string InitFailedText()
        {
            return FallbackText.Get( "7055", "資料初始化失敗，請重開遊戲", "数据初始化失败，请重启游戏", "Data initialization failed; please restart the game" );
        }
        async UniTaskVoid FailedMessage( string msg )
        {
            WaitingEvent.Trigger( WaitingEventType.EndWaiting, false );
            // Application.Quit runs once the OK window closes, so every caller ends the game.
            // Callers trigger Failed without waiting for this dialog.
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult( "", msg, false );
            Application.Quit();
        }

        /// <summary>
        /// One table load: the name used for logging and TableCheck, the compressed text, and the
        /// action that stores the result.
        /// </summary>
        struct Job
        {
            public string              Name;
            public string              Compressed;
            public Action<string>      Save;

            public Job( string name, string compressed, Action<string> save )
            {
                Name = name;
                Compressed = compressed;
                Save = save;
            }
        }
    }
}
