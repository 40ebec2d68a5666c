/*
 * Holds the three slots of a three-draw result. SetLeft, SetRight and SetCenter store each draw
 * and fill its slot with the rarity from SkillTable. PlayIn then starts the filled slots left,
 * right, center with a pause after each, while ShowImmediate shows them all at once. Initialize
 * must run first, since it records the center slot's position that ResetState restores after an
 * SSR center was moved to zero.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    // 三抽結果畫面的批次群組：三個 slot 依序啟動。
    public class GachaResult3Item : MonoBehaviour
    {
        [Header("演出設定")]
        [Tooltip("右 → 左 → 中 之間的啟動間距（ms）")]
        [SerializeField] private int _slotStaggerMs = 333;

        [Header("UI 參考（Inspector 拖入 3 個 slot 子物件）")]
        [SerializeField] private GachaResult3Slot _slotLeft;
        [SerializeField] private GachaResult3Slot _slotRight;
        [SerializeField] private GachaResult3Slot _slotCenter;

        private GachaUserSpinAwardsSkillInfo _leftInfo;
        private GachaUserSpinAwardsSkillInfo _rightInfo;
        private GachaUserSpinAwardsSkillInfo _centerInfo;
        private Vector3 _slotCenterDefaultLocalPos;
        private bool _hasCachedCenterPos;

        /// <summary>
        /// Asks each slot, filled or not, so the result reflects whatever state the slots currently
        /// hold.
        /// </summary>
        public bool HasSSR
        {
            get
            {
                if (_slotLeft != null && _slotLeft.IsSSR) return true;
                if (_slotRight != null && _slotRight.IsSSR) return true;
                if (_slotCenter != null && _slotCenter.IsSSR) return true;
                return false;
            }
        }

        // 有資料的 slot 中最長的動畫總時長 (ms)
        public int MaxSlotAnimDurationMs
        {
            get
            {
                // Only slots with data count; returns zero when no slot has data.
                var max = 0;
                if (_slotLeft != null && _leftInfo != null) max = Mathf.Max(max, _slotLeft.GetTotalAnimDurationMs());
                if (_slotRight != null && _rightInfo != null) max = Mathf.Max(max, _slotRight.GetTotalAnimDurationMs());
                if (_slotCenter != null && _centerInfo != null) max = Mathf.Max(max, _slotCenter.GetTotalAnimDurationMs());
                return max;
            }
        }

        // ---- 初始化 ----

        public void Initialize()
        {
            if (_slotLeft != null)
            {
                _slotLeft.Initialize();
                _slotLeft.gameObject.SetActive(false);
            }

            if (_slotRight != null)
            {
                _slotRight.Initialize();
                _slotRight.gameObject.SetActive(false);
            }

            if (_slotCenter != null)
            {
                _slotCenter.Initialize();
                _slotCenter.gameObject.SetActive(false);

                // Captured on the first Initialize only, so a later call cannot record a position
                // SetCenter has moved.
                if (!_hasCachedCenterPos)
                {
                    _slotCenterDefaultLocalPos = _slotCenter.transform.localPosition;
                    _hasCachedCenterPos = true;
                }
            }
        }

        public void ResetState()
        {
            if (_slotLeft != null)
            {
                _slotLeft.ResetState();
                _slotLeft.gameObject.SetActive(false);
            }

            if (_slotRight != null)
            {
                _slotRight.ResetState();
                _slotRight.gameObject.SetActive(false);
            }

            if (_slotCenter != null)
            {
                _slotCenter.ResetState();
                _slotCenter.gameObject.SetActive(false);

                // Restores the position SetCenter may have zeroed. Skipped if Initialize never
                // cached it.
                if (_hasCachedCenterPos)
                {
                    _slotCenter.transform.localPosition = _slotCenterDefaultLocalPos;
                }
            }

            // With the infos cleared, PlayIn and MaxSlotAnimDurationMs skip every slot until new
            // data is set.
            _leftInfo = null;
            _rightInfo = null;
            _centerInfo = null;
        }

        // ---- 填資料 slot（呼叫端自行決定是哪個位置） ----

        public void SetLeft(GachaUserSpinAwardsSkillInfo info)
        {
            _leftInfo = info;
            ApplySlot(_slotLeft, info);
        }

        public void SetRight(GachaUserSpinAwardsSkillInfo info)
        {
            _rightInfo = info;
            ApplySlot(_slotRight, info);
        }

        public void SetCenter(GachaUserSpinAwardsSkillInfo info)
        {
            _centerInfo = info;
            ApplySlot(_slotCenter, info);

            // SSR 時中間位歸零
            if (_slotCenter != null && _slotCenter.IsSSR)
            {
                // Runs after ApplySlot, so the check sees this draw's data.
                _slotCenter.transform.localPosition = Vector3.zero;
            }
        }

        // ---- 播放（左 → 右 → 中，每張間隔 _slotStaggerMs） ----

        public async UniTask PlayIn(CancellationToken token = default)
        {
            // Activates this group so the slot animations can run.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // A slot without data is skipped with no pause. With all three filled and the default
            // 333, PlayIn returns 999 ms after it starts.
            if (_leftInfo != null && _slotLeft != null)
            {
                _slotLeft.PlayIn();
                // Cancelling the token ends this wait early.
                await UniTask.Delay(_slotStaggerMs, false, PlayerLoopTiming.Update, token);
            }

            if (_rightInfo != null && _slotRight != null)
            {
                _slotRight.PlayIn();
                await UniTask.Delay(_slotStaggerMs, false, PlayerLoopTiming.Update, token);
            }

            if (_centerInfo != null && _slotCenter != null)
            {
                _slotCenter.PlayIn();
                await UniTask.Delay(_slotStaggerMs, false, PlayerLoopTiming.Update, token);
            }
        }

        public void ShowImmediate()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // Every non-null slot is shown, whether or not data was set for it.
            SafeShowSlot(_slotLeft);
            SafeShowSlot(_slotRight);
            SafeShowSlot(_slotCenter);
        }

        // ---- private ----

        private void ApplySlot(GachaResult3Slot slot, GachaUserSpinAwardsSkillInfo info)
        {
            if (slot == null || info == null) return;

            slot.gameObject.SetActive(true);

            // Rarity is null when the ID is not in SkillTable. SetRarity runs before SetData.
            var skillData = Singleton.Singleton<SkillTable>.Inst.FindDataByID(info.TargetID);
            var rarity = skillData?.RARITY;

            slot.SetRarity(rarity);
            slot.SetData(info);
        }

        // SSR 走 ShowForSSRPerformance
        private void SafeShowSlot(GachaResult3Slot slot)
        {
            if (slot == null) return;

            // SSR slots take their own performance path instead of the plain immediate show.
            if (slot.IsSSR)
            {
                slot.ShowForSSRPerformance();
            }
            else
            {
                slot.ShowImmediate();
            }
        }
    }
}
