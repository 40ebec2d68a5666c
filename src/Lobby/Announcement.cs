/*
 * Converts announcement list JSON into AnnouncementListInfo objects for Unity's JsonUtility, which
 * cannot read the per-language arrays the payload may carry. Parse runs NormalizeJson over the
 * Newtonsoft tree first. That rewrites each announcement in place: the MsgContent and ImagePath
 * arrays shrink to a single object and a single URL string, and a per-language Message list is
 * built from them when none is present. AnnouncementInfo.GetDisplayMessage later picks a message
 * from that list and falls back to the shrunk MsgContent and ImagePath.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lobby
{
	[Serializable]
	public class AnnouncementListInfo
	{
		/// <summary>
		/// Language tag given to entries that have no LanguageType, and the one preferred when an
		/// array is reduced to one value.
		/// </summary>
		private const string DefaultLanguageType = "zh-TW";

		public int e;

		public string s;

		public List<AnnouncementInfo> Announcements;

		public string ErrString = "";

		public static AnnouncementListInfo Parse(string json)
		{
			// Null or empty input yields null instead of an empty list, so callers must check the
			// result.
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}

			JObject data = JObject.Parse(json);
			NormalizeJson(data);
			return JsonUtility.FromJson<AnnouncementListInfo>(data.ToString());
		}

		public static void NormalizeJson(JObject data)
		{
			JArray announcements = data?["Announcements"] as JArray;
			if (announcements == null)
			{
				return;
			}

			foreach (JToken token in announcements)
			{
				JObject announcement = token as JObject;
				if (announcement == null)
				{
					continue;
				}

				NormalizeAnnouncement(announcement);
			}
		}

		private static void NormalizeAnnouncement(JObject announcement)
		{
			JArray msgContents = announcement["MsgContent"] as JArray;
			JArray imagePaths = announcement["ImagePath"] as JArray;
			// Announcements with neither array are already flat and are left untouched, including
			// any Message they carry.
			if (msgContents == null && imagePaths == null)
			{
				return;
			}

			Dictionary<string, string> imageUrlByLanguage = new Dictionary<string, string>();
			if (imagePaths != null)
			{
				foreach (JToken token in imagePaths)
				{
					string languageType = token.Value<string>("LanguageType") ?? DefaultLanguageType;
					// A later entry for the same language overwrites an earlier one, and a missing
					// URL is stored as an empty string.
					imageUrlByLanguage[languageType] = token.Value<string>("URL") ?? string.Empty;
				}
			}

			JArray legacyMessages = announcement["Message"] as JArray;
			// A non-empty Message array is kept as sent; only a missing or empty one is rebuilt,
			// pairing each MsgContent entry with the image of the same language, so a zh-TW entry
			// with no zh-TW image gets an empty ImageUrl.
			if (legacyMessages == null || legacyMessages.Count == 0)
			{
				legacyMessages = new JArray();
				if (msgContents != null)
				{
					foreach (JToken token in msgContents)
					{
						string languageType = token.Value<string>("LanguageType") ?? DefaultLanguageType;
						imageUrlByLanguage.TryGetValue(languageType, out string imageUrl);
						legacyMessages.Add(new JObject
						{
							["LanguageType"] = languageType,
							["Title"] = token.Value<string>("Title") ?? string.Empty,
							["Content"] = token.Value<string>("Content") ?? string.Empty,
							["ImageUrl"] = imageUrl ?? string.Empty
						});
					}
				}

				announcement["Message"] = legacyMessages;
			}

			if (msgContents != null)
			{
				// Takes the zh-TW entry, else the first one; an empty array leaves First null,
				// which gives an empty Title and Content.
				JToken selectedMessage = FindByLanguage(msgContents, DefaultLanguageType) ?? msgContents.First;
				announcement["MsgContent"] = new JObject
				{
					["Title"] = selectedMessage?.Value<string>("Title") ?? string.Empty,
					["Content"] = selectedMessage?.Value<string>("Content") ?? string.Empty
				};
			}

			if (imagePaths != null)
			{
				JToken selectedImage = FindByLanguage(imagePaths, DefaultLanguageType) ?? imagePaths.First;
				// The array becomes a plain URL string to match the string field ImagePath, and an
				// empty array gives an empty string.
				announcement["ImagePath"] = selectedImage?.Value<string>("URL") ?? string.Empty;
			}
		}

		/// <summary>
		/// Returns the first element whose LanguageType equals the tag exactly, or null when none
		/// does.
		/// </summary>
		private static JToken FindByLanguage(JArray array, string languageType)
		{
			foreach (JToken token in array)
			{
				if (token.Value<string>("LanguageType") == languageType)
				{
					return token;
				}
			}

			return null;
		}
	}

	[Serializable]
	public class AnnouncementInfo
	{
		public int ID;

		public string Type;

		public MsgContentInfo MsgContent;

		public long StartTime;

		public long EndTime;

		public string ImagePath;

		public string Jump;

		public int SortID;

		public bool isRead;

		public List<MailMessage> Message;

		public MailMessage GetDisplayMessage()
		{
			// Only messages with a non-empty Title or Content are offered for selection; when
			// SelectMessage returns null, a message is built from MsgContent and ImagePath.
			MailMessage message = MailTextFormatter.SelectMessage(Message?.FindAll(HasText)) ?? new MailMessage
			{
				Title = MsgContent?.Title ?? string.Empty,
				Content = MsgContent?.Content ?? string.Empty,
				ImageUrl = ImagePath
			};

			// A chosen message with no image takes ImagePath; a new MailMessage is built instead
			// of assigning ImageUrl on the selected one, so the entry in Message keeps its own
			// ImageUrl.
			if (string.IsNullOrEmpty(message.ImageUrl) && !string.IsNullOrEmpty(ImagePath))
			{
				message = new MailMessage
				{
					LanguageType = message.LanguageType,
					Title = message.Title,
					Content = message.Content,
					ImageUrl = ImagePath
				};
			}

			return message;
		}

		private static bool HasText(MailMessage message)
		{
			return message != null && (!string.IsNullOrEmpty(message.Title) || !string.IsNullOrEmpty(message.Content));
		}
	}

	[Serializable]
	public class MsgContentInfo
	{
		public string Title;

		public string Content;
	}
}
