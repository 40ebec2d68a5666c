/*
 * Layout contract: bind to a modal transform, render a snapshot and supply submit text, optionally
 * with a confirm step.
 */
using UnityEngine;
using Utility;

namespace Lobby
{
    public interface ISocietiesUpgradeLayout
    {
        void Bind(Transform modal);
        void Render(SocietiesUpgradeSnapshot snapshot, bool confirmStep);
        string SubmitText(SocietiesUpgradeSnapshot snapshot, bool confirmStep);
        bool HasConfirmStep { get; }
    }
}
