/*
 * Holds the classes that Newtonsoft fills from server JSON for battle tables, skills, buffs and
 * results, plus IPacketHandler classes that each turn one packet into game events. Each handler's
 * Process converts the JObject to its info class and checks the status fields. On success it
 * raises a GameEvent, an EmojiEvent or a sound. In most handlers a failure shows e and ErrString
 * as a fade tip. UserNextComment.Fail is public and static, so other code can also call it to
 * leave the room with a message.
 */
using Cysharp.Threading.Tasks;
using QUAMEDOR;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Extensions;

namespace Utility
{
    [Serializable]
    public class ResetTableCard
    {
        public string Account;
        /// <summary>
        /// PosIDs and CardInfo have no initializers, so they stay null when the JSON leaves them
        /// out, unlike the lists in the classes below.
        /// </summary>
        public List<int> PosIDs;
        public List<CardInfo> CardInfo;
    }

    [Serializable]
    public class ResultAward
    {
        public string TypeKey = "";
        public string PrizeType;
        public string TargetID;
        public int Amount;
        public int After;
    }

    [Serializable]
    public class ResultActivity
    {
        public int ActivityID;
        /// <summary>
        /// Awards starts as an empty list, so an activity whose JSON has no Awards property can
        /// still be iterated.
        /// </summary>
        public List<ResultAward> Awards = new();
    }

    [Serializable]
    public class SkillHit
    {
        public int SkillID;
        public int BuffID;
        public int ReleaseID;
        public int SkillLevel;
        public int HitNumber;
        public bool HitIsEnd;
        public string ReleaseAccount = "";
        public List<HitResult> HitResult = new();
        public List<long> TimeArgs = new();
        public List<long> TotalTimeArgs = new();
    }

    [Serializable]
    public class SkillProgres
    {
        public int ReleaseID;
        public int SkillID;
        public int SkillLevel;
        public List<int> DebuffID = new();
        public int AttributesType;
        public int Damage;
        public float Health;
        public float Shield;
        public float LimitedTimeShield;
        public List<long> TimeArgs = new();
    }

    [Serializable]
    public class SkillRelease
    {
        public int ReleaseID;
        public int SkillID;
        public int SkillLevel;
        public int HitMaxCount;
        public int BeforePowerLevel;
        public int BeforePowerPercent;
        public int AffterPowerLevel;
        public int AffterPowerPercent;
        public List<long> TimeArgs = new();
        public List<long> FlyTimeArgs = new();
        public List<List<long>> HitTimeArgs = new();
    }

    /// <summary>
    /// These are string constants rather than an enum, so matching is by exact text: "Success" and
    /// "success" differ.
    /// </summary>
    public class SkillReleaseMode
    {
        public const string Success = "Success";
        public const string Fail = "Fail";
        public const string Wait = "Wait";
    }

    [Serializable]
    public class TableBuffInfo
    {
        public int BuffID;
        public int BuffReleaseID;
        public List<string> Status;
        public List<long> TimeArgs;
        public List<long> TotalTimeArgs;
        public int CurCount;
        public int MaxCount;
        public int Stack;
        public int ActivationCount;
    }

    [Serializable]
    public class CounterAttackInfo
    {
        public int ReleaseID;
        public int CurCount;
        public int MaxCount;
    }

    [Serializable]
    public class WaittingRelease
    {
        /// <summary>
        /// Six fields start at -1: ReleaseID, SelectDoneTimeUnix, SelectCount, Attack, AddHP and
        /// AntiBreak. When Newtonsoft finds no matching property it leaves the initializer in
        /// place, so -1 can be told apart from a real 0.
        /// </summary>
        public int ReleaseID = -1;
        public bool IsRunning;
        public bool IsProgresEnd;
        public bool IsAddCooldown;
        public long SelectDoneTimeUnix = -1;
        public List<int> SkillID = new();
        public int SelectCount = -1;
        public int PlayerID;
        public int Attack = -1;
        public int AddHP = -1;
        public List<int> InterruptionValue = new();
        public int AntiBreak = -1;
    }

    public class TableBoardstateComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            // ToObject leaves any field that is absent from the packet at its initializer, which
            // is why the success check below can rely on ErrString's "" default.
            var info = data.ToObject<TableBoardstateInfo>();
            // Success needs both conditions. A zero e with a non-empty ErrString takes the tip
            // branch, and so does any non-zero e.
            if (info.e == 0 && info.ErrString == "")
            {
                // The arguments are positional, so info must land in the parameter this event type
                // uses. Adding or dropping a null moves it into a different slot.
                GameEvent.Trigger(GameEventType.TableBoardstate, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, info);
            }
            else
            {
                // Example: e of 3 with ErrString "x" produces the tip "E:3||ErrString:x".
                string error = string.Format("E:{0}||ErrString:{1}", info.e, info.ErrString);
                TipEvent.Trigger(TipEventType.Fade, error);
            }
        }
    }

    [Serializable]
    public class TableBoardstateInfo
    {
        public int e;
        /// <summary>
        /// The "" default keeps the success check passing when the packet has no ErrString. An
        /// explicit JSON null overwrites it and sends the packet down the error branch.
        /// </summary>
        public string ErrString = "";
        public List<Player> Players = new();
        public List<int> RemoveBuffReleaseIDs = new();
    }

    public class TableCardInfoComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<TableCardInfo>();
            if (info.e == 0 && info.ErrString == "")
            {
                for (int index = 0; index < info.Players.Count; ++index)
                {
                    // Only entries for the local account play sounds: ModeState "Add" plays
                    // "appear" and "Delete" plays "clear_up". Two matching entries play the sound
                    // twice.
                    if (info.Players[index].Account == GameData.Inst.UserPlayerData.Account && info.Players[index].ModeState == "Add")
                        SoundEvent.Trigger(SoundEventType.PlayPath, SceneType.Battle, SoundStateType.Fight, "appear", false, false, 0f, 0f, false, null, false, null, false);
                    if (info.Players[index].Account == GameData.Inst.UserPlayerData.Account && info.Players[index].ModeState == "Delete")
                        SoundEvent.Trigger(SoundEventType.PlayPath, SceneType.Battle, SoundStateType.Fight, "clear_up", false, false, 0f, 0f, false, null, false, null, false);
                }

                // This event is raised after the sound loop, with info passed by the named
                // tableCardInfo argument instead of by position.
                GameEvent.Trigger(GameEventType.TableCardInfo, tableCardInfo: info);
            }
            else
            {
                string error = string.Format("E:{0}||ErrString:{1}", info.e, info.ErrString);
                TipEvent.Trigger(TipEventType.Fade, error);
            }
        }
    }

    public class TableCardInfoPauseComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<TableCardInfoPause>();
            if (info.e == 0 && info.ErrString == "")
            {
                for (var index = 0; index < info.Players.Count; ++index)
                {
                }

                // The whole info object travels through the named tableCardInfoPause argument.
                GameEvent.Trigger(GameEventType.TableCardInfoPause, tableCardInfoPause: info);
            }
            else
            {
                string error = string.Format("E:{0}||ErrString:{1}", info.e, info.ErrString);
                TipEvent.Trigger(TipEventType.Fade, error);
            }
        }
    }

    public class TableEmojiComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<TableEmojiInfo>();
            // There is no else branch, so a packet that fails this check raises no event and shows
            // no tip.
            if (info.e == 0 && info.ErrString == "")
            {
                EmojiEvent.Trigger(EmojiEventType.ShowEmoji, info);
            }
        }
    }

    [Serializable]
    public class TableEmojiInfo
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new();
    }

    public class TableOverTimeComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<TableOverTimeInfo>();
            // This call has a different run of nulls than the TableBoardstate call, so info
            // reaches the parameter that belongs to TableOverTime.
            if (info.e == 0 && info.ErrString == "")
                GameEvent.Trigger(GameEventType.TableOverTime, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, info);
            else
            {
                string error = string.Format("E:{0}||ErrString:{1}", info.e, info.ErrString);
                TipEvent.Trigger(TipEventType.Fade, error);
            }
        }
    }

    [Serializable]
    public class TableOverTimeInfo
    {
        public int e;
        public int OverTimeCount;
        public string ErrString = "";
    }

    public class UserEmojiComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<UserEmojiInfo>();
            // Here success is judged by IsOk alone; e and ErrString are not checked.
            if (!info.IsOk)
            {
                Debug.LogError("<錯誤貼圖>  " + info.s + " = " + info.EmojiName + " ");
                // Both outcomes pass the raw JObject data rather than the parsed info, so
                // listeners read the fields themselves.
                GameEvent.Trigger(GameEventType.UserEmojiFailed, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, data);
                return;
            }

            GameEvent.Trigger(GameEventType.UserEmoji, QuitRoomType.Null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, data);
        }
    }

    [Serializable]
    public class UserEmojiInfo
    {
        public int e;
        public string s = "";
        public bool IsOk;
        public string EmojiName;
        public string ErrString = "";
    }

    public class UserNextComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var info = data.ToObject<UserNextInfo>();
            if (info.e == 0 && info.ErrString == "")
                return;
            // A non-zero e or a non-empty ErrString is formatted the same way as the other
            // handlers' tips and handed to Fail, which leaves the room.
            string error = string.Format("E:{0}||ErrString:{1}", info.e, info.ErrString);
            Fail(error);
        }

        /// <summary>
        /// The order matters. The blocking overlay is hidden first, then the message box is started
        /// without being awaited, then QuitRoom is raised at once. As a result, leaving the room
        /// does not wait for the player to press OK.
        /// </summary>
        public static void Fail(string content)
        {
            Debug.LogWarning("[UserNextComment] user|next 失敗，離房回大廳：" + content);
            BlockEvent.Trigger(BlockEventType.HideBlock);
            ErrorMessage(content).Forget();
            GameEvent.Trigger(GameEventType.QuitRoom);
        }

        /// <summary>
        /// Because this returns UniTaskVoid and Fail calls Forget on it, the dialog runs on its own
        /// while Fail continues.
        /// </summary>
        static async Cysharp.Threading.Tasks.UniTaskVoid ErrorMessage(string content)
        {
            await BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", content, false);
        }
    }

    [Serializable]
    public class UserNextInfo
    {
        public int e;
        public bool IsOk;
        public string s = "";
        public string ErrString = "";
    }

    public class UserPVECancelComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            var userPVECancelInfo = data.ToObject<UserPVECancelInfo>();
            if (userPVECancelInfo.e != 0)
                return;
            if (userPVECancelInfo.ErrString != "")
            {
                return;
            }
        }
    }

    [Serializable]
    public class UserPVECancelInfo
    {
        public int e;
        public string s = "";
        public bool IsOk;
        public string ErrString = "";
    }
}
