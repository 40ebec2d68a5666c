/*
 * Builds and repairs a character's saved deck records ("remarks") from the character table: six
 * skill decks, three trial decks and default emoji packs. Default skills always go through
 * usingRank, so decks list skills by rank 1 to 4. Remark creates a full record only when none with
 * decks exists, and EnsureDefaultRemark fills a record that lacks decks.
 * RepairIncompleteSkillDecks walks every saved record, patches short decks and missing indices,
 * and saves only the records that changed. UpdateData sends the character-related requests through
 * ClientSend and then runs the same default setup.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
	public class NewCharacterTool : Singleton<NewCharacterTool>
	{
		/// <summary>牌組名稱尚未設定時的顯示用代碼。</summary>
		private const int UnsetNameCode = -1;

		/// <summary>招式分頁數（存檔需六組）。</summary>
		private const int SkillGroupCount = 6;

		/// <summary>試用招式分頁數。</summary>
		private const int TrySkillGroupCount = 3;

		/// <summary>牌組預設名稱代碼的位移；讀入 NameCode 優先，未設定才用此位移。</summary>
		private const int DeckNameCodeOffset = 5;

		/// <summary>主戰局牌組招式數。</summary>
		private const int BattleDeckSkillCount = 8;

		/// <summary>
		/// 更新角色數據
		/// </summary>
		/// <param name="id"> 角色 ID </param>
		public void UpdateData(int id, string key = "NewCharacter") {
			Singleton<ClientSend>.Inst.GetCharacterList(key);
			Singleton<ClientSend>.Inst.GetCharacterSkin(key);
			Singleton<ClientSend>.Inst.GetCharacterCard(key);
			Singleton<ClientSend>.Inst.IconList(key);
			Singleton<ClientSend>.Inst.EmojiList(key);
			
			var list = new List<int>();			
			// The skill request is sent with an empty ID list.
			Singleton<ClientSend>.Inst.GetCharacterSkill(list, key);
			Remark(id, key);
		}

		/// <summary>
		/// 角色設定
		/// </summary>
		/// <param name="CharacterID"> 角色 ID </param>
		/// <param name="s"> 備註資訊 </param>
		public void Remark(int CharacterID, string s = "") {
			var data = Singleton<CharacterTable>.Inst.FindDataByID(CharacterID);
			if (data != null) {
				var remarkData = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(CharacterID);
				// An existing record with at least one deck is left untouched, so Remark never
				// overwrites decks already saved.
				if (remarkData != null && remarkData.SkillDatas != null && remarkData.SkillDatas.Count > 0) {
					return;
				}
				// usingRank drops IDs missing from the skill table or with a rank outside 1 to 4,
				// so the default list can be shorter than the table entry.
				var defaultSkills = usingRank(data.CHARACTERS_DEFAULT_SKILLS);
				var skillDatas = BuildDefaultSkillDatas(data, defaultSkills);
				var trySkillDatas = BuildDefaultTrySkillDatas(data, defaultSkills);
				BuildDefaultEmojiDatas(CharacterID, out var emojis, out var characterEmojis);
				Singleton<CharacterRemarkTool>.Inst.NewRemark(CharacterID, skillDatas, trySkillDatas, emojis, characterEmojis, s);
			}
		}

		/// <summary>
		/// 補寫角色缺少的預設牌組。
		/// </summary>
		public bool EnsureDefaultRemark(int characterID, string key = "") {
			// Returns false without changing anything until CacheData.SkillDeckRepaired is set.
			// True means a record was created or its decks were filled.
			if (!Singleton<CacheData>.Inst.SkillDeckRepaired) {
				return false;
			}
			var characterInfo = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
			if (characterInfo == null) {
				return false;
			}

			var remarkData = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(characterID);
			if (remarkData == null) {
				// No record at all: build the complete default record.
				Remark(characterID, key);
				return true;
			}

			if (remarkData.SkillDatas != null && remarkData.SkillDatas.Count > 0) {
				return false;
			}

			var defaultSkills = usingRank(characterInfo.CHARACTERS_DEFAULT_SKILLS);
			// Existing trial decks are kept; only a missing or empty list is replaced.
			if (remarkData.TrySkillDatas == null || remarkData.TrySkillDatas.Count == 0) {
				remarkData.TrySkillDatas = BuildDefaultTrySkillDatas(characterInfo, defaultSkills);
			}

			Singleton<CharacterRemarkTool>.Inst.SaveSkillNew(characterID, BuildDefaultSkillDatas(characterInfo, defaultSkills));
			return true;
		}

		/// <summary>
		/// 不完整牌組（套數不足、技能缺格等）時補滿並存檔。
		/// </summary>
		public void RepairIncompleteSkillDecks() {
			var allRemarks = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData();
			// Records without decks are skipped here; EnsureDefaultRemark covers those.
			foreach (var remarkData in allRemarks) {
				if (remarkData == null || remarkData.SkillDatas == null || remarkData.SkillDatas.Count == 0) {
					continue;
				}

				if (TryRepairSkillDecks(remarkData)) {
					Singleton<CharacterRemarkTool>.Inst.SaveSkillNew(remarkData.CharacterID, remarkData.SkillDatas);
				}
			}
		}

		/// <summary>
		/// 依角色預設主戰局補滿牌組與技能槽；回傳是否有變更需存檔。
		/// </summary>
		private bool TryRepairSkillDecks(RemarkCharacterGetClass remarkData) {
			var characterInfo = Singleton<CharacterTable>.Inst.FindDataByID(remarkData.CharacterID);
			if (characterInfo == null) {
				return false;
			}

			var defaultSkills = usingRank(characterInfo.CHARACTERS_DEFAULT_SKILLS);
			// Repairs are made only from a complete default deck, so a character whose defaults
			// have fewer than eight valid skills is left as saved.
			if (!IsDeckFull(defaultSkills)) {
				Debug.LogWarning($"[NewCharacterTool] 角色 {remarkData.CharacterID} 的 CHARACTERS_DEFAULT_SKILLS 不足 {BattleDeckSkillCount} 招，略過牌組修補");
				return false;
			}

			var changed = false;
			var hasUsing = false;
			foreach (var data in remarkData.SkillDatas) {
				if (data == null) {
					continue;
				}

				if (data.isUsing) {
					hasUsing = true;
				}

				// A deck with too few skills or a zero slot is replaced entirely by a fresh copy
				// of the defaults, not merged.
				if (!IsDeckFull(data.SkillList)) {
					data.SkillList = new List<int>(defaultSkills);
					changed = true;
				}
			}

			// Adds any missing index from 0 to 5: decks at indices 0 and 2 gain new default decks
			// 1, 3, 4 and 5.
			for (var index = 0; index < SkillGroupCount; index++) {
				if (remarkData.SkillDatas.Exists(x => x != null && x.Index == index)) {
					continue;
				}

				remarkData.SkillDatas.Add(CreateDefaultDeck(index, defaultSkills));
				changed = true;
			}

			// Sorting nulls as int.MaxValue puts null entries last.
			remarkData.SkillDatas.Sort((a, b) => (a?.Index ?? int.MaxValue).CompareTo(b?.Index ?? int.MaxValue));

			var firstData = remarkData.SkillDatas.Find(x => x != null);
			// If no deck was active, the lowest-index deck becomes active; active flags already
			// set are not changed.
			if (!hasUsing && firstData != null) {
				firstData.isUsing = true;
				changed = true;
			}

			return changed;
		}

		private static bool IsDeckFull(List<int> skills) {
			// Eight non-zero IDs count as full; seven IDs, or eight with a zero among them, do
			// not. Longer lists also count as full.
			if (skills == null || skills.Count < BattleDeckSkillCount) {
				return false;
			}

			foreach (var skillID in skills) {
				if (skillID == 0) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// 建立角色圖鑑預設牌組（六套空名，技能相同）；第一套為 0 的主戰局。
		/// </summary>
		private List<RemarkShortCutData> BuildDefaultSkillDatas(CharacterClass info, List<int> defaultSkills) {
			// Deck 0 takes its name code from PAGE_1_NAME and starts active. Decks 1 to 5 come
			// from CreateDefaultDeck with name codes 6 to 10. Every deck gets its own copy of the
			// skill list.
			var skillDatas = new List<RemarkShortCutData> {
				remark(0, info.PAGE_1_NAME, new List<int>(defaultSkills), true),
			};

			for (var index = 1; index < SkillGroupCount; index++) {
				skillDatas.Add(CreateDefaultDeck(index, defaultSkills));
			}

			return skillDatas;
		}

		private static RemarkShortCutData CreateDefaultDeck(int index, List<int> defaultSkills) {
			// NameCode is index plus 5, e.g. index 3 gives 8. The list copy means editing one deck
			// never changes another.
			return new RemarkShortCutData {
				Index = index,
				Name = string.Empty,
				NameCode = index + DeckNameCodeOffset,
				SkillList = new List<int>(defaultSkills),
				isUsing = false,
			};
		}

		/// <summary>
		/// 主戰局第一套預設招式（順序依 CHARACTERS_DEFAULT_SKILLS 的技能等級排序）。
		/// </summary>
		public List<int> GetDefaultDeckSkills(int characterID) {
			var data = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
			return data != null ? usingRank(data.CHARACTERS_DEFAULT_SKILLS) : new List<int>();
		}

		/// <summary>
		/// 試用牌組預設（1～3 套；未設定時用主戰局）。
		/// </summary>
		public List<int> GetDefaultTryDeckSkills(int characterID, int deckIndex) {
			var data = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
			if (data == null) {
				return new List<int>();
			}

			// Indexes 0 to 2 select TRY_SKILL_1 to TRY_SKILL_3. Any other index, or an empty trial
			// list, falls back to the rank-sorted defaults. Trial lists are returned in table
			// order, not re-sorted.
			var trySkills = deckIndex switch {
				0 => data.TRY_SKILL_1,
				1 => data.TRY_SKILL_2,
				2 => data.TRY_SKILL_3,
				_ => null,
			};

			if (trySkills == null || trySkills.Count <= 0) {
				return usingRank(data.CHARACTERS_DEFAULT_SKILLS);
			}

			return new List<int>(trySkills);
		}

		/// <summary>
		/// 建立角色圖鑑試用預設牌組，依序對應 Try1～Try3；未設定時用主戰局。
		/// </summary>
		private List<RemarkShortCutData> BuildDefaultTrySkillDatas(CharacterClass info, List<int> defaultSkills) {
			var trySkillDatas = new List<RemarkShortCutData>();
			// Trial decks get indices 0, 1 and 2 in this order, and only the first is marked
			// active.
			AddTrySkillData(trySkillDatas, info.TRY_SKILL_1, info.TRY_NAME_1, defaultSkills);
			AddTrySkillData(trySkillDatas, info.TRY_SKILL_2, info.TRY_NAME_2, defaultSkills);
			AddTrySkillData(trySkillDatas, info.TRY_SKILL_3, info.TRY_NAME_3, defaultSkills);
			return trySkillDatas;
		}

		private void AddTrySkillData(List<RemarkShortCutData> trySkillDatas, List<int> trySkills, string tryNameCode, List<int> defaultSkills) {
			// Caps the list at three trial decks.
			if (trySkillDatas.Count >= TrySkillGroupCount) {
				return;
			}

			// A missing or empty trial skill list falls back to a copy of the default skills.
			var skillList = trySkills != null && trySkills.Count > 0
				? new List<int>(trySkills)
				: new List<int>(defaultSkills);

			// The name code is parsed from the table's string; text that is not an integer gives
			// UnsetNameCode (-1).
			trySkillDatas.Add(new RemarkShortCutData {
				Index = trySkillDatas.Count,
				Name = string.Empty,
				NameCode = int.TryParse(tryNameCode, out var tryCode) ? tryCode : UnsetNameCode,
				SkillList = skillList,
				isUsing = trySkillDatas.Count == 0,
			});
		}

		/// <summary>
		/// 建立角色圖鑑表情預設包，依道具類型分類
		/// </summary>
		/// <param name="characterID"> 角色 ID </param>
		private void BuildDefaultEmojiDatas(int characterID, out List<EmojiData> emojis, out List<EmojiData> characterEmojis) {
			emojis = new List<EmojiData>();
			characterEmojis = new List<EmojiData>();

			// Both lists stay empty when the character has no version entry or no default emoji
			// list.
			var data = Singleton<CharactersVersionTable>.Inst.FindByID(characterID);
			if (data == null || data.DEFAULT_EMOJI == null) {
				return;
			}

			// Names that are empty or missing from ItemTable are skipped. Items whose PRIZE_TYPE
			// is neither "Emoji" nor "CharacterEmoji" go into neither list.
			foreach (var itemName in data.DEFAULT_EMOJI) {
				if (string.IsNullOrEmpty(itemName)) {
					continue;
				}

				var itemClass = Singleton<ItemTable>.Inst.FindDataByName(itemName);
				if (itemClass == null) {
					continue;
				}

				var emojiData = new EmojiData {
					ItemName = itemName,
					PrizeType = itemClass.PRIZE_TYPE,
					TargetID = itemClass.TARGET_ID,
				};

				if (itemClass.PRIZE_TYPE == "Emoji") {
					emojis.Add(emojiData);
				}
				else if (itemClass.PRIZE_TYPE == "CharacterEmoji") {
					characterEmojis.Add(emojiData);
				}
			}
		}

		/// <summary>
		/// 組合備註數據
		/// </summary>
		/// <param name="index"> 索引值 </param>
		/// <param name="nameCode"> 備註名稱代碼 </param>
		/// <param name="usingRank"> 技能代碼陣列 </param>
		/// <param name="usingState"> 使用狀態 </param>
		/// <returns></returns>
		private RemarkShortCutData remark(int index, int nameCode, List<int> usingRank, bool usingState) {
			// A nameCode of zero or below falls back to index + 5, so deck 0 with an unset page
			// name gets 5.
			return new RemarkShortCutData { Index = index, Name = string.Empty, NameCode = nameCode > 0 ? nameCode : index + DeckNameCodeOffset, SkillList = usingRank, isUsing = usingState};
		}

		/// <summary>
		/// 調整技能順序
		/// </summary>
		/// <param name="list"> 技能代碼陣列 </param>
		/// <returns></returns>
		private List<int> usingRank(List<int> list) {
			// Skills are bucketed by SKILL_RANK 1 to 4 and joined in rank order, keeping input
			// order within a rank. Example: A (rank 3), B (rank 1), C (rank 3), D (rank 2) become
			// B, D, A, C. IDs not found in SkillTable, or with another rank, are dropped.
			var SP = new List<int>();
			var SS = new List<int>();
			var SSS = new List<int>();
			var XS = new List<int>();
			var result = new List<int>();
			foreach (var x in list) {
				var info = Singleton<SkillTable>.Inst.FindDataByID(x);
				if (info != null) {
					switch (info.SKILL_RANK) {
                        case 1: {
                            SP.Add(x);
							break;
						}
						case 2: {
                            SS.Add(x);
							break;
						}
						case 3: {
                            SSS.Add(x);
							break;
						}
                        case 4: {
                            XS.Add(x);
                            break;
						}
					}
				}
			}

			foreach(var x in SP) {
				result.Add(x);
			}			
			foreach (var x in SS) {
				result.Add(x);
			}
			foreach (var x in SSS) {
				result.Add(x);
			}
			foreach (var x in XS) {
				result.Add(x);
			}
			return result;
		}
	}
}
