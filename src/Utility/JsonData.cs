/*
 * Holds one recorded server message: its TM type, ordering and timing values, and its raw JSON
 * payload.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Utility
{
/// <summary>
/// 存錄像使用的class
/// </summary>
[System.Serializable]
public class JsonData
{
    public int Index;
    public string TM;
    public int WaitTime;
    public long Timer;
    public JObject Data;
    public double PlayTimeSec;
}
}
