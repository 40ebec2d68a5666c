/*
 * Drives a SkillUpgradeV24View instance that plays a skill-upgrade effect. Create instantiates the
 * prefab and wraps its view. Present turns a Result into an UpgradeResult; if the same skill and
 * character are still playing, it swaps the result in, and otherwise Begin first starts an
 * UpgradeSession built from the character level table. When the view raises Settled, the effect
 * closes either at once or, in Rapid mode, after a hold; any character level-up popup is deferred
 * until then. _holdVersion is bumped at each handoff so that a stale hold cannot close a newer
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TALDEVAN.SkillUpgradeV24;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Object = UnityEngine.Object;
using SkillRarity = TALDEVAN.SkillUpgradeV24.SkillRarity;

public sealed class StudentSkillUpgradeFx
{
	/// <summary>
	/// Color used by HighlightChangedNumbers for numbers that differ.
	/// </summary>
	public const string CHANGED_VALUE_COLOR = "#6BFF8C";

	/// <summary>
	/// Seconds a Rapid-mode presentation stays on screen after settling, before it closes.
	/// </summary>
	const float RAPID_HOLD_SEC = 0.8f;
	/// <summary>
	/// Width and height of the 1 x 1 transparent fallback icon.
	/// </summary>
	const int FALLBACK_CAPACITY = 1;
	const float DIM_COVER_SCALE = 3f;
	/// <summary>
	/// Seconds after the last experience pulse before the bar hides, when the character was already
	/// at max level.
	/// </summary>
	const float EXPERIENCE_HIDE_DELAY_SEC = 1.05f;
	const string REQUEST_ID_FORMAT = "skill-up-{0}";
	/// <summary>
	/// Matches integers or decimals such as 12 or 3.5; signs and thousands separators are not part
	/// of a match.
	/// </summary>
	const string NUMBER_PATTERN = @"\d+(?:\.\d+)?";
	/// <summary>
	/// Normalized (min x, min y, max x, max y) crop for solid card art, applied inside the sprite's
	/// UV bounds.
	/// </summary>
	static readonly Vector4 FRAMED_ICON_CROP = new Vector4(0.239f, 0.22f, 0.761f, 0.78f);

	readonly SkillUpgradeV24View _view;
	/// <summary>
	/// Advanced on each BuildUpgradeResult call, giving ids such as skill-up-1 and then skill-up-2.
	/// </summary>
	int _requestSeq;
	/// <summary>
	/// Skill and character of the last successful Begin; Present and SetIcon compare against these.
	/// </summary>
	int _skillID;
	int _characterID;
	/// <summary>
	/// A pending HoldThenClose acts only if this value is unchanged when its delay ends.
	/// </summary>
	int _holdVersion;
	/// <summary>
	/// Set when an accepted result raised the character level; FlushCharacterLevelUp consumes it
	/// once.
	/// </summary>
	bool _hasPendingCharacterLevelUp;
	/// <summary>
	/// Icon from SetIcon and the ids it belongs to; Begin uses it only when both ids match.
	/// </summary>
	Sprite _iconSprite;
	int _iconSkillID;
	int _iconCharacterID;
	bool _iconIsTransparent;
	/// <summary>
	/// Transparent texture created on first use and shared by all instances.
	/// </summary>
	static Texture2D _clearIcon;

	//==================================
	// Result
	//==================================
	public sealed class Result
	{
		/// <summary>
		/// AfterCharacterLevel of 0 or less means the level-up data is unknown. Source, when set,
		/// is the rect the effect starts from.
		/// </summary>
		public int CharacterID, SkillID;
		public string SkillName, Rarity;
		public int FromLevel, ToLevel, MaxSkillLevel;
		public int BeforeCharacterLevel, BeforeCharacterExp, AfterCharacterLevel, AfterCharacterExp;
		public string EffectLabel, EffectBefore, EffectAfter, EffectDelta, DescriptionRichText;
		public RectTransform Source;
	}

	//==================================
	// Public API
	//==================================
	public static StudentSkillUpgradeFx Create(GameObject prefab, RectTransform parent, int siblingIndex)
	{
		// Null is returned when the prefab or parent is missing, or when the instance lacks the
		// view, in which case the instance is destroyed.
		if (prefab == null || parent == null) return null;
		GameObject instance = Object.Instantiate(prefab, parent, false);
		// childCount already includes the new instance, so with 3 earlier children a siblingIndex
		// of 10 clamps to 3, the last slot.
		instance.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, parent.childCount - 1));
		SkillUpgradeV24View view = instance.GetComponent<SkillUpgradeV24View>();
		if (view == null) { Object.Destroy(instance); return null; }
		return new StudentSkillUpgradeFx(view);
	}

	public bool Present(Result result)
	{
		if (_view == null || result == null) return false;

		// Built before the branch, so the request sequence advances even if the result is then
		// rejected.
		UpgradeResult presentation = BuildUpgradeResult(result);
		string rejectReason;

		// 正在播同 skill：直接切換結果，不重播 beat-in
		if (_view.Ready && _view.Mode != SkillUpgradeV24View.PresentationMode.None
			&& _skillID == result.SkillID && _characterID == result.CharacterID
			&& _view.TryPresent(presentation, out rejectReason))
		{
			// If the character was already at max level, the experience bar is scheduled to hide
			// after its final pulse.
			if (IsMaxLevel(result.CharacterID, result.BeforeCharacterLevel)) ScheduleExperienceHide();
			OnAccepted(result);
			return true;
		}

		// A fresh start happens here; if the view then rejects the result, its visuals are
		// cancelled and false is returned.
		if (!Begin(result)) return false;
		if (!_view.TryPresent(presentation, out rejectReason))
		{
			Debug.LogWarning("[StudentSkillUpgradeFx] TryPresent rejected: " + rejectReason);
			_view.CancelVisuals();
			return false;
		}
		OnAccepted(result);
		return true;
	}

	public void Cancel()
	{
		if (_view == null) return;
		_holdVersion++; // 取消 hold close，避免它把馬上到來的新結果關掉
		// A pending character level-up popup is still shown after cancelling.
		if (_view.Ready) _view.CancelVisuals();
		FlushCharacterLevelUp();
	}

	public void OnSelectionChanged(int characterID, int skillID)
	{
		if (_view == null) return;
		// Reselecting the skill already shown keeps the effect running.
		if (skillID == _skillID && characterID == _characterID) return;
		Cancel();
	}

	//==================================
	// Internal
	//==================================
	StudentSkillUpgradeFx(SkillUpgradeV24View view)
	{
		_view = view;
		// The view's settle event drives closing through OnSettled.
		_view.Settled += OnSettled;
		ExpandDimToScreen();
	}

	// 內建 UpgradeDimGraphic 的 sizeDelta 只有 prefab canvas 那麼大，3 倍螢幕擴充使四角永遠被 cover
	void ExpandDimToScreen()
	{
		foreach (UpgradeDimGraphic dim in _view.GetComponentsInChildren<UpgradeDimGraphic>(true))
			dim.rectTransform.sizeDelta *= DIM_COVER_SCALE;

		if (_view.main != null && _view.main.graphic != null)
			_view.main.graphic.rectTransform.sizeDelta *= DIM_COVER_SCALE;
	}

	bool Begin(Result result)
	{
		bool isMaxBefore;
		ExperienceLevel[] levels = BuildExperienceLevels(result.CharacterID, result.BeforeCharacterLevel, out isMaxBefore);
		if (levels == null) return false;

		// Clamped values: FromLevel 5 with MaxSkillLevel 0 gives skill level 5 and max 5.
		// Experience is 0 when the character starts at max.
		UpgradeSession session = new UpgradeSession
		{
			skillId = result.SkillID.ToString(CultureInfo.InvariantCulture),
			skillName = result.SkillName ?? string.Empty,
			skillLevel = Mathf.Max(1, result.FromLevel),
			maxSkillLevel = Mathf.Max(result.FromLevel, result.MaxSkillLevel),
			rarity = ToRarity(result.Rarity),
			characterName = GetCharacterName(result.CharacterID),
			characterXp = isMaxBefore ? 0 : Mathf.Max(0, result.BeforeCharacterExp),
			experienceLevels = levels
		};

		bool hasJourneyIcon = _iconSprite != null && _iconSkillID == result.SkillID && _iconCharacterID == result.CharacterID;
		// Without a matching icon, the transparent texture keeps the icon slot empty.
		session.icon = hasJourneyIcon
			? GetIconTexture(_iconSprite, _iconIsTransparent, out session.iconUv, out session.iconClip)
			: GetClearIcon();

		// Invalidates any hold-close still pending from an earlier presentation.
		_holdVersion++;
		try
		{
			// 升級前已滿等時不顯示經驗條
			_view.showExperience = !isMaxBefore;
			// Infinity keeps the bar from auto-hiding until ScheduleExperienceHide sets a time.
			_view.experienceHideAt = float.PositiveInfinity;
			_view.Begin(session);
		}
		catch (ArgumentException e)
		{
			// The view reports an invalid session with ArgumentException, which Begin logs and
			// turns into false.
			Debug.LogWarning("[StudentSkillUpgradeFx] Begin rejected: " + e.Message);
			return false;
		}

		// The ids are stored only after a successful start, so a failed Begin does not count as
		// the running skill.
		if (result.Source != null) _view.SetSourceFrom(result.Source);
		_skillID = result.SkillID;
		_characterID = result.CharacterID;
		return true;
	}

	void ScheduleExperienceHide()
	{
		List<ExperienceTimeline.LevelPulse> pulses = _view.experienceBar != null ? _view.experienceBar.state.pulses : null;
		// A last pulse at 2.0 s gives a hide time of 3.05 s; with no pulses the bar hides at once.
		if (pulses == null || pulses.Count == 0) { _view.showExperience = false; return; }
		// 最後一個 pulse 之後延遲隱藏經驗條
		_view.experienceHideAt = pulses[pulses.Count - 1].time + EXPERIENCE_HIDE_DELAY_SEC;
	}

	// 結果被 view 接受後呼叫
	void OnAccepted(Result result)
	{
		// Bumping here keeps a hold-close scheduled by an earlier settle from closing the newly
		// accepted result.
		_holdVersion++;
		// The level-up popup waits until the effect closes.
		if (result.AfterCharacterLevel > result.BeforeCharacterLevel) _hasPendingCharacterLevelUp = true;
	}

	void OnSettled()
	{
		// The incremented version is handed to the wait, so any later Begin, acceptance, Cancel or
		// settle makes that wait give up.
		if (_view.Mode == SkillUpgradeV24View.PresentationMode.Rapid)
			HoldThenClose(++_holdVersion).Forget();
		else
		{
			_view.CancelVisuals();
			FlushCharacterLevelUp();
		}
	}

	async UniTaskVoid HoldThenClose(int version)
	{
		// The true argument ignores time scale, so pausing game time does not stretch the hold.
		await UniTask.Delay(TimeSpan.FromSeconds(RAPID_HOLD_SEC), true);
		if (_view == null || version != _holdVersion) return; // 旁路已 handoff，由接手端收尾
		_view.CancelVisuals();
		FlushCharacterLevelUp();
	}

	void FlushCharacterLevelUp()
	{
		// The flag is cleared before the popup is created, so repeated calls create it only once.
		if (!_hasPendingCharacterLevelUp) return;
		_hasPendingCharacterLevelUp = false;
		// 角色技能升級領取後的角色升級彈窗
		BaseCreate.Inst.CloneCharacterLevelUp(() =>
		{
			CharacterLevelUpEvent.Trigger(CharacterLevelUpEventType.CheckCharacterLevelUpAnimation);
		});
	}

	//==================================
	// Presentation
	//==================================
	UpgradeResult BuildUpgradeResult(Result result)
	{
		// Null text fields become empty strings, and each call takes the next request id.
		return new UpgradeResult
		{
			requestId = string.Format(CultureInfo.InvariantCulture, REQUEST_ID_FORMAT, ++_requestSeq),
			skillId = result.SkillID.ToString(CultureInfo.InvariantCulture),
			fromLevel = result.FromLevel,
			toLevel = result.ToLevel,
			experienceGain = GetExperienceGain(result),
			effectLabel = result.EffectLabel ?? string.Empty,
			effectBefore = result.EffectBefore ?? string.Empty,
			effectAfter = result.EffectAfter ?? string.Empty,
			effectDelta = result.EffectDelta ?? string.Empty,
			descriptionRichText = result.DescriptionRichText ?? string.Empty,
		};
	}

	static int GetExperienceGain(Result result)
	{
		// Total gain is the change in current exp plus the EXP of every level crossed. From level
		// 3 with 80 exp to level 4 with 20 exp, where level 3 needs 100, gives 20 - 80 + 100 = 40.
		// Missing rows and rows with zero EXP add nothing, and a negative total becomes 0.
		if (result.AfterCharacterLevel <= 0)
			return 0; // 伺服端沒回角色升級資訊時 gain 未知

		int gain = result.AfterCharacterExp - result.BeforeCharacterExp;
		for (int level = result.BeforeCharacterLevel; level < result.AfterCharacterLevel; level++)
		{
			CharacterLevelClass row = CharacterLevelTable.Inst.FindDataByID(result.CharacterID, level);
			if (row != null && row.EXP > 0) gain += row.EXP;
		}
		return Mathf.Max(0, gain);
	}

	static ExperienceLevel[] BuildExperienceLevels(int characterID, int beforeLevel, out bool isMaxBefore)
	{
		isMaxBefore = false;
		int maxLevel = CharacterLevelTable.Inst.FindMaxLevel(characterID);
		// Null when the before level is unset, the character has no levels, or the before level is
		// past max.
		if (beforeLevel <= 0 || maxLevel <= 0 || beforeLevel > maxLevel) return null;

		// One entry per level from before through max inclusive, so levels 8 to 10 give 3 entries;
		// any missing row makes the whole result null.
		List<ExperienceLevel> levels = new List<ExperienceLevel>(maxLevel - beforeLevel + 1);
		// If the very first row has EXP 0, its target becomes 1.
		int fallback = 1;
		for (int level = beforeLevel; level <= maxLevel; level++)
		{
			CharacterLevelClass row = CharacterLevelTable.Inst.FindDataByID(characterID, level);
			if (row == null) return null;
			int target = row.EXP > 0 ? row.EXP : fallback; // 滿等 row EXP=0：沿用前一級的目標值
			fallback = target;
			levels.Add(new ExperienceLevel(level, target, Mathf.Max(0, row.HP)));
		}
		// True when starting at max; the array then holds only that level.
		isMaxBefore = beforeLevel >= maxLevel;
		return levels.ToArray();
	}

	static string GetCharacterName(int characterID)
	{
		CharacterClass character = CharacterTable.Inst.FindDataByID(characterID);
		// An unknown character gives an empty name.
		return character != null ? LocalizationMGR.Inst.GetLocalizedString(character.CHARACTERS_NAME_ID.ToString()) : string.Empty;
	}

	static SkillRarity ToRarity(string rarity)
	{
		// Any other string, null included, maps to R.
		switch (rarity)
		{
			case "SSR": return SkillRarity.SSR;
			case "SR": return SkillRarity.SR;
			default: return SkillRarity.R;
		}
	}

	static bool IsMaxLevel(int characterID, int level)
	{
		int max = CharacterLevelTable.Inst.FindMaxLevel(characterID);
		// A character with no levels (max 0) never counts as max level.
		return max > 0 && level >= max;
	}

	static Texture2D GetClearIcon()
	{
		if (_clearIcon != null) return _clearIcon;
		// Apply with makeNoLongerReadable set uploads the pixel and drops the CPU-side copy.
		_clearIcon = new Texture2D(FALLBACK_CAPACITY, FALLBACK_CAPACITY, TextureFormat.RGBA32, false) { name = "SkillUpgradeFxClearIcon" };
		_clearIcon.SetPixel(0, 0, Color.clear);
		_clearIcon.Apply(false, true);
		return _clearIcon;
	}

	// 透明 PNG 用 fit-crop，實心卡圖用角色卡內框裁切
	static Texture GetIconTexture(Sprite sprite, bool isTransparent, out Vector4 iconUv, out Vector4 iconClip)
	{
		// The sprite's UV bounds in its texture; when there are no UVs, the whole 0..1 range is
		// used.
		Vector2[] spriteUv = sprite.uv;
		Vector2 uvMin = new Vector2(0f, 0f);
		Vector2 uvMax = new Vector2(1f, 1f);
		if (spriteUv != null && spriteUv.Length != 0)
		{
			uvMin = new Vector2(float.MaxValue, float.MaxValue);
			uvMax = new Vector2(float.MinValue, float.MinValue);
			foreach (Vector2 uv in spriteUv)
			{
				uvMin = Vector2.Min(uvMin, uv);
				uvMax = Vector2.Max(uvMax, uv);
			}
		}

		// Crop fractions are lerped unclamped inside the bounds, so with x bounds 0.5..0.75 a
		// crop.x of 0.2 gives 0.55, and values below 0 reach outside the sprite. iconClip keeps
		// the sprite's own bounds.
		Vector4 crop = isTransparent ? GetFitCrop(sprite.rect.size) : FRAMED_ICON_CROP;
		iconUv = new Vector4(Mathf.LerpUnclamped(uvMin.x, uvMax.x, crop.x), Mathf.LerpUnclamped(uvMin.y, uvMax.y, crop.y),
			Mathf.LerpUnclamped(uvMin.x, uvMax.x, crop.z), Mathf.LerpUnclamped(uvMin.y, uvMax.y, crop.w));
		iconClip = new Vector4(uvMin.x, uvMin.y, uvMax.x, uvMax.y);
		return sprite.texture;
	}

	static Vector4 GetFitCrop(Vector2 size)
	{
		// Pads the shorter axis so the whole image fits a square: for 200 x 100, v = (2 - 1) * 0.5
		// = 0.5, giving y from -0.5 to 1.5. Zero or negative sizes use the full rect.
		if (size.x <= 0f || size.y <= 0f) return new Vector4(0f, 0f, 1f, 1f);
		if (size.x >= size.y)
		{
			float v = (size.x / size.y - 1f) * 0.5f;
			return new Vector4(0f, -v, 1f, 1f + v);
		}
		float u = (size.y / size.x - 1f) * 0.5f;
		return new Vector4(-u, 0f, 1f + u, 1f);
	}

	//==================================
	// External FX
	//==================================
	public void SetIcon(int characterID, int skillID, Sprite sprite, bool isTransparent)
	{
		// Without a texture the call is ignored; otherwise the icon is cached for the next Begin.
		if (sprite == null || sprite.texture == null) return;
		_iconSprite = sprite;
		_iconSkillID = skillID;
		_iconCharacterID = characterID;
		_iconIsTransparent = isTransparent;

		// Applied live only when the view is Ready and showing this same skill and character; both
		// the main graphic and the rapid card are updated.
		if (_view == null || !_view.Ready || skillID != _skillID || characterID != _characterID) return;
		Texture texture = GetIconTexture(sprite, isTransparent, out Vector4 uv, out Vector4 clip);
		if (_view.main != null && _view.main.graphic != null)
		{
			_view.main.graphic.icon = texture;
			_view.main.graphic.iconUV = uv;
			_view.main.graphic.iconClip = clip;
		}
		if (_view.rapidCard != null)
		{
			_view.rapidCard.icon = texture;
			_view.rapidCard.iconUV = uv;
			_view.rapidCard.iconClip = clip;
		}
	}

	public Text[] GetTexts()
	{
		// Inactive Text components are included; with no view, an empty array is returned.
		return _view == null ? Array.Empty<Text>() : _view.GetComponentsInChildren<Text>(true);
	}

	public static string HighlightChangedNumbers(string before, string after)
	{
		// Numbers are paired by position. "ATK 10, CD 3" to "ATK 12, CD 3" colors only 12. If the
		// counts differ, after is returned unchanged; a null or empty before returns after, and a
		// null or empty after returns an empty string.
		if (string.IsNullOrEmpty(after)) return string.Empty;
		if (string.IsNullOrEmpty(before)) return after;

		MatchCollection oldMatches = Regex.Matches(before, NUMBER_PATTERN);
		MatchCollection newMatches = Regex.Matches(after, NUMBER_PATTERN);
		if (oldMatches.Count != newMatches.Count) return after;

		StringBuilder sb = new StringBuilder(after.Length + 32);
		int cursor = 0;
		for (int i = 0; i < newMatches.Count; i++)
		{
			Match match = newMatches[i];
			// Copies the text between the previous match and this one unchanged.
			sb.Append(after, cursor, match.Index - cursor);
			if (match.Value == oldMatches[i].Value) sb.Append(match.Value);
			else sb.Append("<color=").Append(CHANGED_VALUE_COLOR).Append('>').Append(match.Value).Append("</color>");
			cursor = match.Index + match.Length;
		}
		// Appends whatever follows the last match.
		sb.Append(after, cursor, after.Length - cursor);
		return sb.ToString();
	}
}
