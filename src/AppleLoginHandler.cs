/*
 * Serializable part of a login screen that holds the Sign in with Apple parent object and button
 * and switches their visibility and clickability in one call.
 */
using AppleAuth.Interfaces;
using UnityEngine;
using System;
using UnityEngine.UI;
using Newtonsoft.Json;
using UnityEngine.Serialization;
using AppleAuth.Extensions;

[Serializable]
public class AppleLoginHandler
{
    /// <summary>
    /// FormerlySerializedAs keeps values saved under the older field names.
    /// </summary>
    [FormerlySerializedAs("SignInWithAppleParent")][SerializeField] private GameObject _signInWithAppleParent;
    [FormerlySerializedAs("SignInWithAppleButton")][SerializeField] private Button _signInWithAppleButton;
    public void SetSignInWithAppleButton(bool visible, bool enabled)
    {
        _signInWithAppleParent.SetActive(visible);
        // Disabling the Button component stops clicks even while the parent stays visible.
        _signInWithAppleButton.enabled = enabled;
    }
}
