/*
 * Handles a SocietiesTextsetInfo reply, where an error is shown and ends handling. Success shows a
 * fading tip from key 750, closes the text editor through CloseTextEdit and asks for refreshed
 * info.
 */
using Lobby;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
	[System.Serializable]
	public class SocietiesTextsetInfo
	{
		public int e;
		public string Intro;
		public string Notice;
		public string ErrString = "";
		public string s = "";
	}

	public class SocietiesTextsetComment: IPacketHandler
	{
		private const string LocKeyUpdated = "750";    // Updated

		public void Process(Newtonsoft.Json.Linq.JObject data)
		{
			var info = UnityEngine.JsonUtility.FromJson<SocietiesTextsetInfo>(data.ToString());
			if(info == null) { return; }

			if(SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, ""))
				return;

			TipEvent.Trigger(TipEventType.Fade,
				MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyUpdated));
			SocietiesEvent.Trigger(SocietiesEventType.CloseTextEdit);
			SocietiesRefresh.Info("");
		}
	}
}
