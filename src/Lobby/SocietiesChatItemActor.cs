/*
 * Shows one society chat message in a list item and, when the sender button is clicked, passes the
 * bound message to a block callback unless the message is the player's own.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    /// <summary>社團聊天訊息節點：發送者、時間與內容；長按他人訊息可開啟封鎖視窗。</summary>
    public class SocietiesChatItemActor : MonoBehaviour
    {
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtTime;
        [SerializeField] private Text _txtContent;
        [SerializeField] private GameObject _btnSender;

        private SocietiesChatMessage _message;
        private Action<SocietiesChatMessage> _onBlock;

        public void Bind(SocietiesChatMessage message, Action<SocietiesChatMessage> onBlock)
        {
            // Message and callback are stored before the null check, so binding null leaves the
            // texts untouched but turns a later click into a no-op.
            _message = message;
            _onBlock = onBlock;
            if (message == null) return;

            if (_txtName != null) _txtName.text = message.SenderName ?? string.Empty;
            if (_txtTime != null) _txtTime.text = message.LocalTime.ToString("HH:mm");
            // A message with a StickerID shows no text here; only an empty StickerID lets Content
            // through.
            if (_txtContent != null)
                _txtContent.text = string.IsNullOrEmpty(message.StickerID) ? message.Content ?? string.Empty : string.Empty;
            // GetOrAddComponent keeps a single ClickEvent on the button, and assigning OnClickCall
            // replaces the old handler, so rebinding a reused item doesn't stack clicks.
            if (_btnSender != null)
                _btnSender.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickSender;
        }

        private void OnClickSender()
        {
            // Only other players' messages can be blocked.
            if (_message == null || _message.IsSelf) return;
            _onBlock?.Invoke(_message);
        }
    }
}
