/*
 * Fills the skill tip panel and places it above a selected card. Initialization resolves the three
 * Text nodes and both RectTransforms, and it must run before SetInfo or SetPosition. SetInfo
 * writes the name, the content and the anti-break line, then forces a layout rebuild so the
 * panel's height matches the new text. SetPosition then uses that height and the card's board
 * column to set the panel's local position.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 技能提示元件
    /// 顯示位置為選牌牌的上方
    /// </summary>
    public class SkillTipItem : MonoBehaviour
    {
        // Node name keys for cached lookup
        private const string TEXT_NAME_KEY = "Text_name";
        private const string TEXT_ANTI_BREAK_VALUE_KEY = "Text_antiBreakValue";
        private const string TEXT_CONTENT_KEY = "Text_content";

        // Anti break value label localization key
        private const string LOC_ANTI_BREAK_LABEL = "91";

        // Height multiplier to offset the tip above the selected card
        private const float HEIGHT_MULTIPLIER = 0.6f;

        // Card grid: row size
        private const int BOARD_ROW_SIZE = 4;

        // Card grid: leftmost column offset
        private const float FIRST_COLUMN_OFFSET_X = 100f;

        // Card grid: rightmost column offset
        private const float LAST_COLUMN_OFFSET_X = 70f;

        // Column indices in the card grid
        private const int FIRST_COLUMN_INDEX = 0;
        /// <summary>
        /// A position's column is index modulo BOARD_ROW_SIZE, so with four per row, indices 0, 4
        /// and 8 fall in the first column and 3, 7 and 11 in the last.
        /// </summary>
        private const int LAST_COLUMN_INDEX = 3;

        private Text _title;
        private Text _textAntiBreakValue;
        private Text _content;

        private RectTransform _rectTransform;
        /// <summary>
        /// RectTransform of the content text, rebuilt before the panel so the panel can size itself
        /// to the new text.
        /// </summary>
        private RectTransform _rectTextContent;

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialization()
        {
            // Nodes are looked up by name through RootTransformCache, which starts empty for each
            // instance.
            _title = Utilities.Select(RootTransformCache, transform, TEXT_NAME_KEY).GetComponent<Text>();
            _textAntiBreakValue = Utilities.Select(RootTransformCache, transform, TEXT_ANTI_BREAK_VALUE_KEY).GetComponent<Text>();
            _content = Utilities.Select(RootTransformCache, transform, TEXT_CONTENT_KEY).GetComponent<Text>();

            _rectTransform = GetComponent<RectTransform>();
            _rectTextContent = _content.GetComponent<RectTransform>();
        }

        /// <summary>
        /// 設置資訊
        /// </summary>
        /// <param name="skillType">技能型態</param>
        /// <param name="title">技能名稱</param>
        /// <param name="antibreakvalue">技能破除力</param>
        /// <param name="content">技能內容</param>
        public void SetInfo(int skillType, string title, int antibreakvalue, string content)
        {
            _title.text = title;
            _content.text = content;

            //破除力判斷而啟用/關閉
            switch (skillType)
            {
                // Skill types 22 and 23 get an empty anti-break line; every other type shows the
                // localized label, a colon and the value, for example 3 gives label:3.
                case 22:
                case 23:
                    _textAntiBreakValue.text = "";
                    break;
                default:
                    _textAntiBreakValue.text = $"{LocalizationMGR.Inst.GetLocalizedString(LOC_ANTI_BREAK_LABEL)}:{antibreakvalue}";
                    break;
            }

            //以下兩行是為了呼叫RectTransform更新，之後才可以獲取到正確的長寬高
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTextContent);
            // The content is rebuilt before the whole panel, so the panel's rect already reflects
            // the new text height when SetPosition reads it.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        }

        /// <summary>
        /// 設置位置
        /// 邏輯是選牌牌上方一點點
        /// </summary>
        /// <param name="index">牌位置</param>
        /// <param name="position">該牌位置資訊</param>
        public void SetPosition(int index, Vector3 position)
        {
            // Example: a panel 200 high is raised 120 above the card's y.
            float height = _rectTransform.rect.height * HEIGHT_MULTIPLIER;
            float posX = position.x;
            float posY = position.y + height;
            float posZ = position.z;

            // Index 4 gives column 0 and shifts right by 100; index 7 gives column 3 and shifts
            // left by 70; columns 1 and 2 keep the card's x.
            int column = index % BOARD_ROW_SIZE;
            if (column == FIRST_COLUMN_INDEX)
            {
                posX += FIRST_COLUMN_OFFSET_X;
            }
            else if (column == LAST_COLUMN_INDEX)
            {
                posX -= LAST_COLUMN_OFFSET_X;
            }

            // The card's local position, plus these offsets, becomes this panel's local position,
            // and z is taken unchanged from the card.
            transform.localPosition = new Vector3(posX, posY, posZ);
        }

        /// <summary>
        /// Per-instance lookup cache handed to Utilities.Select; the reference is readonly, but its
        /// contents are not.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
    }
}
