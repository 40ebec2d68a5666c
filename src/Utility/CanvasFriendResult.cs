/*
 * Shows the end-of-match screen for friend battles. It listens for CanvasFriendResultEvent to show
 * or hide itself, and for the lobby's BackLogin event to hide. On show, the player's ResultType
 * picks the title sprite and a Spine animation from the current skin, which plays once and then
 * loops. The buttons leave the room, ask for a rematch by re-inviting the opponent or by reopening
 * matchmaking, or open the result-data canvas. RegisterEvent and UnregisterEvent pair the
 * subscriptions, and InitializeData starts the canvas hidden.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Spine;
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class CanvasFriendResult : BaseUIController, IEventListener<CanvasFriendResultEvent>, IEventListener<LobbyEvent>
    {
        //UI
        private Image _imgResult;
        private SkeletonGraphic spine_winlose;

        /// <summary>
        /// This list is indexed by ResultType, so it needs at least three entries: defeat at 0,
        /// victory at 1 and tie at 2.
        /// </summary>
        public List<Sprite> sprites;

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.BackLogin:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(CanvasFriendResultEvent events)
        {
            switch (events.Type)
            {
                case CanvasFriendResultEventType.ShowCanvas:
                    string resultType = "";
                    // Any ResultType other than 0, 1 or 2 keeps the previous sprite and leaves
                    // resultType empty.
                    switch (events.PlayerResult.ResultType)
                    {
                        case 0:
                            _imgResult.sprite = sprites[0];
                            resultType = "defeat";
                            break;
                        case 1:
                            _imgResult.sprite = sprites[1];
                            resultType = "victory";
                            break;
                        case 2:
                            _imgResult.sprite = sprites[2];
                            resultType = "tie";
                            break;
                    }
                    //結算動畫
                    var data = GameSkinCacheData.Inst.GetSkinInfo(true)?.Character_DataAsset;
                    if (data != null)
                    {
                        spine_winlose.skeletonDataAsset = data;
                        // Initialize(true) rebuilds the skeleton from the newly assigned asset, so
                        // the animation names below are looked up in that skin.
                        spine_winlose.Initialize(true);
                        // Example: ResultType 1 plays "end_game_screen_victory" once. Its Complete
                        // handler then switches track 0 to "end_game_screen_victory_loop",
                        // looping.
                        spine_winlose.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += delegate (TrackEntry v)
                        {
                            spine_winlose.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true);
                        };
                    }

                    ShowCanvas();
                    break;

                case CanvasFriendResultEventType.HideCanvas:
                    HideCanvas();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            //標題
            _imgResult = Utilities.Select(RootTransformCache, transform, "img_Result").GetComponent<Image>();

            spine_winlose = Utilities.Select(RootTransformCache, transform, "spine_winlose").GetComponent<SkeletonGraphic>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, "btn_BackLobby").GetOrAddComponent<ClickEventWithSound>().OnClickCall = DoBackLobby;
            CloseHintFlash.Attach(Utilities.Select(RootTransformCache, transform, "btn_BackLobby").transform.Find("txt_Black"));
            Utilities.Select(RootTransformCache, transform, "btn_Again").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickAgain;
            Utilities.Select(RootTransformCache, transform, "btn_ResultData").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickResultData;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasFriendResultEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasFriendResultEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void DoBackLobby()
        {
            // If EnterRecord is set it is cleared; both branches then raise QuitRoom.
            if (CacheData.Inst.EnterRecord)
            {
                CacheData.Inst.EnterRecord = false;
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
            else
            {
                GameEvent.Trigger(GameEventType.QuitRoom);
            }
        }

        private void OnClickAgain()
        {
            // A non-empty FriendInviterAccount marks a friend-invite match, which is rematched by
            // inviting the opponent again; otherwise matchmaking is reopened.
            if (GameData.Inst.TableInitInfo.FriendInviterAccount != "")
            {
                for (int i = 0; i < GameData.Inst.TableResultInfo.Players.Count; i++)
                {
                    if (GameData.Inst.TableResultInfo.Players[i].Account == GameData.Inst.EnemyPlayerData.Account)
                    {
                        // The delegate runs later and reads the loop variable i, which is shared
                        // across iterations. The break right after keeps i at the opponent's
                        // index, so moving or removing it would send a different PlayerID.
                        BaseCreate.Inst.CloneInviteFriendPK(delegate
                        {
                            BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite,
                                GameData.Inst.TableResultInfo.Players[i].PlayerID);
                        });
                        break;
                    }
                }
            }
            else
            {
                // Each Clone call starts the next step in its callback, so the three canvases are
                // created in order before OpenFightMatchCharacter is raised.
                BaseCreate.Inst.CloneQualifyingRoundMatchCharacter(delegate
                {
                        BaseCreate.Inst.CloneFightMatchCharacter(delegate
                        {
                            BaseCreate.Inst.CloneFightLoading(delegate
                            {
                                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OpenFightMatchCharacter);
                            });
                        });
                });
            }
        }

        private void OnClickResultData()
        {
            CanvasResultDataEvent.Trigger(CanvasResultDataEventType.ShowCanvasTest);
        }
    }

    //廣播事件
    public struct CanvasFriendResultEvent
    {
        public CanvasFriendResultEventType Type;
        public Player PlayerResult;
        public List<ResultAward> Awards;

        /// <summary>
        /// One static instance is reused. Each Trigger overwrites Type and PlayerResult before
        /// sending, and Awards is not assigned here.
        /// </summary>
        private static CanvasFriendResultEvent _event;

        /// <summary>
        /// PlayerResult defaults to null, which is enough for HideCanvas. ShowCanvas reads
        /// PlayerResult.ResultType, so it needs a player.
        /// </summary>
        public static void Trigger(CanvasFriendResultEventType type, Player playerResult = null )
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify(_event);
        }
    }
}
