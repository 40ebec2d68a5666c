using UnityEngine;

namespace BaseService
{
    /// <summary>
    /// One persistent object that plays a short ripple on every new press of the pointer. The
    /// ripple is a child node shown for RippleDuration seconds (no art in this build).
    /// </summary>
    public class ClickRippleEffect : MonoBehaviour
    {
        const float RippleDuration = 0.35f;

        static ClickRippleEffect _instance;

        GameObject _ripple;
        float _rippleTimeLeft;
        bool _wasPressed;

        public static void Spawn()
        {
            if (_instance != null) return;
            var go = new GameObject("[ClickRippleEffect]");
            _instance = go.AddComponent<ClickRippleEffect>();
            DontDestroyOnLoad(go);
        }

        void Awake()
        {
            _ripple = new GameObject("Ripple");
            _ripple.transform.SetParent(transform, false);
            _ripple.SetActive(false);
        }

        void Update()
        {
            bool pressed = Input.touchCount > 0 || Input.GetMouseButton(0);
            if (pressed && !_wasPressed)
            {
                _ripple.SetActive(true);
                _rippleTimeLeft = RippleDuration;
            }
            _wasPressed = pressed;

            if (_rippleTimeLeft > 0f)
            {
                _rippleTimeLeft -= Time.unscaledDeltaTime;
                if (_rippleTimeLeft <= 0f) _ripple.SetActive(false);
            }
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
