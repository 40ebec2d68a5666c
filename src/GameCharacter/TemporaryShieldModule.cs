/*
 * Shows a shield value above a character. The numeric string is stored through TemporaryShield.
 * SetTextColor picks the text colour, frame sprite and spine effect from the skill's table entry.
 * Refresh displays the value by raising the CanvasGroup alpha, while an empty, zero or negative
 * value hides the panel. FitLayout shrinks the font for long numbers and sizes the frame to the
 * text, keeping both within fixed limits.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Singleton;

namespace GameCharacter
{
    public class TemporaryShieldModule : CharacterModule
    {
        /// <summary>
        /// 护盾数字基础字号
        /// </summary>
        private const int ShieldFontSizeBase = 35;
        /// <summary>
        /// 护盾数字自动收缩的最小字号（防止过小看不清）
        /// </summary>
        private const int ShieldFontSizeMin = 22;
        /// <summary>
        /// 护盾底框在文字两侧各留的边距
        /// </summary>
        private const float ShieldBoardPadding = 55f;
        /// <summary>
        /// 护盾底框宽度下限（不再随文字更宽）
        /// </summary>
        private const float ShieldBoardMinWidth = 140f;
        /// <summary>
        /// 护盾底框宽度上限（最终收缩上限）
        /// </summary>
        private const float ShieldBoardMaxWidth = 175f;
        /// <summary>
        /// 护盾数字宽度上限，超过则自动收缩字号
        /// </summary>
        private const float ShieldTextMaxWidth = 120f;

        /// <summary>
        /// 绝对护盾颜色/贴图
        /// </summary>
        public Sprite sprite_shield_typeA;
        /// <summary>
        /// 临时护盾颜色/贴图
        /// </summary>
        public Sprite sprite_shield_typeB;
        /// <summary>
        /// 同心护盾颜色/贴图 (使用spine光效表现)
        /// </summary>
        public Sprite sprite_shield_typeC;

        public Image image_shield;

        /// <summary>
        /// Last skill set by SetTextColor; Refresh looks it up again to choose between showing the
        /// number and showing a fixed symbol.
        /// </summary>
        private int skillID = 0;

        [SerializeField]
        private GameObject _spineObj;

        
        /// <summary>
        /// 显示在场面上的护盾数字
        /// </summary>
        private Text _txtTemporaryShield;

        /// <summary>
        /// 面板显示隐藏调整
        /// </summary>
        private CanvasGroup canvasGroup;
        
        /// <summary>
        /// 记录传递进来的字串
        /// </summary>
        private string _temporaryShieldStr;
        /// <summary>
        /// 拿来和0做比较用的数字
        /// </summary>
        private float _temporaryShield;

        /// <summary>
        /// 设置值
        /// </summary>
        public string TemporaryShield
        {
            set
            {
                _temporaryShieldStr = value;
                // float.Parse throws on null or non-numeric text and follows the current culture's
                // number format, so the assigned string must be a valid number in that format.
                _temporaryShield = float.Parse(_temporaryShieldStr);
            }
            get { return _temporaryShieldStr; }
        }


        
        /// <summary>
        /// 初始化重置
        /// </summary>
        public void Reset()
        {
            skillID = 0;
            canvasGroup.alpha = 0f;
            // _temporaryShield keeps its old number, but Refresh checks the emptied string first
            // and so treats the shield as absent.
            _temporaryShieldStr = "";
            _txtTemporaryShield.text = _temporaryShieldStr;
        }
        /// <summary>
        /// 设置颜色
        /// </summary>
        /// <param name="skillID"></param>
        public void SetTextColor(int skillID)
        {
            // A skillID of 0 or below changes nothing and keeps the previous colour and sprite.
            if (skillID > 0)
            {
                // Stored before the lookup, so an unknown skill ID still becomes the ID that
                // Refresh uses.
                this.skillID = skillID;
                string color = "#00E5FF";
                var data = Singleton<SkillTable>.Inst.FindDataByID(skillID); 
                if(data == null)
                {
                    return;
                }

                // For any other SKILL_TYPE the default colour applies and the sprite is left as it
                // was.
                switch (data.SKILL_TYPE)
                {
                    //绝对护盾
                    case 22:
                        color = "#00E5FF";
                        image_shield.sprite = sprite_shield_typeA;
                        break;
                    //临时护盾
                    case 23:
                        color = "#00E3E3";
                        image_shield.sprite = sprite_shield_typeB;
                        break;
                }

                // Special effect 7 overrides the type-based colour and sprite and turns the spine
                // object on; skills without it turn the object off.
                if (data.SPECIAL_EFFECT.Contains(7))
                {
                    color = "#FFFFFF";
                    image_shield.sprite = sprite_shield_typeC;
                    _spineObj.SetActive(true);
                }
                else
                {
                    _spineObj.SetActive(false);
                }

                // If parsing fails, the text keeps its current colour.
                if (ColorUtility.TryParseHtmlString(color, out Color returnColor))
                {
                    _txtTemporaryShield.color = returnColor;
                }
            }
        }

        /// <summary>
        /// 刷新显示
        /// </summary>
        public void Refresh()
        {
            if (!Authorized)
            {
                return;
            }
            
            // Example: "0" or "-5" hides the panel through Reset, which also sets skillID back to
            // 0.
            if (_temporaryShieldStr == null || _temporaryShieldStr == "" || _temporaryShield <= 0)
            {
                Reset();
                return;
            }
            
            var data = Singleton<SkillTable>.Inst.FindDataByID(skillID); 
            // Skills with special effect 7 show a fixed symbol instead of the number.
            if (data != null && data.SPECIAL_EFFECT.Contains(7))
            {
                _txtTemporaryShield.text = "^";
            }
            else
            {
                _txtTemporaryShield.text = _temporaryShieldStr;
            }

            // Runs after the text is set, because FitLayout measures the text's preferred width.
            FitLayout();
            canvasGroup.alpha = 1f;

        }
        
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            canvasGroup = GetComponent<CanvasGroup>();
            _txtTemporaryShield = Utility.Other.Utilities.Select(NodeCache, transform, "txt_TemporaryShield").GetOrAddComponent<Text>();

            // Keeps the panel hidden until a Refresh with a positive value. This call must follow
            // the two lookups above because Reset writes to both.
            Reset();
        }

        /// <summary>
        /// 数字太长时自动收缩字号，并让底框宽度随文字动态调整
        /// </summary>
        private void FitLayout()
        {
            // 每次刷新都先回到底字号，防止被上一次更长的数字压小后停滞在偏小的字号上
            _txtTemporaryShield.fontSize = ShieldFontSizeBase;

            // Without a canvas, the text stays at the base size and the frame is not resized.
            if (_txtTemporaryShield.canvas == null)
            {
                return;
            }

            float textWidth = _txtTemporaryShield.preferredWidth;

            // 数字太长 -> 先收缩字号，保证不会把底框撑得太宽
            if (textWidth > ShieldTextMaxWidth)
            {
                // Example: text 168 wide at size 35 gives floor(120 × 35 / 168) = 25. At 200 wide
                // it gives 21, which is raised to the minimum of 22, so very long numbers can
                // still be wider than 120 after shrinking.
                int fittedFontSize = Mathf.FloorToInt(ShieldTextMaxWidth * ShieldFontSizeBase / textWidth);
                _txtTemporaryShield.fontSize = Mathf.Max(fittedFontSize, ShieldFontSizeMin);
                // Measured again at the new size so the frame fits the shrunk text.
                textWidth = _txtTemporaryShield.preferredWidth;
            }

            if (image_shield == null)
            {
                return;
            }

            RectTransform rect = image_shield.rectTransform;
            // 底框宽度 = 文字实际宽度 + 两侧边距，并被限制在最小/最大范围内
            float width = Mathf.Clamp(textWidth + ShieldBoardPadding, ShieldBoardMinWidth, ShieldBoardMaxWidth);
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        }

    }
}
