/*
 * Builds the localized text for the boss-battle rule panel and places it into UI rows. Title and
 * TargetText are computed on each read from localized messages and the club settings table.
 * Sections splits one how-to message into three groups and adds a fourth group from a separate
 * mechanic message. SocietiesRuleBullets turns a message containing "/n" markers into trimmed
 * lines with their bullet marks removed, and Fill mirrors those lines onto child objects of a
 * container, creating or hiding rows as needed.
 */
using System.Collections.Generic;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 首領戰規則內容。
    ///
    /// 分組順序為：協力討伐／挑戰與消耗／排名與里程碑／本週機制。
    /// 每組為 title + 子項條列。
    /// </summary>
    public static class SocietiesBossRuleText
    {
        /// <summary>
        /// This message is formatted with the target level and the diamond cap, and its split lines
        /// are sliced by index in Sections.
        /// </summary>
        private const int MsgBodyHowTo = 31021;          // 規則內三小節
        private const int MsgHeadMechanic = 31141;
        private const int MsgBodyMechanic = 31022;       // 本週機制

        private const string TxtHeadMechanic = "本週機制";
        private const string TxtTitleInfo = "說明";
        private const string TxtSystemWeekBoss = "首領討伐戰";

        /// <summary>規則內小節拆行後的行數（31021 共 8 行）。</summary>
        private const int HowToLineCount = 8;

        private static string TxtHeadCoop => SocietiesBossDefine.Msg(31168, "協力討伐");
        private static string TxtHeadCost => SocietiesBossDefine.Msg(31169, "挑戰與消耗");
        private static string TxtHeadRank => SocietiesBossDefine.Msg(31170, "排名與里程碑");
        public static string TxtOpenDays => SocietiesBossDefine.Msg(31171, "每週六、日開放");
        public static string TxtSettleTime => SocietiesBossDefine.Msg(31172, "週一 00:00 結算");
        public static string TxtSharedHp => SocietiesBossDefine.Msg(31173, "全社共享生命值");
        private static string TxtTargetFormat => SocietiesBossDefine.Msg(31174, "標準討伐目標：第 {0} 階");
        public static string TxtSeqTicket => SocietiesBossDefine.Msg(31138, "挑戰券");
        public static string TxtSeqCompensate => SocietiesBossDefine.Msg(31139, "補償券");
        public static string TxtSeqDiamond => SocietiesBossDefine.Msg(31175, "鑽石追加");
        public static string Title
        {
            get
            {
                string system = SocietiesBossDefine.Msg(31013, TxtSystemWeekBoss);
                string info = SocietiesBossDefine.Msg(8325, TxtTitleInfo);
                // CJK locales join the two parts directly, and other locales put a space between
                // them.
                return LocalizationMGR.IsCjkLocale ? system + info : system + " " + info;
            }
        }

        public static string TargetText
        {
            get
            {
                // The level falls back to 0 when the settings table or its Setting is not loaded.
                return string.Format(TxtTargetFormat, Singleton<ClubSettingTable>.Inst?.Setting?.KING_TARGET_LV ?? 0);
            }
        }

        public static Section[] Sections
        {
            get
            {
                // Both values default to 0 when the table or Setting is null, so the how-to text
                // is still formatted.
                int target = Singleton<ClubSettingTable>.Inst?.Setting?.KING_TARGET_LV ?? 0;
                int diamondMax = Singleton<ClubSettingTable>.Inst?.Setting?.DIAMOND_RUN_MAX ?? 0;
                List<string> lines = SplitLines(
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(
                        MsgBodyHowTo.ToString(), target, diamondMax));

                // A new array is built on every read, so a caller that changes the returned
                // sections does not affect later reads.
                Section[] sections = new Section[]
                {
                    new Section { Head = TxtHeadCoop },
                    new Section { Head = TxtHeadCost },
                    new Section { Head = TxtHeadRank },
                    new Section
                    {
                        Head = SocietiesBossDefine.Msg(MsgHeadMechanic, TxtHeadMechanic),
                        Lines = SplitLines(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                            MsgBodyMechanic.ToString()))
                    }
                };

                // With exactly 8 lines, index 0 goes into no section. Indices 1-2 go to Coop, 3-4
                // go to Cost and 5-7 go to Rank.
                if (lines.Count == HowToLineCount)
                {
                    sections[0].Lines = lines.GetRange(1, 2);
                    sections[1].Lines = lines.GetRange(3, 2);
                    sections[2].Lines = lines.GetRange(5, 3);
                    return sections;
                }

                // 行數與切片不一致時，先把全文收於第一節，避免空白
                sections[0].Lines = lines;
                return sections;
            }
        }

        private static List<string> SplitLines(string text)
        {
            return SocietiesRuleBullets.Split(text);
        }

        public class Section
        {
            public string Head;
            /// <summary>
            /// Starts as an empty list, so a section that gets no lines is never null. Cost and
            /// Rank in the fallback case are examples.
            /// </summary>
            public List<string> Lines = new List<string>();
        }
    }

    /// <summary>表內 "/n" 條列拆 content；去掉句首 “・ •”。</summary>
    public static class SocietiesRuleBullets
    {
        /// <summary>
        /// The marks are checked in order and only the first match is removed. "- " needs the
        /// trailing space, so "-5" is left as it is.
        /// </summary>
        private static readonly string[] BulletMarks = { "・", "•", "- " };

        /// <summary>
        /// This is a literal slash followed by n in the message text, not an escape sequence.
        /// </summary>
        private const string MsgLineBreak = "/n";

        private const string LineTextName = "txt_Line";

        public static List<string> Split(string text)
        {
            List<string> lines = new List<string>();
            // Null or empty input returns an empty list rather than null.
            if (string.IsNullOrEmpty(text))
            {
                return lines;
            }

            // Example: "・A/n/n• B" splits into "・A", "" and "• B". Trimming and stripping then
            // give ["A", "B"], and the empty middle part is dropped.
            string[] parts = text.Replace(MsgLineBreak, "\n").Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                string line = parts[i].Trim();
                line = StripBulletMark(line);
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }

            return lines;
        }

        private static string StripBulletMark(string line)
        {
            for (int i = 0; i < BulletMarks.Length; i++)
            {
                if (line.StartsWith(BulletMarks[i], System.StringComparison.Ordinal))
                {
                    // The text after the mark is trimmed again, so "•   B" yields "B".
                    return line.Substring(BulletMarks[i].Length).TrimStart();
                }
            }

            return line;
        }

        /// <summary>
        /// 依 lines 填入 body（複用 template 子 prefab，自動增減）。
        /// </summary>
        public static void Fill(UnityEngine.Transform body, UnityEngine.GameObject template, List<string> lines)
        {
            // lines must be non-null. A missing container or template makes the call do nothing.
            if (body == null || template == null)
            {
                return;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                // Existing children are reused by index. A new row is cloned under body,
                // positioned relative to it, only when there are more lines than children.
                UnityEngine.GameObject go = i < body.childCount
                    ? body.GetChild(i).gameObject
                    : UnityEngine.Object.Instantiate(template, body, false);
                go.SetActive(true);

                UnityEngine.UI.Text text = go.transform.Find(LineTextName)?.GetComponent<UnityEngine.UI.Text>();
                // A row with no txt_Line child carrying a Text stays active, but its text is not
                // updated.
                if (text != null)
                {
                    LegacyTextWrap.SetText(text, lines[i], text.fontSize);
                }
            }

            // Rows past the line count are hidden, not destroyed, so later calls can reuse them.
            // For example, 5 children and 3 lines hides children 3 and 4.
            for (int i = lines.Count; i < body.childCount; i++)
            {
                body.GetChild(i).gameObject.SetActive(false);
            }
        }
    }
}
