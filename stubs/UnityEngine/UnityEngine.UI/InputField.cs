// Stand-in of Unity's legacy InputField (UI): text with its events, validation and focus; ConsoleInput types into it.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password
        }

        public enum CharacterValidation
        {
            None,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            EmailAddress
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class EndEditEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private InputType m_InputType = InputType.Standard;
        [SerializeField] private char m_AsteriskChar = '*';
        [SerializeField] private CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private EndEditEvent m_OnEndEdit = new EndEditEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;

        [NonSerialized] private OnValidateInput m_OnValidateInput;
        private bool _focused;
        private int _caret;

        protected InputField() { }

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); } }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public EndEditEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }
        public bool isFocused => _focused;
        /// <summary>
        /// Nothing in this stub sets it to true; Unity does when editing is cancelled with Escape.
        /// </summary>
        public bool wasCanceled { get; private set; }
        public bool shouldActivateOnSelect { get; set; } = true;

        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, m_Text.Length); }

        // Setting the content type sets the line, input and validation kinds as Unity does.
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Autocorrected: m_InputType = InputType.AutoCorrect; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.IntegerNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Integer; break;
                    case ContentType.DecimalNumber: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Decimal; break;
                    case ContentType.Alphanumeric: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Alphanumeric; break;
                    case ContentType.Name: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.Name; break;
                    case ContentType.EmailAddress: m_LineType = LineType.SingleLine; m_InputType = InputType.Standard; m_CharacterValidation = CharacterValidation.EmailAddress; break;
                    case ContentType.Password: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.None; break;
                    case ContentType.Pin: m_LineType = LineType.SingleLine; m_InputType = InputType.Password; m_CharacterValidation = CharacterValidation.Integer; break;
                }
                UpdateLabel();
            }
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (m_Text == value) return;
            // With validation None, Unity still runs onValidateInput and strips newlines from
            // single-line fields; this stub keeps the value as given then.
            if (m_CharacterValidation != CharacterValidation.None)
            {
                var sb = new StringBuilder();
                foreach (char c in value)
                {
                    char v = Validate(sb.ToString(), sb.Length, c);
                    if (v != '\0') sb.Append(v);
                }
                value = sb.ToString();
            }
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (_caret > m_Text.Length) _caret = m_Text.Length;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            // Focus is dropped without onEndEdit here; Unity's OnDisable deactivates the field,
            // which raises it.
            _focused = false;
            base.OnDisable();
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Focus is taken at once here; Unity only flags the field and activates it in its next
            // LateUpdate.
            _focused = true;
            wasCanceled = false;
            _caret = m_Text.Length;
        }

        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift) => _caret = m_Text.Length;
        public void MoveTextStart(bool shift) => _caret = 0;

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!_focused) ActivateInputField();
        }

        // The character as it may be added at charIndex, or '\0' when it is refused.
        protected char Validate(string text, int pos, char ch)
        {
            if (m_OnValidateInput != null) return m_OnValidateInput(text, pos, ch);
            if (m_LineType == LineType.SingleLine && (ch == '\n' || ch == '\r')) return '\0';
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Integer:
                    if (char.IsDigit(ch)) return ch;
                    return ch == '-' && pos == 0 && !text.Contains("-") ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch)) return ch;
                    if (ch == '-' && pos == 0 && !text.Contains("-")) return ch;
                    return (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",") ? ch : '\0';
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) ? ch : '\0';
                case CharacterValidation.Name:
                    // This stub only filters; Unity's Name validation also changes letter case,
                    // capitalising the first letter of each word.
                    return char.IsLetter(ch) || ch == ' ' || ch == '\'' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    // Any number of '@' signs and consecutive dots pass here; Unity accepts one
                    // '@' and no dot next to another.
                    return char.IsLetterOrDigit(ch) || "!#$%&'*+-/=?^_`{|}~.@".IndexOf(ch) >= 0 ? ch : '\0';
                default:
                    return ch;
            }
        }

        // ConsoleInput's typing: the focused field's content is selected and replaced, one character at a time
        // (each raising onValueChanged), then Enter: onSubmit (not for MultiLineNewline) and onEndEdit.
        internal void TypeFromDevice(string input)
        {
            if (!_focused) ActivateInputField();
            if (!_focused || m_ReadOnly) return;
            if (input.Length == 0 && m_Text.Length > 0)
            {
                m_Text = string.Empty;
                UpdateLabel();
                m_OnValueChanged.Invoke(m_Text);
            }
            var typed = new StringBuilder();
            foreach (char c in input)
            {
                if (m_CharacterLimit > 0 && typed.Length >= m_CharacterLimit) break;
                char v = Validate(typed.ToString(), typed.Length, c);
                if (v == '\0') continue;
                typed.Append(v);
                m_Text = typed.ToString();
                _caret = m_Text.Length;
                UpdateLabel();
                m_OnValueChanged.Invoke(m_Text);
            }
            if (m_LineType != LineType.MultiLineNewline) m_OnSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
    }
}
