/*
 * Draws one card for either the self side or the other side. SetInformation chooses between a
 * skill card and a plain attribute card. A skill card takes its icon and frame from the matching
 * GameSkeletonInfo in the cached skin. A plain card takes its mini sprite or symbol from the skin,
 * or from TextureCacheData by a fixed key when the skin lacks it. The isSelf and skillID values
 * are kept in fields so a later SetGrayColor call knows whether to tint, so SetInformation must
 * run first. SetColor and SetSpineActive apply one state to all images or all three Spine layers
 * at once.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
	public class DefualCardActor : MonoBehaviour
	{
		/// <summary>
		/// Tint for the gray state; alpha stays 255, so only the RGB values darken.
		/// </summary>
		private Color32 _grayColor = new Color32(180, 180, 180, 255);

		/// <summary>
		/// White at full alpha, which leaves each image at its sprite's own colors.
		/// </summary>
		private Color32 _originalColor = new Color32(255, 255, 255, byte.MaxValue);

		[SerializeField]
		private Image _imgActivity;

		public Text _txtID;

		public GameObject defualUser1;

		public GameObject defualUser2;

		public Image img_Card;

		public Image img_Card_Frame;

		public SkeletonGraphic spine_bottom;

		public SkeletonGraphic spine_middle;

		public SkeletonGraphic spine_top;

		public GameObject Symbol;

		public Image img_SymbolCard;

		public Image img_BG;

		public Material originalMaterial;

		public Material grayMaterial;

		/// <summary>
		/// Stored by SetInformation and read by SetGrayColor, which leaves cards that are not self
		/// untouched.
		/// </summary>
		private bool _isSelf;

		private int _skillID;

		/// <summary>
		/// attributesType is only used when skillID is 0 or less: 0 and 1 pick attack or defense
		/// art, 2 hides the card or symbol, 3 clears its sprite, and any other value changes
		/// nothing. _activityCoin only drives the activity badge.
		/// </summary>
		public void SetInformation(bool isSelf, int attributesType, int skillID, List<int> _activityCoin = null)
		{
			// Runs before the skill branch, which may overwrite _txtID again when the skill icon
			// is missing.
			CharacterEnable(isSelf, skillID);
			// The badge is updated only for a self card with skill 0; otherwise it keeps its
			// earlier state. A null or empty list hides it, and a list with one entry shows it.
			if (_imgActivity != null && isSelf && skillID == 0)
			{
				if (_activityCoin != null)
				{
					if (_activityCoin.Count > 0)
					{
						_imgActivity.gameObject.SetActive(true);
					}
					else
					{
						_imgActivity.gameObject.SetActive(false);
					}
				}
				else
				{
					_imgActivity.gameObject.SetActive(false);
				}
			}
			_isSelf = isSelf;
			_skillID = skillID;
			int characterID = GameData.Inst.UserPlayerData.CharacterID;
			defualUser1.SetActive(value: false);
			defualUser2.SetActive(value: false);
			if (_isSelf)
			{
				// Self cards always get a 232 by 232 image.
				img_Card.GetComponent<RectTransform>().sizeDelta = new Vector2(232f, 232f);
			}
			if (_isSelf)
			{
				// Hidden here and shown again only on the non-skill path below.
				Symbol.SetActive(value: false);
			}
			if (skillID > 0)
			{
				if (_isSelf)
				{
					img_Card.gameObject.SetActive(true);
					img_Card_Frame.gameObject.SetActive(true);
				}
				// Returning on a missing skin or skeleton list leaves img_Card with its previous
				// sprite.
				GameSkinInfo skinInfo = GameSkinCacheData.Inst.GetSkinInfo(isSelf);
				if (skinInfo == null || skinInfo.SkillSkeletonInfo == null)
				{
					return;
				}
				// Only the first entry whose ID equals skillID is used; if none matches, no sprite
				// changes.
				foreach (GameSkeletonInfo item in skinInfo.SkillSkeletonInfo)
				{
					if (item.ID != skillID)
					{
						continue;
					}
					if (isSelf)
					{
						img_Card.sprite = item.Icon_User;
						// With no user icon, the image is turned off and the ID is written as text
						// instead (skill 12 shows "12"). When an icon exists, the text is cleared.
						if (item.Icon_User == null)
						{
							img_Card.enabled = false;
							_txtID.text = string.Format("{0}", skillID);
						}
						else
						{
							img_Card.enabled = true;
							_txtID.text = "";
						}
						if (item.Icon_Frame == null)
						{
							img_Card_Frame.enabled = false;
						}
						else
						{
							img_Card_Frame.enabled = true;
						}
						img_Card_Frame.sprite = item.Icon_Frame;
						SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
						if (skillClass != null)
						{
							// Only rank 4 skills animate the three Spine layers. A skill missing
							// from the table leaves the layers in their previous state.
							if (skillClass.SKILL_RANK == 4)
							{
								SetSpineActive(active: true);
							}
							else
							{
								SetSpineActive(active: false);
							}
						}
					}
					else
					{
						// The other side only swaps the sprite; the frame, text and Spine layers
						// are not touched.
						img_Card.sprite = item.Icon_Player;
						img_Card.gameObject.SetActive(true);
					}
					break;
				}
				return;
			}
			// Reaching here means skillID is 0 or negative, so a self card resets to the symbol
			// layout in normal colors.
			if (_isSelf)
			{
				img_Card.gameObject.SetActive(false);
				img_Card_Frame.gameObject.SetActive(false);
				SetSpineActive(active: false);
				Symbol.SetActive(true);
				SetGrayColor(active: false);
			}
			switch (attributesType)
			{
			case 0:
				if (_isSelf)
				{
					GameSkinInfo skinInfo3 = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true);
					if (skinInfo3 != null)
					{
						// The skin's sprite wins. Otherwise the sprite is loaded by key and
						// assigned only when the callback runs. If the skin itself is null,
						// nothing is assigned.
						if (skinInfo3.atk_mini_symbol != null)
						{
							img_SymbolCard.sprite = skinInfo3.atk_mini_symbol;
						}
						else
						{
							TextureCacheData.Inst.LoadData("monster_img_atk_001_atk_mini_symbol", delegate(Sprite sprite)
							{
								img_SymbolCard.sprite = sprite;
							}, true);
						}
					}
				}
				else
				{
					// The other side uses the default GetSkinInfo overload and shows the full mini
					// card image instead of a symbol.
					GameSkinInfo skinInfo2 = GameSkinCacheData.Inst.GetSkinInfo();
					img_Card.gameObject.SetActive(true);
					if (skinInfo2 != null)
					{
						if (skinInfo2.atk_mini != null)
						{
							img_Card.sprite = skinInfo2.atk_mini;
						}
						else
						{
							TextureCacheData.Inst.LoadData("monster_img_atk_001_atk_mini", delegate(Sprite sprite)
							{
								img_Card.sprite = sprite;
							}, true);
						}
					}
				}
				break;
			case 1:
				// Same lookup as case 0, but with the defense sprites and keys.
				if (isSelf)
				{
					GameSkinInfo skinInfo5 = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true);
					if (skinInfo5 != null)
					{
						if (skinInfo5.def_mini_symbol != null)
						{
							img_SymbolCard.sprite = skinInfo5.def_mini_symbol;
						}
						else
						{
							TextureCacheData.Inst.LoadData("monster_img_def_001_def_mini_symbol", delegate(Sprite sprite)
							{
								img_SymbolCard.sprite = sprite;
							}, true);
						}
					}
				}
				else
				{
					GameSkinInfo skinInfo4 = GameSkinCacheData.Inst.GetSkinInfo();
					img_Card.gameObject.SetActive(true);
					if (skinInfo4 != null)
					{
						if (skinInfo4.def_mini != null)
						{
							img_Card.sprite = skinInfo4.def_mini;
						}
						else
						{
							TextureCacheData.Inst.LoadData("monster_img_def_001_def_mini", delegate(Sprite sprite)
							{
								img_Card.sprite = sprite;
							}, true);
						}
					}
				}
				break;
			case 2:
				// Hides the symbol or the whole card image, depending on the side.
				if (isSelf)
				{
					Symbol.SetActive(false);
				}
				else
				{
					img_Card.gameObject.SetActive(false);
				}
				break;
			case 3:
				if (isSelf)
				{
					img_SymbolCard.sprite = null;
				}
				else
				{
					img_Card.sprite = null;
				}
				break;
			}
		}

		/// <summary>
		/// Only self cards are tinted. When the user's CharacterID is 100004, active is ignored and
		/// a self card always gets the original color.
		/// </summary>
		public void SetGrayColor(bool active)
		{
			if (GameData.Inst.UserPlayerData.CharacterID == 100004)
			{
				if (_isSelf)
				{
					SetColor(_originalColor, originalMaterial);
				}
				return;
			}
			if (_isSelf)
			{
				if (active)
				{
					SetColor(_grayColor, grayMaterial);
				}
				else
				{
					SetColor(_originalColor, originalMaterial);
				}
			}
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}

		public void Show()
		{
			gameObject.SetActive(true);
		}

		/// <summary>
		/// Images receive the color while the Spine layers receive the material, so both
		/// originalMaterial and grayMaterial need to be assigned.
		/// </summary>
		private void SetColor(Color32 color, Material material)
		{
			img_BG.color = color;
			img_Card.color = color;
			img_SymbolCard.color = color;
			img_Card_Frame.color = color;
			spine_bottom.material = material;
			spine_middle.material = material;
			spine_top.material = material;
		}

		/// <summary>
		/// Freeze, both update modes, the GameObjects and the components switch together, so a
		/// hidden layer also stops updating while invisible.
		/// </summary>
		private void SetSpineActive(bool active)
		{
			UpdateMode updateMode = ((!active) ? UpdateMode.Nothing : UpdateMode.FullUpdate);
			spine_bottom.freeze = !active;
			spine_middle.freeze = !active;
			spine_top.freeze = !active;
			spine_bottom.UpdateMode = updateMode;
			spine_middle.UpdateMode = updateMode;
			spine_top.UpdateMode = updateMode;
			spine_bottom.updateWhenInvisible = updateMode;
			spine_middle.updateWhenInvisible = updateMode;
			spine_top.updateWhenInvisible = updateMode;
			spine_bottom.gameObject.SetActive(active);
			spine_middle.gameObject.SetActive(active);
			spine_top.gameObject.SetActive(active);
			spine_bottom.enabled = active;
			spine_middle.enabled = active;
			spine_top.enabled = active;
		}

		/// <summary>
		/// Does nothing when _txtID is unassigned. In the listed room types the text is always
		/// blank. Elsewhere it shows the skill ID only when that side's character flag is off and
		/// skillID is nonzero (flag false and skill 7 gives "7").
		/// </summary>
		private void CharacterEnable(bool isSelf, int skillID)
		{
			if (!(_txtID == null))
			{
				if (IsDebugIDHiddenRoom(CacheData.Inst.NowCardGameType))
				{
					_txtID.text = "";
					return;
				}
				bool flag = (isSelf ? GameData.Inst.UserEnableCharacter : GameData.Inst.PlayerEnableCharacter);
				_txtID.text = ((!flag && skillID != 0) ? string.Format("{0}", skillID) : "");
			}
		}

		/// <summary>
		/// True for the room types in which CharacterEnable always blanks the ID text.
		/// </summary>
		private static bool IsDebugIDHiddenRoom(int roomType)
		{
			switch (roomType)
			{
			case 4:
			case 41:
			case 6:
			case 7:
			case 9:
				return true;
			default:
				return false;
			}
		}
	}
}
