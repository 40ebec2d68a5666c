/*
 * Builds a row of time-point buttons from recorded round packets and, on click, logs a simulated
 * reset packet for the chosen point and raises a RecordEvent. SetData takes the "table|result"
 * packet's Timer as the end time and creates one button per full 10 seconds before it. It then
 * walks the packets again and keeps about one packet per 10-second slot of timePoint in
 * resetJsonDatas. Button indices are used directly as positions in resetJsonDatas, and ClickAction
 * reads RoundID and endTime, so SetData must run before any click.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class ProgressRateActor : MonoBehaviour
    {
        public GameObject content;
        public GameObject prefab;
        public ButtonTimePointActor btn_start;
        public ButtonTimePointActor btn_end;
        List<ResetJsonData> resetJsonDatas;
        List<long> timePoint;
        long endTime;
        int RoundID;
        /// <summary>
        /// timePoint holds slot boundaries in seconds, 0 through 200 in steps of 10 (21 entries),
        /// used as thresholds when thinning packets.
        /// </summary>
        public ProgressRateActor()
        {
            List<long> time_point = new List<long>();
            time_point.Add(00);
            time_point.Add(10);
            time_point.Add(20);
            time_point.Add(30);
            time_point.Add(40);
            time_point.Add(50);
            time_point.Add(60);
            time_point.Add(70);
            time_point.Add(80);
            time_point.Add(90);
            time_point.Add(100);
            time_point.Add(110);
            time_point.Add(120);
            time_point.Add(130);
            time_point.Add(140);
            time_point.Add(150);
            time_point.Add(160);
            time_point.Add(170);
            time_point.Add(180);
            time_point.Add(190);
            time_point.Add(200);
            timePoint = time_point;
            resetJsonDatas = new List<ResetJsonData>();
        }

        /// <summary>
        /// resetJsonDatas is only created in the constructor, so calling this again appends to the
        /// entries kept by the earlier call.
        /// </summary>
        public void SetData(List<ResetJsonData> datas)
        {
            btn_start.SetIndex(0, ClickAction);
            List<string> show = new List<string>();
            foreach (var item in datas)
            {
                if (!show.Contains(TimerStr(item.Timer)))
                    show.Add(TimerStr(item.Timer));
                // If several result packets exist, the last one sets endTime; with none it stays 0
                // and no time-point buttons are created.
                if (item.TM == "table|result")
                    endTime = item.Timer;
            }
            // Timer is in milliseconds; e.g. endTime 125000 gives 125000 / 1000 / 10 = 12 buttons,
            // with indices 1 to 12.
            var endCount = endTime / 1000 / 10;
            for (int i = 0; i < endCount; i++)
            {
                var objPrefab = Instantiate(prefab, content.GetComponent<RectTransform>());
                objPrefab.GetComponent<ButtonTimePointActor>().SetIndex(i + 1, ClickAction);
                objPrefab.SetActive(true);
            }



            // count1 tracks the current slot: timePoint[count1 - 1] is the time in seconds a
            // packet must reach to be appended instead of overwriting the last kept entry.
            int count1 = 0;
            foreach (var item in datas)
            {
                if (item.TM == "table|init")
                {
                    count1++;
                    RoundID = (int)item.RoundID;
                    resetJsonDatas.Add(item);
                }
                else if (item.TM == "table|result")
                {
                    // Expects an init packet earlier in the list, since count1 - 1 indexes
                    // timePoint; e.g. a result at 95s while the threshold is 100 replaces the last
                    // kept packet.
                    if (timePoint[count1 - 1] > item.Timer / 1000)
                    {
                        //找不到暫停點蓋掉 ，但是流程會找不到結算點，所以要再蓋掉結算資料
                        resetJsonDatas[resetJsonDatas.Count - 1] = item;
                    }
                    else
                    {
                        resetJsonDatas.Add(item);
                    }
                }
                else
                {
                    // The first packet after the first init is always kept and opens the 10-second
                    // threshold.
                    if (count1 == 1)
                    {
                        //第0秒時間點直接取
                        resetJsonDatas.Add(item);
                        count1++;
                    }
                    else
                    {
                        // Trace: with count1 = 3 the threshold is timePoint[2] = 20; a packet at
                        // 14s overwrites the previous entry, a packet at 21s is appended and moves
                        // the threshold to 30.
                        if (timePoint[count1 - 1] > item.Timer / 1000)
                        {
                            resetJsonDatas[resetJsonDatas.Count - 1] = item;
                        }
                        else
                        {
                            resetJsonDatas.Add(item);
                            // Caps count1 at 21 so timePoint[count1 - 1] stays in range; from 200
                            // seconds on, every packet is appended.
                            if (count1 < timePoint.Count)
                                count1++;
                        }
                    }
                }
            }
            // The end button points at the last kept entry.
            btn_end.SetIndex(resetJsonDatas.Count - 1, ClickAction);
        }

        /// <summary>
        /// Builds the reset JSON for the kept packet at index and only writes it to the log; the
        /// packet's Index and TM go out through RecordEvent.
        /// </summary>
        void ClickAction(int index)
        {
            JObject resetRoundInit = new JObject();
            resetRoundInit["RoundID"] = RoundID;
            resetRoundInit["Players"] = JArray.FromObject(resetJsonDatas[index].Players.ToArray());

            JObject json = new JObject();
            json["t"] = "user";
            json["m"] = "reset";
            json["TableInit"] = resetRoundInit;

            // 假的封包資訊
            json["Fake"] = true;
            json["FakePacketIndex"] = resetJsonDatas[index].Index;
            json["FakeTM"] = resetJsonDatas[index].TM;
            json["FakeTimer"] = TimerStr(resetJsonDatas[index].Timer);
            json["FakeNow"] = resetJsonDatas[index].Timer;
            json["FakeEndTime"] = endTime;
            Debug.LogError($"模擬斷線封包:{json}");
            RecordEvent.Trigger(RecordEventType.ResetPacket, resetJsonDatas[index].Index, resetJsonDatas[index].TM);
        }

        /// <summary>
        /// Formats milliseconds: 45500 gives "45秒"; 125000 gives time 125, minute Floor(125 / 60f)
        /// = 2 and 125 % 60 = 5, so "2分鐘5秒".
        /// </summary>
        string TimerStr(long timer)
        {
            string text = "";
            if (timer < 60000)
            {
                text = $"{timer / 1000}秒";
            }
            else
            {
                var time = timer / 1000;
                double minute = System.Math.Floor(time / 60f);
                text = $"{minute}分鐘{time % 60}秒";
            }

            return text;
        }
    }
}
