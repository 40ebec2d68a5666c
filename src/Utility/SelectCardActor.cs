/*
 * Draws the selected, highlighted form of a card for the self side or the other side.
 * SetInformation stores the attribute type, skill ID and side, resets the select layers and
 * _isShowing, and prepares the sprites. For a self skill card it also prepares the Spine light
 * skeleton. Show later plays the matching light animation from that stored state, so
 * SetInformation must run before Show. _isShowing keeps a repeated Show from replaying the
 * animation. _isSetData records whether the light sprite and Spine data were both found.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
	public class SelectCardActor : MonoBehaviour
	{
		[SerializeField]
		private Image _imgActivity;

		public GameObject userSelect_1;

		public GameObject userSelect_2;

		public SkeletonGraphic spine_Light;

		public SkeletonGraphic spine_particle;

		public Image img_BGLight;

		public Image img_Select;

		public Image img_Select_Frame;

		public Image img_SymbolSelect;

		public GameObject playerSelect_1;

		private int _attributesType;

		private int _skillID;

		private bool _isSelf;

		/// <summary>
		/// Set by Show and cleared by Hide and SetInformation; it prevents the light animation from
		/// starting twice.
		/// </summary>
		private bool _isShowing;

		/// <summary>
		/// True only when the skin gave both the light sprite and the Spine asset for the
		/// attribute; Show plays the light only when it is set.
		/// </summary>
		private bool _isSetData;

		public void SetInformation(bool isSelf, int attributesType, int skillID, System.Collections.Generic.List<int> _activityCoin = null)
		{
			if (isSelf)
			{
				img_Select.GetComponent<RectTransform>().sizeDelta = new Vector2(232f, 232f);
			}
			// Unlike the plain card, the badge here is updated for every self card whatever its
			// skill ID. A null or empty list hides it.
			if (_imgActivity != null && isSelf)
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
			_attributesType = attributesType;
			_skillID = skillID;
			_isSelf = isSelf;
			userSelect_1.SetActive(false);
			userSelect_2.SetActive(false);
			spine_Light.gameObject.SetActive(false);
			// Because of this reset, the next Show plays the light again even without a Hide in
			// between.
			_isShowing = false;
			if (skillID > 0)
			{
				GameSkinInfo skinInfo = GameSkinCacheData.Inst.GetSkinInfo(isSelf);
				if (skinInfo != null && skinInfo.SkillSkeletonInfo != null)
				{
					// Only the first entry with a matching ID is used; with no match, img_Select
					// keeps its old sprite.
					foreach (GameSkeletonInfo item in skinInfo.SkillSkeletonInfo)
					{
						if (item.ID != skillID)
						{
							continue;
						}
						if (isSelf)
						{
							img_Select.sprite = item.Icon_User;
							if (item.Icon_User == null)
							{
								img_Select.enabled = false;
							}
							else
							{
								img_Select.enabled = true;
							}
							// The frame is optional. With a null Icon_Frame its object is active
							// but the image component is disabled.
							if (img_Select_Frame != null)
							{
								img_Select_Frame.sprite = item.Icon_Frame;
								img_Select_Frame.gameObject.SetActive(true);
								if (item.Icon_Frame == null)
								{
									img_Select_Frame.enabled = false;
								}
								else
								{
									img_Select_Frame.enabled = true;
								}
							}
						}
						else
						{
							img_Select.sprite = item.Icon_Player;
						}
						break;
					}
				}
			}
			else if (img_Select_Frame != null)
			{
				// A card without a skill hides the frame.
				img_Select_Frame.gameObject.SetActive(false);
			}
			if (_isSelf)
			{
				if (skillID > 0)
				{
					userSelect_1.SetActive(true);
					spine_Light.gameObject.SetActive(true);
					// Cleared before the switch, so a missing skin or an attribute of 2 or 3
					// leaves Show without a light animation.
					_isSetData = false;
					switch (attributesType)
					{
					case 0:
						if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true) != null)
						{
							// Assigning skeletonDataAsset does not rebuild the graphic by itself;
							// the Initialize(true) after the switch does that.
							spine_Light.skeletonDataAsset = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).SpineAtk;
							img_BGLight.sprite = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).atk_light;
							if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).atk_light == null)
							{
								img_BGLight.enabled = false;
							}
							else
							{
								img_BGLight.enabled = true;
							}
							if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).atk_light != null && GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).SpineAtk != null)
							{
								_isSetData = true;
							}
						}
						break;
					case 1:
						if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true) != null)
						{
							spine_Light.skeletonDataAsset = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).SpineDef;
							img_BGLight.sprite = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).def_light;
							if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).def_light == null)
							{
								img_BGLight.enabled = false;
							}
							else
							{
								img_BGLight.enabled = true;
							}
							if (GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).def_light != null && GameSkinCacheData.Inst.GetSkinInfo(isSelf: true).SpineDef != null)
							{
								_isSetData = true;
							}
						}
						break;
					case 2:
					case 3:
						spine_Light.skeletonDataAsset = null;
						img_BGLight.sprite = null;
						break;
					}
					// With raycastTarget off, the light layer does not take pointer input from the
					// elements under it.
					spine_Light.raycastTarget = false;
					spine_Light.Initialize(true);
				}
				else
				{
					// A self card without a skill shows the second select layer, carrying the
					// light symbol for its attribute.
					userSelect_2.SetActive(true);
					switch (attributesType)
					{
					case 0:
					{
						GameSkinInfo skinInfo = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true);
						if (skinInfo != null)
						{
							img_SymbolSelect.sprite = skinInfo.atk_mini_symbol_light;
						}
						break;
					}
					case 1:
					{
						GameSkinInfo skinInfo = GameSkinCacheData.Inst.GetSkinInfo(isSelf: true);
						if (skinInfo != null)
						{
							img_SymbolSelect.sprite = skinInfo.def_mini_symbol_light;
						}
						break;
					}
					case 2:
					case 3:
						img_SymbolSelect.sprite = null;
						break;
					}
				}
			}
			else
			{
				// For the other side, any nonzero skill ID keeps the sprite chosen above and
				// returns. Only skill 0 gets the attribute art.
				playerSelect_1.SetActive(true);
				if (skillID != 0)
				{
					return;
				}
				switch (attributesType)
				{
				case 0:
					if (GameSkinCacheData.Inst.GetSkinInfo() != null)
					{
						if (GameSkinCacheData.Inst.GetSkinInfo().atk_mini != null)
						{
							img_Select.sprite = GameSkinCacheData.Inst.GetSkinInfo().atk_mini;
						}
						else
						{
							// Loads by key when the skin lacks the sprite, and assigns it only
							// when the callback runs.
							TextureCacheData.Inst.LoadData("monster_img_atk_001_atk_mini", delegate(Sprite sprite)
							{
								img_Select.sprite = sprite;
							}, true);
						}
					}
					break;
				case 1:
					if (GameSkinCacheData.Inst.GetSkinInfo() != null)
					{
						if (GameSkinCacheData.Inst.GetSkinInfo().def_mini != null)
						{
							img_Select.sprite = GameSkinCacheData.Inst.GetSkinInfo().def_mini;
						}
						else
						{
							TextureCacheData.Inst.LoadData("monster_img_def_001_def_mini", delegate(Sprite sprite)
							{
								img_Select.sprite = sprite;
							}, true);
						}
					}
					break;
				case 2:
				case 3:
					img_Select.sprite = null;
					break;
				}
			}
		}

		/// <summary>
		/// Turns off both Spine components before deactivating, and clears _isShowing so the next
		/// Show replays the light.
		/// </summary>
		public void Hide()
		{
			_isShowing = false;
			spine_Light.enabled = false;
			spine_particle.enabled = false;
			this.gameObject.SetActive(false);
		}

		public void Show()
		{
			// A repeated Show only reactivates the object and logs a warning, so the light
			// animation is not layered again.
			if (_isShowing)
			{
				Debug.LogWarning("SelectCardActor.Show 重複呼叫已略過（防疊加光暈）：" + this.gameObject.name);
				this.gameObject.SetActive(true);
				return;
			}
			_isShowing = true;
			// Only a self skill card with attribute 0 or 1 animates. The particle layer is enabled
			// even when _isSetData is false.
			if (_isSelf && _skillID > 0)
			{
				switch (_attributesType)
				{
				case 0:
					if (_isSetData)
					{
						// Plays "atk" once on track 0 without looping.
						spine_Light.AnimationState.SetAnimation(0, "atk", false);
						spine_Light.enabled = true;
					}
					spine_particle.enabled = true;
					break;
				case 1:
					if (_isSetData)
					{
						spine_Light.AnimationState.SetAnimation(0, "def", false);
						spine_Light.enabled = true;
					}
					spine_particle.enabled = true;
					break;
				}
			}
			this.gameObject.SetActive(true);
		}
	}
}
