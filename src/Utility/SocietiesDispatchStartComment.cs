/*
 * Handles the dispatch start reply. On error it fires DispatchStartFailed after the modal. On
 * success it normalizes the raw Slot and fires DispatchStarted with that slot, or with an empty
 * one when Slot is null.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesDispatchStartComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesDispatchStartInfo>(data.ToString());
            if (info == null) return;

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString))
            {
                SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.DispatchStartFailed);
                return;
            }

            // Does nothing when the raw Slot is not a JSON object or info.Slot is null.
            SocietiesDispatchInfoComment.NormalizeSlot(data["Slot"] as JObject, info.Slot);
            SocietiesDispatchEvent.Trigger(SocietiesDispatchEventType.DispatchStarted, slot: info.Slot ?? new SocietiesDispatchSlot());
        }
    }
}
