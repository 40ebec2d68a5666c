// Stand-in of Unity's legacy Dropdown (UI): the chosen index with onValueChanged; no option list is held or shown.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        protected Dropdown() { }

        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value
        {
            get => m_Value;
            set
            {
                if (m_Value == value) return;
                m_Value = value;
                m_OnValueChanged.Invoke(value);
            }
        }
    }
}
