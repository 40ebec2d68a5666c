/*
 * Language switcher canvas: two buttons, each given a click sound, set the LocalizationMGR
 * language to English or Chinese. Awake calls InitializeUI itself, so the buttons are wired as
 * soon as the object wakes.
 */
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using Utility.Other;

public class CanvasLocalization : BaseUIController
{
    private void Awake()
    {
        InitializeUI();
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();
        
        RootTransformCache.Select(transform, "btn_En").AddComponent<ClickEventWithSound>().OnClickCall = DoClickChangeEnglish;
        RootTransformCache.Select(transform, "btn_Ch").AddComponent<ClickEventWithSound>().OnClickCall = DoClickChangeChinese;
    }

    private void DoClickChangeEnglish()
    {
        MonoSingleton<LocalizationMGR>.Inst.SetLanguage(Language.English);
    }

    private void DoClickChangeChinese()
    {
        MonoSingleton<LocalizationMGR>.Inst.SetLanguage(Language.Chinese);
    }

}
