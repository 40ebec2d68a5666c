/*
 * Rebuilds the local player's buff presentation data for a match from a compressed string. The
 * string is decompressed to a JSON array, each buff ID is looked up in the buff table, and the
 * buffs are sorted into anomaly, effect, stack and sound key lists. The four lists go to
 * asynchronous asset loads on BuffCacheData, whose callbacks fill the GameData dictionaries that
 * ResetData has just replaced with empty ones. A shared countdown runs onComplete after the fourth
 * loader reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Singleton;
using static UnityEngine.AudioSettings;
namespace Utility
{
    public class BuffTool : Singleton<BuffTool>
    {
        /// <summary>
        /// 讀取身上buff
        /// </summary>
        /// <param name="buffDataStr">壓縮後的buff資料字串</param>
        public void LoadBuff(string buffDataStr, Action onComplete = null)
        {
            // Countdown shared by the four loader callbacks. It is set to 4 only after parsing,
            // just before the loaders start, so even a loader that calls back at once counts down
            // from 4 and onComplete runs once.
            int pending = 0;
            Action done = () =>
            {
                pending--;
                if (pending == 0)
                {
                    onComplete?.Invoke();
                }
            };

            //重製
            ResetData();
            // Filled in place as parsing goes. If an exception stops it partway, whatever was
            // collected still goes to the loaders, so onComplete still runs.
            List<int> myBuffID = new List<int>();
            string data = "";
            List<string> anomalyList = new List<string>();
            List<string> effectList = new List<string>();
            List<string> stackList = new List<string>();
            Dictionary<int, string> soundList = new Dictionary<int, string>();
            try
            {
                data = Singleton<Gzip>.Inst.DecompressUrlString(buffDataStr);
                if (data != "")
                {
                    // The decompressed data is a bare JSON array; JsonUtility cannot parse a
                    // top-level array, so it is wrapped in an object whose field is Buffs.
                    string jsonStr = $"{{\"Buffs\":{data}}}";
                    QUAMEDOR.BuffListData wrapperData = JsonUtility.FromJson<QUAMEDOR.BuffListData>(jsonStr);
                    myBuffID = wrapperData.Buffs.Select(b => b.BuffID).ToList();
                    Log($"該局buff數量:{myBuffID.Count}");
                    foreach (int id in myBuffID)
                    {
                        Log($"ID:{id}");
                    }

                }

                // IDs not found in the buff table are skipped. One buff can feed several lists.
                foreach (var buffID in myBuffID) //BUFF（状态/天赋）录入列表用于最终进行"比对锚"
                {
                    var buffData = Singleton<BuffTable>.Inst.FindDataByID(buffID);
                    if (buffData != null) //给每个BUFF（状态/天赋）数据录入数据"比对锚"
                    {
                        //异常状态的話
                        if (buffData.BUFF_ATTRIBUTES.Contains("無法轉珠"))
                        {//加入比對
                            // Anomaly key: buff type from GameData, then "_", then the effect
                            // name.
                            var representID = Singleton<GameData>.Inst.GetBuffType(buffData.BUFF_ATTRIBUTES) + "_" +
                                              buffData.BUFF_EFFECTS;
                            anomalyList.Add(representID);
                        }

                        // One stack key per layer, where layer[0] is the type and layer[1] the
                        // amount. For example, buff 5 with layer [2,30] and effect "X" gives
                        // "5_2_30_X".
                        if (buffData.BUFF_ATTRIBUTES.Contains("天賦疊層") && buffData.EFFECTS_LAYERS.Count > 0 &&
                            buffData.BUFF_EFFECTS != "")
                        {
                            foreach (var layer in buffData.EFFECTS_LAYERS)
                            {
                                var type = layer[0];
                                var amount = layer[1];
                                var effectStr = buffData.BUFF_EFFECTS;
                                var representID
                                    = $"{buffData.BUFF_ID}_{type}_{amount}_{effectStr}";
                                stackList.Add(representID);
                            }
                        }


                        if (buffData.BUFF_EFFECTS != "")
                        {
                            // Effect key puts the effect name first and the ID second, so "X_5"
                            // for the same buff.
                            var representID = $"{buffData.BUFF_EFFECTS}_{buffData.BUFF_ID}";
                            effectList.Add(representID);
                        }

                        if (!string.IsNullOrWhiteSpace(buffData.BUFF_SOUND))
                        {
                            // Keyed by buff ID; a repeated ID overwrites the earlier sound name.
                            soundList[buffData.BUFF_ID] = buffData.BUFF_SOUND.Trim();
                        }
                    }
                }
            }
            catch (FormatException e)
            {
                // Errors are only logged; the loaders below still run with the lists gathered so
                // far.
                Log("Base64 解碼失敗: " + e.Message);
            }
            catch (Exception e)
            {
                Log("解碼過程中發生錯誤: " + e.Message);
            }

            {
                // All four loaders start even when their list is empty, so each must still call
                // back for onComplete to run.
                pending = 4;
                UpdateAnomaly(anomalyList, done);//讀素材/3D特效/UI素材
                UpdateBuff(effectList, done);
                UpdateStack(stackList, done);
                UpdateSound(soundList, done);
            }
        }

        //重製(清除上一局，取新的，讓buff根據原本預設的數據)
        private void ResetData()
        {
            // Fresh dictionaries drop the previous match's data. They are set before parsing, so a
            // failed parse leaves them empty and not stale.
            GameData.Inst.BuffSound = new Dictionary<int, AudioClip>();
            GameData.Inst.BuffInfo = new Dictionary<int, BuffEffectInfo>();
            GameData.Inst.AnomalyInfo = new Dictionary<string, AnomalyStateInfo>();
            GameData.Inst.BuffStack = new Dictionary<int, List<BuffStackEffectInfo>>();
        }

        //更新状态
        private void UpdateAnomaly(List<string> effectList, Action done = null)
        {
            BuffCacheData.Inst.LoadAssetAnomoly(effectList, (datas) =>
            {
                foreach (AnomalyStateInfo info in datas)
                {
                    // The first info for each effect name is kept and later duplicates are
                    // ignored.
                    if (!GameData.Inst.AnomalyInfo.ContainsKey(info.EffectName))
                    {
                        GameData.Inst.AnomalyInfo.Add(info.EffectName, info);
                    }
                }

                done?.Invoke();
            });
        }

        //更新buff
        private void UpdateBuff(List<string> effectList, Action done = null)
        {
            BuffCacheData.Inst.LoadAssetEffect(effectList, (datas) =>
            {
                foreach (BuffEffectInfo info in datas)
                {
                    // The first info per buff ID is kept.
                    if (!GameData.Inst.BuffInfo.ContainsKey(info.BuffID))
                    {
                        GameData.Inst.BuffInfo.Add(info.BuffID, info);
                    }
                }

                done?.Invoke();
            });
        }

        //更新STACK
        private void UpdateStack(List<string> effectList, Action done = null)
        {
            BuffCacheData.Inst.LoadAssetStack(effectList, (datas) =>
            {
                foreach (BuffStackEffectInfo info in datas)
                {
                    // A buff can have several stack infos, one per layer, so they are collected
                    // into a list.
                    if (GameData.Inst.BuffStack.ContainsKey(info.BuffID))
                    {
                        GameData.Inst.BuffStack[info.BuffID].Add(info);
                    }
                    else
                    {
                        var list = new List<BuffStackEffectInfo>();
                        list.Add(info);
                        GameData.Inst.BuffStack.Add(info.BuffID, list);
                    }
                }

                done?.Invoke();
            });
        }

        //更新SOUND
        private void UpdateSound(Dictionary<int, string> soundKeys, Action done = null)
        {
            BuffCacheData.Inst.LoadAssetSound(soundKeys, (datas) =>
            {
                // Replaces the dictionary set in ResetData with the loader's result as a whole.
                GameData.Inst.BuffSound = datas;
                done?.Invoke();
            });
        }

        private void Log(string msg)
        {
        }
    }
}
