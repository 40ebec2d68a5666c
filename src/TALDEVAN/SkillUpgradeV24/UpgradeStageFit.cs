using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24 {
/// <summary>
///   Scales a 1080 × 2400 design uniformly into the parent ("fit" mode).
/// </summary>
[ExecuteAlways]
public sealed class UpgradeStageFit : MonoBehaviour {
    void LateUpdate() => Fit();
    public void Fit() {
        var source = (RectTransform)transform;
        var host = (RectTransform)source.parent;
        if (!host) return;
        // Uniform fit: a 540 × 1600 parent gives min(0.5, 0.667) = 0.5, so the whole design stays
        // visible with spare height.
        float s = Mathf.Min(host.rect.width / 1080f, host.rect.height / 2400f);
        source.localScale = Vector3.one * s;
    }
}
}
