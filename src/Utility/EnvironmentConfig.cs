using System;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Boot settings read from Resources/EnvironmentConfig: which environment this build talks
    /// to, the candidate server domains, and how they are probed.
    /// </summary>
    [Serializable]
    public class EnvironmentConfig
    {
        private const string ResourcePath = "EnvironmentConfig";

        public Environment Environment;
        public string[] CandidateDomains;
        public string ProbePath = "/api/pipes";
        public int ProbeTimeoutMs = 3000;

        public static EnvironmentConfig Load()
        {
            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null || string.IsNullOrEmpty(asset.text))
            {
                Debug.LogWarning($"[EnvironmentConfig] Resources/{ResourcePath} not found, using defaults");
                return new EnvironmentConfig { CandidateDomains = Array.Empty<string>() };
            }
            return JsonUtility.FromJson<EnvironmentConfig>(asset.text);
        }
    }
}
