// Stand-in of Unity's ToggleGroup (UI): keeps at most one registered Toggle on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;

        [System.NonSerialized] protected readonly List<Toggle> m_Toggles = new List<Toggle>();

        protected ToggleGroup() { }

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        /// <summary>
        /// A toggle that was never registered here passes without error in this stub; Unity's
        /// ToggleGroup throws an ArgumentException for it.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in m_Toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false;
                else t.SetIsOnWithoutNotify(false);
            }
        }

        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle);
        }

        public void EnsureValidState()
        {
            if (!allowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0)
                m_Toggles[0].isOn = true;
            var active = ActiveToggles().ToList();
            for (int i = 1; i < active.Count; i++) active[i].isOn = false;
        }

        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);

        public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);
    }
}
