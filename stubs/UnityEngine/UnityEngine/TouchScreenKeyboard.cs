// Stand-in of Unity's TouchScreenKeyboard: no on-screen keyboard exists here (isSupported is false); an opened one holds its text and status.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible,
            Done,
            Canceled,
            LostFocus,
        }

        private bool _active;

        private TouchScreenKeyboard(string text, int characterLimit)
        {
            this.text = text ?? string.Empty;
            this.characterLimit = characterLimit;
            _active = true;
        }

        public static bool isSupported => false;

        /// <summary>
        /// Every option but text and characterLimit is ignored, and no native keyboard is shown,
        /// unlike Unity on mobile platforms.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default,
            bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false,
            string textPlaceholder = "", int characterLimit = 0) => new TouchScreenKeyboard(text, characterLimit);

        public string text { get; set; }
        public int characterLimit { get; set; }
        public Status status { get; private set; } = Status.Visible;

        public bool active
        {
            get => _active;
            set
            {
                if (_active && !value && status == Status.Visible) status = Status.Canceled;
                _active = value;
            }
        }
    }
}
