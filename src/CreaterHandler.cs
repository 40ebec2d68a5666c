/*
 * Certificate handler that TaskWebRequest attaches only in the Local environment.
 */
using UnityEngine;
using UnityEngine.Networking;

public class CreaterHandler : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        return true;
    }
}
