/*
 * Ends any waiting indicator, shows a submit message box with localized string "103", and quits
 * the application only when the result is Confirm.
 */
using Utility;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;

public class BackButtonListener : MonoBehaviour
{
    private async void CloseApp()
    {
        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
        var str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("103");
        var ret = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>()
            .ShowSubmitWindowResult("", str, "", "", true, false);
        if (ret == MessageBox.BoxResult.Confirm) Application.Quit();
    }
}
