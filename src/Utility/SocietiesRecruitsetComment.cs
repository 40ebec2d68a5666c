/*
 * Handles the reply to changing recruitment settings. On error it shows the message and stops. On
 * success it shows a fading tip from localized key 750 and asks for refreshed info with an empty
 * label.
 */
using Lobby;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
	[System.Serializable]
	public class SocietiesRecruitsetInfo
	{
		public int e;
		public long ScoreThreshold;
		public int JoinType;
		public string ErrString = "";
		public string s = "";
	}

	public class SocietiesRecruitsetComment: IPacketHandler
	{
		private const string LocKeyUpdated = "750";    // Updated

		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<SocietiesRecruitsetInfo>(data.ToString());
			if(info == null) { return; }

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, ""))
				return;

			TipEvent.Trigger(TipEventType.Fade,
				MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyUpdated));
			SocietiesRefresh.Info("");
		}
	}
}
