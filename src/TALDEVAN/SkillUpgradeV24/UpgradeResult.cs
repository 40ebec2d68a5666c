/*
 * Serializable record of one upgrade outcome: request and skill ids, level change, experience
 * gained, and display strings for the effect.
 */
using System;

namespace TALDEVAN.SkillUpgradeV24 {
[Serializable]
public sealed class UpgradeResult {
    public string requestId;
    public string skillId;
    public int fromLevel, toLevel, experienceGain;
    public string effectLabel = "護甲";
    public string effectBefore = "52", effectAfter = "58", effectDelta = "+6";
    public string descriptionRichText =
        "施展1.5秒，獲得<color=#6BFF8C>58</color>護甲，自身能量+20。";
}
}
