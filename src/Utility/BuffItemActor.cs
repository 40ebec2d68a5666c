/*
 * Shows one buff slot in a buff bar: an icon, a stack count, a radial fill that drains from 1 to
 * 0, and a remaining-time label. A caller fills the slot through SetData. It later finds the slot
 * by release ID with CheckReleaseID or clears it with CheckRemove, and Check reports whether the
 * slot is free. While _startTimer is set, Update redraws the countdown against the server
 * timestamp at most every 0.1 s of unscaled time, and stops once no time remains. The label is
 * driven by an integer time key, so its text is rewritten only when the shown value changes.
 */
using System;
using Public.Tools;
using UnityEngine;
using UnityEngine.UI;
using Utility.ServiceLocator;
using Utility.Singleton;

namespace Utility
{
    public class BuffItemActor : MonoBehaviour
    {
        [SerializeField] private Image _imgState;

        [SerializeField] private Image _imgTime;
        
        [SerializeField] private Text _txtCount;
        
        [SerializeField] private Text _txt_Time;

        /// <summary>
        /// Null marks a free slot. TotalTimeArgs[0] is read as the start timestamp and
        /// TotalTimeArgs[2] as the end, both in milliseconds of the server clock.
        /// </summary>
        private TableBuffInfo _buffInfo;

        private bool _startTimer;

        /// <summary>
        /// Release ID of the buff last removed through CheckRemove. While it is non-zero the sprite
        /// overload of SetData is ignored, and only the one-argument SetData clears it.
        /// </summary>
        private int _removeId = 0;

        private int _buffId;

        // 倒數條與數字低頻更新，減少 CanvasRenderer 與 Text rebuild
        private const float FillRefreshInterval = 0.1f;
        /// <summary>
        /// Last fill and time key written, so unchanged values skip the UI write; -1 and
        /// int.MinValue can never match a real value, which forces the first tick to write both.
        /// </summary>
        private float _lastWrittenFill = -1f;
        private int _lastTimeKey = int.MinValue;
        private float _lastFillRefreshAt;

        /// <summary>
        /// Fetched from the service locator on the first countdown tick and kept afterwards.
        /// </summary>
        private ServerTimeStamp _serverTime;

        // >500 秒時 fill 仍會更新、但不顯示剩餘秒數
        private const float HideNumberSeconds = 500f;
        // 3 秒以下顯示小數點後一位
        private const float DecimalSeconds = 3f;
        // timeKey 30 以上（3 秒以上）顯示整數
        private const int IntegerSecondsKey = 30;
        
        private void Update()
        {
            //當buff正在讀秒壓條
            if(_startTimer)
                UpdateTimeProgress1To0();            
        }

        /// <summary>
        /// Returns the slot to its free state by hiding the GameObject, dropping the buff data and
        /// stopping the timer. _removeId is left as it is, so a slot freed by CheckRemove keeps
        /// refusing the sprite overload of SetData.
        /// </summary>
        public void Reset()
        {
            _txt_Time.text = "";
            _buffId = 0;
            gameObject.SetActive(false);
            _buffInfo = null;
            _startTimer = false;
            _imgTime.fillAmount = 0;
            _lastWrittenFill = 0f;
            _lastFillRefreshAt = 0f;
            _lastTimeKey = int.MinValue;
            _txtCount.text = "";
        }

        public bool Check()
        {
            return _buffInfo == null;
        }

        public bool CheckReleaseID(int id)
        {
            if(_buffInfo == null)
                return false;

            return _buffInfo.BuffReleaseID == id;
        }

        /// <summary>
        /// Frees the slot only when its buff has the given release ID; a free slot or a different
        /// ID does nothing.
        /// </summary>
        public void CheckRemove(int id)
        {
            if (_buffInfo == null)
                return;
            
            if (_buffInfo.BuffReleaseID == id)
            {
                _removeId = id;
                Reset();
            }
        }

        /// <summary>
        /// Stores the buff data and clears _removeId without touching the UI, showing the slot or
        /// starting the countdown.
        /// </summary>
        public void SetData(TableBuffInfo data)
        {
            _removeId = 0;
            _buffInfo = data;
        }

        /// <summary>
        /// Shows the slot for a buff. A stack of -1 leaves the count blank, while Stack 3 shows
        /// "3". The countdown starts only when hideDuration is false and the time arguments pass
        /// HasValidTotalTime.
        /// </summary>
        public void SetData(TableBuffInfo data, Sprite sprite, bool hideDuration = false)
        {
            if (_removeId != 0)
                return;

            _buffId = data.BuffID;
            _buffInfo = data;
            _imgState.sprite = sprite;
            SetText(data.Stack == -1 ? "" : $"{data.Stack}");
            gameObject.SetActive(true);

            bool hasDisplayableTotalTime = HasValidTotalTime(data);
            
            // 時間資料無效時不倒數，避免壓條瞬間消失
            if (!hideDuration && !hasDisplayableTotalTime)
            {
                Debug.LogWarning($"[BuffItemActor] TotalTimeArgs 無效，略過倒數 BuffID:{data.BuffID} ReleaseID:{data.BuffReleaseID}");
            }
            
            _startTimer = !hideDuration && hasDisplayableTotalTime;

            // Without a countdown the fill and label are blanked and the caches are set to match.
            if (!_startTimer)
            {
                _txt_Time.text = "";
                _imgTime.fillAmount = 0;
                _lastWrittenFill = 0f;
                _lastTimeKey = int.MinValue;
            }
        }

        /// <summary>
        /// Requires at least three arguments and an end later than the start, which keeps the
        /// divisor in UpdateTimeProgress1To0 positive; for example {1000, x, 1000} fails.
        /// </summary>
        private static bool HasValidTotalTime(TableBuffInfo data)
        {
            if (data.TotalTimeArgs == null || data.TotalTimeArgs.Count < 3)
            {
                return false;
            }

            return data.TotalTimeArgs[2] > data.TotalTimeArgs[0];
        }

        private void SetText(string data)
        {
            _txtCount.text = data;
        }

        /// <summary>
        /// Example: start 10000, end 20000, server time 17500 gives 2500 ms remaining, fill 0.25,
        /// key 25 and label "2.5".
        /// </summary>
        private void UpdateTimeProgress1To0()
        {
            // Unscaled time keeps the countdown moving even when the time scale is 0.
            if (Time.unscaledTime - _lastFillRefreshAt < FillRefreshInterval)
                return;

            long totalTime = _buffInfo.TotalTimeArgs[0];
            long endTime = _buffInfo.TotalTimeArgs[2];
            if (_serverTime == null)
            {
                _serverTime = Singleton.MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();
            }
            long currentTime = _serverTime.GetTimeStamp();
            long totalDuration = endTime - totalTime;

            // clamp 後再算進度：極端情況 currentTime 已超過 endTime 也不能讓 fill 變負
            float remainingMs = Mathf.Max(endTime - currentTime, 0f);
            float progress = remainingMs / totalDuration;

            int timeKey = GetRemainTimeKey(remainingMs / 1000f);
            if (timeKey != _lastTimeKey)
            {
                _txt_Time.text = FormatRemainTime(timeKey);
                _lastTimeKey = timeKey;
            }

            if (!Mathf.Approximately(_lastWrittenFill, progress))
            {
                _imgTime.fillAmount = progress;
                _lastWrittenFill = progress;
            }

            _lastFillRefreshAt = Time.unscaledTime;

            // The remainder is clamped, so this fires at the end time. The label then reads "0.1"
            // because the key never drops below 1, and the slot stays shown until it is reset.
            if (progress <= 0f)
            {
                _startTimer = false;
            }
        }

        // timeKey 以 0.1 秒為單位；3 秒以上取整秒再乘 10；> 500 秒回傳 -1 不顯示數字
        private static int GetRemainTimeKey(float remainSeconds)
        {
            // Examples: 600 s gives -1 (no label), 7.9 s gives 70, 2.37 s gives 23, and 0.04 s or
            // 0 s gives 1.
            if (remainSeconds > HideNumberSeconds)
            {
                return -1;
            }

            if (remainSeconds >= DecimalSeconds)
            {
                return Mathf.FloorToInt(remainSeconds) * 10;
            }

            return Mathf.Max(Mathf.FloorToInt(remainSeconds * 10f), 1);
        }

        private static string FormatRemainTime(int timeKey)
        {
            if (timeKey < 0)
            {
                return "";
            }

            // Keys of 30 and above show whole seconds, so 70 gives "7". Smaller keys show one
            // decimal: 23 gives "2.3" and 5 gives "0.5". Keys of 30 and up are always multiples of
            // ten, so the division loses nothing.
            if (timeKey >= IntegerSecondsKey)
            {
                return (timeKey / 10).ToString();
            }

            return $"{timeKey / 10}.{timeKey % 10}";
        }
        
        /// <summary>
        /// Fills from 0 toward 1 as server time moves from start to end and stops the timer at 1.
        /// The fraction is not clamped, and the timestamp service is looked up on every call.
        /// </summary>
        private void UpdateTimeProgress0To1()
        {
            long totalTime = _buffInfo.TotalTimeArgs[0];
            long endTime = _buffInfo.TotalTimeArgs[2];
            long currentTime = Singleton.MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>().GetTimeStamp();
            
            long totalDuration = endTime - totalTime;
            float progress = (float)(currentTime - totalTime) / totalDuration;
            
            _imgTime.fillAmount = progress;

            if(progress >= 1f)
            {
                _startTimer = false;
            }
        }
    }
}
