/*
 * Fills one row of the club log list from a SocietiesLogInfo. SetInfo chooses the frame sprite by
 * the parity of the row index, the tag sprite by whether the entry is a join, and the action text
 * colour by action type. It then writes the nickname, action text and formatted time into the
 * assigned Text components, null-checking each UI reference or passing it to helpers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 社團日志列表項目 — 斑馬紋列 (暱稱 / 加入或退出 / 日期時間)。
    /// </summary>
    public class SocietiesLogItemActor : MonoBehaviour
    {
        /// <summary>加入動作文字色。</summary>
        private static readonly Color ActionJoin = new Color32(78, 146, 127, 255);
        /// <summary>退出動作文字色。</summary>
        private static readonly Color ActionLeave = new Color32(98, 128, 141, 255);
        /// <summary>踢除動作文字色。</summary>
        private static readonly Color ActionKick = new Color32(214, 31, 40, 255);

        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtAction;
        [SerializeField] private Text _txtTime;

        [SerializeField] private Image _imgFrame;
        [SerializeField] private Image _imgTag;
        [SerializeField] private Sprite _sprFrameOdd;
        [SerializeField] private Sprite _sprFrameEven;
        [SerializeField] private Sprite _sprTagIn;
        [SerializeField] private Sprite _sprTagOut;

        /// <summary>依紀錄資料與列序填入單列 (奇偶列換不同背景框)。</summary>
        public void SetInfo(SocietiesLogInfo info, int index)
        {
            // A null entry leaves the row showing whatever it showed before.
            if (info == null)
            {
                return;
            }

            if (_imgFrame != null)
            {
                // Indices 0, 2, 4… use _sprFrameOdd and indices 1, 3, 5… use _sprFrameEven, so the
                // frames alternate by list position.
                _imgFrame.sprite = (index % 2 == 0) ? _sprFrameOdd : _sprFrameEven;
            }

            if (_imgTag != null)
            {
                // Only Join gets the in tag; Leave, Kick and None all use the out tag.
                _imgTag.sprite = (info.ActionValue == SocietiesLogAction.Join) ? _sprTagIn : _sprTagOut;
            }

            Utility.LegacyTextSingleLine.Set(_txtName, info.Nickname, 22);
            Utility.LegacyTextWrap.SetText(_txtAction, info.ActionText, 0);
            SetText(_txtTime, SocietiesTimeText.ToDateTimeText(info.Time));

            if (_txtAction != null)
            {
                _txtAction.color = GetActionColor(info.ActionValue);
            }
        }

        /// <summary>依動作類型取得文字色 (加入 / 退出 / 踢除)。</summary>
        private static Color GetActionColor(SocietiesLogAction action)
        {
            switch (action)
            {
                case SocietiesLogAction.Join:
                    return ActionJoin;
                case SocietiesLogAction.Kick:
                    return ActionKick;
                // Leave and any unrecognized action, including None, share the leave colour.
                default:
                    return ActionLeave;
            }
        }

        /// <summary>安全設定文字 (元件可能尚未指派)。</summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }
    }
}
