/*
 * Binds one invitee row's child objects once in the constructor, then Set fills them from an
 * InviteeData. A valid invitee shows its bind date, the done icon and the done text; any other
 * invitee shows its score against the threshold and the ongoing text. Every Set recomputes the
 * state label's layout width from both possible state strings, so rows in either state reserve the
 * same width. An optional debug line adds score, threshold and validation time, and the separator
 * line is hidden on the last row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

using Utility.Extensions;

namespace Lobby
{
    /// <summary>
    /// 受邀者列表項目（暱稱 + 進度 + 狀態）。
    /// </summary>
    public class InviteeItem
    {
        /// <summary>
        /// Both formats go through FormatTime after conversion to device local time; in .NET custom
        /// formats '/' is replaced by the current culture's date separator.
        /// </summary>
        private const string DATE_FORMAT = "yyyy/MM/dd";
        private const string DEBUG_TIME_FORMAT = "MM/dd HH:mm";
        // 狀態文字寬度額外留白
        private const float STATE_PADDING = 16f;

        // 狀態文字顏色：未達成用青藍色；已達成用綠色
        private static readonly Color DoneColor = new Color32(0x4F, 0x79, 0x63, 0xFF);
        private static readonly Color OngoingColor = new Color32(0x68, 0x7F, 0x8B, 0xFF);

        private readonly GameObject _root;
        private readonly Text _txtLetter;
        private readonly Text _txtName;
        private readonly Text _txtSub;

        private readonly GameObject _imgStateDone;
        private readonly Text _txtState;
        private readonly LayoutElement _stateLayout;
        private readonly float _stateMinWidth;
        private readonly Text _txtDebug;
        private readonly GameObject _imgLine;
        /// <summary>
        /// Per-instance lookup cache handed to the shared Select helper together with _root, so
        /// each row keeps its own.
        /// </summary>
        private readonly Dictionary<string, GameObject> _rootCache = new Dictionary<string, GameObject>();

        private static string TxtScore => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("9059");
       private static string TxtOngoing => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("9074");
        private static string TxtDone => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("9075");

        public InviteeItem(GameObject root)
        {
            _root = root;
            _txtLetter = Select("txt_Letter").GetOrAddComponent<Text>();
            _txtName = Select("txt_Name").GetOrAddComponent<Text>();
            _txtSub = Select("txt_Sub").GetOrAddComponent<Text>();

            _imgStateDone = Select("img_StateDone");
            _txtState = Select("txt_State").GetOrAddComponent<Text>();
            _stateLayout = Select("img_State").GetOrAddComponent<LayoutElement>();
            // Read before any Set writes minWidth, so it holds the prefab's value and serves as
            // the floor in StateWidth; reading it later would let the floor grow to the last
            // computed width.
            _stateMinWidth = _stateLayout.minWidth;
            _txtDebug = Select("txt_Debug").GetOrAddComponent<Text>();
            _imgLine = Select("img_Line");
        }

        public void SetActive(bool active)
        {
            if (_root.activeSelf != active)
            {
                _root.SetActive(active);
            }
        }

        /// <summary>
        /// 依達成狀態設定文字與顏色。
        /// 已達成：sub 顯示綁定日期，狀態顯示「已達成 ✓」；
        /// 未達成：sub 顯示分數與門檻，狀態顯示「進行中」。
        /// </summary>
        public void Set(InviteeData data, int threshold, bool showDebug, bool isLast)
        {
            _txtName.text = data.NickName ?? string.Empty;
            // String.Format receives Score and threshold as arguments 0 and 1 of the localized
            // score text.
            _txtSub.text = data.Valid
                ? FormatTime(data.BindTime, DATE_FORMAT)
                : string.Format(TxtScore, data.Score, threshold);

            _imgStateDone.SetActive(data.Valid);
            _txtState.color = data.Valid ? DoneColor : OngoingColor;
            _txtState.text = data.Valid
                ? $"{TxtDone} ✓"
                : TxtOngoing;

            float width = StateWidth();
            _stateLayout.minWidth = width;
            _stateLayout.preferredWidth = width;

            _imgLine.SetActive(!isLast);

            _txtDebug.gameObject.SetActive(showDebug);
            if (showDebug)
            {
                // A ValidTime of zero or less prints a dash instead of converting the epoch.
                string validText = data.ValidTime > 0
                    ? FormatTime(data.ValidTime, DEBUG_TIME_FORMAT)
                    : "-";
                _txtDebug.text = $"{data.Score}/{threshold} {validText}";
            }
            // Uses the label text rather than data.NickName, so a null nickname has already become
            // an empty string and yields an empty letter.
            _txtLetter.text = FirstLetter(_txtName.text);
        }

        /// <summary>
        /// 狀態文字寬度：取「已達成」與「進度」兩種狀態字串中較寬者，讓兩項目的圖示與橫線對齊。
        /// </summary>
        private float StateWidth()
        {
            var settings = _txtState.GetGenerationSettings(Vector2.zero);
            var generator = _txtState.cachedTextGeneratorForLayout;

            float doneWidth = generator.GetPreferredWidth($"{TxtDone} ✓", settings);
            float ongoingWidth = generator.GetPreferredWidth(TxtOngoing, settings);
            // The generator reports pixels, so dividing by pixelsPerUnit converts to layout units;
            // for example 96 px and 80 px at 1 unit give 96, plus 16 padding is 112, which is kept
            // unless the prefab minimum is larger.
            float contentWidth = Mathf.Max(doneWidth, ongoingWidth) / _txtState.pixelsPerUnit;

            return Mathf.Max(_stateMinWidth, contentWidth + STATE_PADDING);
        }

        private static string FirstLetter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // 依完整文字元素取第一個（支援代理對/組合字元）
            return StringInfo.GetNextTextElement(name);
        }

        private static string FormatTime(long ms, string format)
        {
            // ms counts milliseconds since the Unix epoch in UTC; ToLocalTime shifts it into the
            // device time zone before formatting.
            var dateTime = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            return dateTime.ToString(format);
        }

        private GameObject Select(string name)
        {
            return Utility.Other.Utilities.Select(_rootCache, _root.transform, name);
        }
    }
}
