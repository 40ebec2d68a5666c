/*
 * Names the kinds a VibrationEvent carries in Type. Trigger sends whichever kind it is given, and
 * TriggerHit always sends DoHitVibration with zero Time and Size. Members take implicit values
 * from 0, so DoVibration is also the default.
 */
namespace Utility
{
    /// <summary>Screen shake requests: shake, pop, short, or the hit shake.</summary>
    public enum VibrationEventType
    {
        DoVibration,
        PopVibration,
        ShortVibration,
        DoHitVibration,
        Short,
        Pop,
        Hit,
        VibrationShort,
        VibrationPop,
        VibrationDoFinalHit,
        VibrationDo,
        Phone,
        Do,
        StartHurtVibration,
        ShortOrLong,
        Set,
        NormalVibrate,
        LongVibration,
        IsShortVibration,
        IsPopVibration,
        IsHitVibration,
        IsAutoVibration,
        HitVibration,
        HitVibe,
        DoKnockOffVibration,
        Common,
        CharcterLoadingComplete,
        Always
    }
}
