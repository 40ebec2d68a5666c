/*
 * Serializable class whose SetupAppleData receives an Apple user id together with a received
 * credential.
 */
using AppleAuth.Interfaces;
using UnityEngine;
using UnityEngine.Events;
using System;
using Newtonsoft.Json.Linq;
using Utility;
using AppleAuth.Extensions;

[Serializable]
public class AppleGameHandler
{
    public void SetupAppleData(string appleUserId, ICredential receivedCredential)
    {

    }
}
