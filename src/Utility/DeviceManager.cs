/*
 * Classifies the device as a tablet when the long side divided by the short side is at most 1.6,
 * then refreshes the scale values in StaticData. For example, 2048×1536 gives 1.33, a tablet, and
 * 2400×1080 gives 2.22, not a tablet.
 */
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class DeviceManager : MonoBehaviour
    {
        void Awake()
        {
            UpdateDeviceInfo();
        }

        public void UpdateDeviceInfo()
        {
            float min = Mathf.Min(Screen.width, Screen.height);
            float max = Mathf.Max(Screen.width, Screen.height);

            if ((max / min) > 1.6f)
            {
                StaticData.Inst.isTablet = false;
            }
            else
            {
                StaticData.Inst.isTablet = true;
            }

            StaticData.Inst.GetWidthScale();
            StaticData.Inst.GetHeightScale();
        }


        void Log(string msg)
        {
            Debug.LogError(msg);
        }
    }
}
