/*
 * Holds one club log entry and turns its numeric action code into an enum and display text.
 * ParseAction maps a server action word to the code stored in Action. ActionValue maps that code
 * to SocietiesLogAction. ActionText picks a localized template for each action and strips the
 * nickname placeholder, leaving only the action phrase.
 */
using System;

namespace Lobby
{
    /// <summary>
    /// 社團日志 — 單筆操作紀錄 (查社團管理員操作日志 socialLogList)。
    /// </summary>
    [Serializable]
    public class SocietiesLogInfo
    {
        /// <summary>暱稱</summary>
        public string Nickname;

        /// <summary>操作類型編碼 (1加入 / 2退出 / 3踢除)，對應 socialLogList[*].action。</summary>
        public int Action;

        /// <summary>伺服器時間戳 (成員加入時間 / 社團日志時間)</summary>
        public long Time;

        /// <summary>Action 編碼對應列舉。</summary>
        public SocietiesLogAction ActionValue
        {
            get
            {
                // Any code other than 1, 2 or 3 becomes None, including the 0 that ParseAction
                // returns for unknown words.
                switch (Action)
                {
                    case 1:
                        return SocietiesLogAction.Join;
                    case 2:
                        return SocietiesLogAction.Leave;
                    case 3:
                        return SocietiesLogAction.Kick;
                    default:
                        return SocietiesLogAction.None;
                }
            }
        }

        /// <summary>「暱稱 加入/退出/踢除社團」顯示文字 (訊息模板去掉暱稱佔位符)。</summary>
        public string ActionText
        {
            get
            {
                switch (ActionValue)
                {
                    case SocietiesLogAction.Join:
                        return ActionPart(MsgJoin, TxtJoin);
                    case SocietiesLogAction.Leave:
                        return ActionPart(MsgLeave, TxtLeave);
                    case SocietiesLogAction.Kick:
                        return ActionPart(MsgKick, TxtKick);
                    default:
                        // None yields an empty string rather than a template.
                        return string.Empty;
                }
            }
        }

        private const string MsgJoin = "847";
        private const string MsgLeave = "31955";
        private const string MsgKick = "31956";
        private const string TxtJoin = "{0} 已加入社團";
        private const string TxtLeave = "{0} 已退出社團";
        private const string TxtKick = "{0} 已被踢除";
        private const string NicknameToken = "{0}";

        private static string ActionPart(string messageID, string fallback)
        {
            // Removes the {0} placeholder and trims the space left behind; with the fallback "{0}
            // 已加入社團" the result is "已加入社團". A template without {0} is only trimmed.
            return SocietiesReviewDefine.Localized(messageID, fallback).Replace(NicknameToken, string.Empty).Trim();
        }

        /// <summary>將伺服器 action 字串 (加入/退出/踢除) 轉為編碼 (1/2/3)。</summary>
        public static int ParseAction(string action)
        {
            // Matching is exact, so null or any other string falls to default and returns 0.
            switch (action)
            {
                case "加入":
                    return 1;
                case "退出":
                    return 2;
                case "踢除":
                    return 3;
                default:
                    return 0;
            }
        }
    }
}
