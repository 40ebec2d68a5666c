/*
 * Demo panel with two buttons. One toggles the Image node active or inactive. The other fades
 * ImageWithVoice between opaque and transparent over 0.5 seconds through FadeHelper. All lookups
 * and click bindings are set in InitializeUI, which Start also calls directly.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.Extensions;
using Utility.UI;
using Utility.Other;
using DG.Tweening;
using Utility.Singleton;

/// <summary>
/// Click DEMO。
/// </summary>
public class ClickDemo : BaseUIController
{
    #region
    
    private Transform _closeImgBtn;
    private Transform _img;
    
    private Transform _closeImgBtnWithSound;
    private Transform _imgWithVoice;
    
    #endregion
    
    /// <summary>
    /// Opaque white and transparent white are the two fade targets.
    /// </summary>
    private Color _animStart = new Color(1,1,1,1);
    private Color _animEnd = new Color(1,1,1,0);
    
    /// <summary>
    /// If Initialize also runs, InitializeUI runs twice; OnClickCall is assigned with =, so
    /// handlers are replaced rather than stacked.
    /// </summary>
    private void Start()
    {
        InitializeUI();
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();

        // Calling .transform on the Select result throws when the path is not found.
        _closeImgBtn = Utilities.Select(RootTransformCache,transform,"CloseImgBtn").transform;
        _closeImgBtnWithSound = Utilities.Select(RootTransformCache,transform,"CloseImgBtnWithSound").transform;
        
        _img = Utilities.Select(RootTransformCache,transform,"Image").transform;
        _imgWithVoice = Utilities.Select(RootTransformCache,transform,"ImageWithVoice").transform;

        _closeImgBtn.GetOrAddComponent<ClickEvent>().OnClickCall = ClickCloseImg;
        _closeImgBtnWithSound.GetOrAddComponent<ClickEventWithSound>().OnClickCall = ClickCloseImgWithVoice;
    }

    private void ClickCloseImg()
    {
        if (_img.gameObject.activeSelf)
        {
            _img.gameObject.SetActive(false);
        }
        else
        {
            _img.gameObject.SetActive(true);
        }
    }

    private void ClickCloseImgWithVoice()
    {
        // Only an exact alpha of 0 fades in; any other alpha, including midway through a fade,
        // fades to transparent.
        if (_imgWithVoice.GetComponent<Image>().color.a == 0)
        {
            FadeHelper.FadeImage(_imgWithVoice.GetComponent<Image>(),0.5f,_animStart);
        }
        else
        {
            FadeHelper.FadeImage(_imgWithVoice.GetComponent<Image>(),0.5f,_animEnd);
        }
    }
}
