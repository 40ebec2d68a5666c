/*
 * Drives a two-step modal for answering an exchange listing. In the pick step the player chooses
 * one of the snapshot's offered skills; in the confirm step they see piece counts before and
 * after, then send the offer. Bind must run first: it looks up every node by name under the root
 * and wires the mask, back and confirm clicks. Open stores the snapshot and resets to step 1.
 * Apply is the single redraw path, called on open, on each offer click and on each step change,
 * and it reads _step, _pickedSkillID and _snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>收到的兩步驟交換視窗（布局定稿 export-v39 modals/trade_take.html、trade_take2.html）。
    /// 綁 SocietiesExchangePanel 的 TakeBoardModal；寫死版型以「選擇交換技能」→「確認交換」
    /// 兩個階段切換；點遮罩關閉。確認階段可返回選擇階段，需已選技能才恢復確認鍵。</summary>
    public class SocietiesExchangeTakeWindow
    {
        // ── 掛載點節點名 ──
        private const string NodeModal = "TakeBoardModal";
        private const string NodeMask = "img_TakeMask";
        private const string NodeOfferRoot = "TakeOfferRoot";
        private const string NodeOfferTemplate = "TakeOfferTemplate";
        private const string NodeConfirm = "btn_TakeConfirm";
        private const string NodeBack = "btn_TakeBack";

        /// <summary>待選技能列條目間距（相鄰列 anchoredPosition.y 差，往下排）。</summary>
        private const float OfferPitch = 173;

        /// <summary>確認鍵為「尚未選技能」狀態時底圖的不透明度。</summary>
        private const float ButtonDisabledAlpha = 0.5f;

        // ── 寫死節點 ──
        private GameObject _modal;
        /// <summary>
        /// Sibling boards for the two steps; Apply shows the pick board when _step is 1 and the
        /// confirm board when it is 2, hiding the other.
        /// </summary>
        private GameObject _pickBoard;
        private GameObject _confirmBoard;
        private RectTransform _offerRoot;
        private GameObject _offerTemplate;
        /// <summary>
        /// Pool of row clones made from the template; it only grows, and rows beyond the current
        /// offer count are hidden rather than destroyed.
        /// </summary>
        private readonly List<GameObject> _offerCells = new List<GameObject>();
        /// <summary>
        /// Template's own anchored Y, read once in Bind; row i sits at this value minus i times
        /// OfferPitch.
        /// </summary>
        private float _offerTopY;
        // ── 確認鍵（待選技能階段按一下進入確認階段；確認階段按一下真正出價） ──
        private GameObject _confirm;
        private Image _confirmImage;
        private Image _avatar;
        private Sprite _avatarDefault;
        /// <summary>
        /// Bumped on every ApplyAvatar call; an avatar load that finishes after a newer request
        /// sees a different value and is dropped.
        /// </summary>
        private int _avatarReqId;
        /// <summary>
        /// Bumped at the start of every Apply; skill icon loads started before the latest redraw
        /// are ignored, so a slow load cannot paint an old icon.
        /// </summary>
        private int _iconReqId;
        private Text _txtTitle;
        private Text _txtOwnerName;
        private Text _txtWith;
        private Text _txtGiveCount;
        private Text _txtConfirmLabel;
        private Text _txtOwnerSuffix;
        private Text _txtGetLabel;
        private Text _txtGetHint;
        private Text _txtContentLabel;
        private Text _txtBack;
        private Text _closeHint;
        private SocietiesExchangeSkin _skin;
        private SocietiesTakeSnapshot _snapshot;
        /// <summary>
        /// Skill ID of the chosen offer; 0 means nothing is picked, and only values above 0 let the
        /// confirm button advance or send.
        /// </summary>
        private long _pickedSkillID;
        private Action<long, long> _onTake;
        /// <summary>
        /// 1 is the pick step and 2 the confirm step; Open, Close and the back button in step 2 all
        /// set it back to 1.
        /// </summary>
        private int _step = 1;

        /// <summary>
        /// Label colour for the confirm button while a skill is picked; ButtonDisabledTxt is used
        /// while none is.
        /// </summary>
        private static readonly Color ButtonTxt = new Color32(53, 53, 53, 255);
        private static readonly Color ButtonDisabledTxt = new Color32(150, 158, 161, 255);

        public bool IsOpen
        {
            // True only after Bind found the modal node and while that node is active.
            get { return _modal != null && _modal.activeSelf; }
        }

        /// <summary>綁 UI 與回調（Panel.OnInit 呼叫；onTake(orderID, takeSkillID) 為送出交換出價）。</summary>
        public void Bind(Transform root, SocietiesExchangeSkin skin, Action<long, long> onTake)
        {
            // Skin and callback are stored before the modal lookup, so they are kept even when the
            // modal node is missing.
            _skin = skin;
            _onTake = onTake;
            _modal = Find(root, NodeModal);
            // Without the modal node, nothing else is looked up and Open returns at once, so the
            // window stays inert.
            if (_modal == null) return;
            Transform host = _modal.transform;
            _pickBoard = Find(host, "TakePickBoard");
            _confirmBoard = Find(host, "TakeConfirmBoard");
            _offerTemplate = Find(host, NodeOfferTemplate);
            // Read before any clone exists, since ApplyOffers lays out every row from this base Y.
            if (_offerTemplate != null) _offerTopY = ((RectTransform)_offerTemplate.transform).anchoredPosition.y;
            GameObject offerRoot = Find(host, NodeOfferRoot);
            _offerRoot = offerRoot != null ? offerRoot.GetComponent<RectTransform>() : null;

            _confirm = Find(host, NodeConfirm);
            _confirmImage = _confirm != null ? _confirm.GetComponent<Image>() : null;
            _avatar = Image(host, "img_TakeOwnerAvatar");
            // Keeps the prefab's sprite so ApplyAvatar can show it while a new avatar loads or
            // when the key is empty.
            _avatarDefault = _avatar != null ? _avatar.sprite : null;
            _txtTitle = Text(host, "txt_TakeTitle");
            _txtOwnerName = Text(host, "txt_TakeOwnerName");
            _txtWith = Text(host, "txt_TakeWith");
            _txtGiveCount = Text(host, "txt_TakeGiveCount");
            _txtConfirmLabel = Text(host, "txt_TakeConfirm");
            _txtOwnerSuffix = Text(host, "txt_TakeOwnerSuffix");
            _txtGetLabel = Text(host, "txt_TakeGetLabel");
            _txtGetHint = Text(host, "txt_TakeGetHint");
            _txtContentLabel = Text(host, "txt_TakeContentLabel");
            _txtBack = Text(host, "txt_TakeBack");
            _closeHint = Text(host, "txt_TakeCloseHint");

            // The mask closes the window from either step, unlike the back button, which first
            // returns from step 2 to step 1.
            BindClick(Find(host, NodeMask), Close);
            BindClick(Find(host, NodeBack), OnClickBack);
            BindClick(_confirm, OnClickConfirm);
            // The template stays hidden and serves only as the source for Instantiate; clones are
            // shown or hidden per row.
            if (_offerTemplate != null) _offerTemplate.SetActive(false);
            _modal.SetActive(false);
        }

        /// <summary>開啟兩步驟（待選技能→確認出價）。只有一項可選時自動帶入選取（仍需「確認出價」明確觸發）。</summary>
        public void Open(SocietiesTakeSnapshot snapshot)
        {
            if (_modal == null || snapshot == null) return;
            _snapshot = snapshot;
            _step = 1;
            // Auto-pick happens only for a single selectable offer. One offer with Selectable true
            // gives its SkillID, while two offers or one blocked offer leave 0. The player still
            // has to press confirm twice.
            _pickedSkillID = snapshot.Offers.Count == 1 && snapshot.Offers[0].Selectable ? snapshot.Offers[0].SkillID : 0;
            ApplyAvatar(snapshot.OwnerAvatar);
            Apply();
            _modal.SetActive(true);
            // Pushed on each open and popped in Close, keeping the close hint stack paired with
            // the window's visibility.
            SocietiesCloseHintStack.Push(_closeHint);
        }

        public void Close()
        {
            // Close also works when the window is not open. Clearing _snapshot makes
            // OnClickConfirm and OnClickOffer ignore clicks until the next Open.
            if (_modal != null) _modal.SetActive(false);
            SocietiesCloseHintStack.Pop(_closeHint);
            _snapshot = null;
            _pickedSkillID = 0;
            _step = 1;
        }

        // ── 兩步驟切換（待選技能階段 / 確認出價階段） ──
        private void Apply()
        {
            ApplyStaticTexts();
            // Invalidates icon loads from the previous redraw before ApplyHero starts new ones.
            _iconReqId++;
            bool confirm = _step == 2;
            SetActive(_pickBoard, !confirm);
            SetActive(_confirmBoard, confirm);
            // In the confirm step, the title and the button label share the same text; in the pick
            // step, the button shows the next-step text instead.
            SetText(_txtTitle, confirm ? Localized(LocConfirm, TxtTitleConfirm) : TxtTitlePick);
            SetText(_txtConfirmLabel, confirm ? Localized(LocConfirm, TxtTitleConfirm) : Localized(LocNext, TxtNext));
            if (confirm) ApplyConfirmStep();
            else ApplyPickStep();
            // Runs after either step's redraw so the button dimming always matches the current
            // _pickedSkillID.
            ApplyConfirm();
        }

        private void ApplyStaticTexts()
        {
            SetText(_txtOwnerSuffix, TxtOwnerSuffix);
            SetText(_txtGetLabel, TxtGetLabel);
            SetText(_txtGetHint, TxtGetHint);
            SetText(_txtContentLabel, TxtContentLabel);
            SetText(_txtBack, Localized(LocBack, TxtBack));
        }

        private void ApplyPickStep()
        {
            Transform host = _modal.transform;
            SetText(_txtOwnerName, _snapshot.OwnerNick);
            ApplyHero(host, "TakeGive", _snapshot.GiveSkillID, _snapshot.GivePieces);
            BindHeroInfo(host, "TakeGive", _snapshot.GiveSkillID);
            SetText(Text(host, "txt_TakeGiveLabel"), TxtGive);
            // Shows the held count first and the required count second; for example, owning 2 of 5
            // needed pieces fills the format with 2 and 5.
            SetText(_txtGiveCount, string.Format(TxtGiveCount, _snapshot.GiveOwned, _snapshot.GivePieces));
            ApplyChip(Image(host, "img_TakeGiveChip"), Text(host, "txt_TakeGiveChip"), _snapshot.Rarity);
            ApplyOffers();
        }

        private void ApplyConfirmStep()
        {
            Transform host = _modal.transform;
            // May be null when the picked ID is not among the offers; the get side then shows
            // skill 0 with 0 pieces and 0 owned, and its icon is hidden.
            SocietiesTakeOffer offer = FindOffer(_pickedSkillID);
            SetText(_txtWith, string.Format(TxtWith, _snapshot.OwnerNick));
            ApplyHero(host, "TakeConfirmGive", _snapshot.GiveSkillID, _snapshot.GivePieces);
            BindHeroInfo(host, "TakeConfirmGive", _snapshot.GiveSkillID);
            SetText(Text(host, "txt_TakeConfirmGiveLabel"), TxtGive);
            SetText(Text(host, "txt_TakeConfirmGiveDelta"), string.Format("{0} {1}", _snapshot.GiveOwned, ArrowRich));
            // Worked example: GiveOwned 5 and GivePieces 3 show 5, then the arrow, then 2 as the
            // count left after giving.
            SetText(Text(host, "txt_TakeConfirmGiveAfter"), (_snapshot.GiveOwned - _snapshot.GivePieces).ToString());
            long getSkillID = offer != null ? offer.SkillID : 0;
            int getPieces = offer != null ? offer.Pieces : 0;
            long getOwned = offer != null ? offer.Owned : 0;
            ApplyHero(host, "TakeConfirmGet", getSkillID, getPieces);
            BindHeroInfo(host, "TakeConfirmGet", getSkillID);
            SetText(Text(host, "txt_TakeConfirmGetLabel"), TxtGet);
            SetText(Text(host, "txt_TakeConfirmGetDelta"), string.Format("{0} {1}", getOwned, ArrowRich));
            // The get side adds instead: Owned 1 and Pieces 4 show 1, the arrow, then 5.
            SetText(Text(host, "txt_TakeConfirmGetAfter"), (getOwned + getPieces).ToString());
            SetText(Text(host, "txt_TakeConfirmGiveOwnedLabel"), TxtOwnedPieces);
            SetText(Text(host, "txt_TakeConfirmGetOwnedLabel"), TxtOwnedPieces);
        }

        private void ApplyHero(Transform root, string prefix, long skillID, int pieces)
        {
            Image box = Image(root, "img_" + prefix + "Box");
            // Every hero box, including the get side and each offer row, uses the snapshot's
            // single rarity rather than a per-skill value.
            if (box != null && _skin != null) box.sprite = _skin.SkillBox(_snapshot.Rarity);
            ApplySkillIcon(Image(root, "img_" + prefix + "Icon"), skillID);
            SetText(Text(root, "txt_" + prefix + "Amount"), string.Format("x{0}", pieces));
            SetText(Text(root, "txt_" + prefix + "Name"), SocietiesExchangeDefine.SkillName(skillID));
            SetText(Text(root, "txt_" + prefix + "Owner"), SocietiesExchangeDefine.SkillOwnerName(skillID));
            ApplyChip(Image(root, "img_" + prefix + "Chip"), Text(root, "txt_" + prefix + "Chip"), _snapshot.Rarity);
        }

        /// <summary>技能圖示綁定點擊顯示技能資訊。</summary>
        private void BindHeroInfo(Transform root, string prefix, long skillID)
        {
            Image icon = Image(root, "img_" + prefix + "Icon");
            if (icon == null) return;
            // The lambda captures skillID from this call, so each icon shows the skill it was
            // bound with.
            SocietiesAwardInfo.BindItemInfo(icon.gameObject, () => SocietiesAwardInfo.ShowSkillInfo(skillID));
        }

        private void ApplyOffers()
        {
            // Offers are drawn only when Bind found both the template and the row parent.
            if (_offerTemplate == null || _offerRoot == null) return;
            List<SocietiesTakeOffer> offers = _snapshot.Offers;
            // Rows are cloned until the pool covers the offer count, and each clone is named with
            // its pool index; the fourth clone, for example, gets the suffix _3.
            while (_offerCells.Count < offers.Count)
            {
                GameObject cell = GameObject.Instantiate(_offerTemplate, _offerRoot);
                cell.name = NodeOfferTemplate + "_" + _offerCells.Count;
                _offerCells.Add(cell);
            }

            for (int i = 0; i < _offerCells.Count; i++)
            {
                GameObject cell = _offerCells[i];
                // Cells past the current offer list are hidden, so a shorter snapshot after a
                // longer one leaves no stale rows visible.
                bool used = i < offers.Count;
                cell.SetActive(used);
                if (!used) continue;
                SocietiesTakeOffer offer = offers[i];
                // Writes the picked flag back onto the snapshot's offer object; the row sprite,
                // check sprite and check mark below all follow it.
                offer.Picked = offer.SkillID == _pickedSkillID;
                RectTransform rect = (RectTransform)cell.transform;
                // Example with OfferPitch 173: row 0 sits at the template's Y and row 2 at that Y
                // minus 346, with X unchanged.
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, _offerTopY - i * OfferPitch);
                Transform host = cell.transform;
                ApplyHero(host, "TakeOffer", offer.SkillID, offer.Pieces);
                SetText(Text(host, "txt_TakeOfferOwnedLabel"), TxtOwned);
                SetText(Text(host, "txt_TakeOfferOwned"), offer.Owned.ToString());
                Image cellImage = cell.GetComponent<Image>();
                if (cellImage != null && _skin != null)
                {
                    Sprite rowSprite = offer.Picked ? _skin.TakeRowPicked : _skin.TakeRowIdle;
                    // A missing skin sprite leaves the cell's current sprite in place rather than
                    // blanking it.
                    if (rowSprite != null) cellImage.sprite = rowSprite;
                }
                Image check = Image(host, "img_TakeOfferCheck");
                if (check != null && _skin != null)
                {
                    Sprite checkSprite = offer.Picked ? _skin.StepNoOn : _skin.TakeCheckOff;
                    if (checkSprite != null) check.sprite = checkSprite;
                }
                SetActive(Find(host, "img_TakeOfferCheckMark"), offer.Picked);
                // Blocked rows are still drawn and clickable; the tint only dims them, and
                // OnClickOffer decides what a click does.
                ApplyCardLook(cell, offer.Selectable);
                // A fresh local per row gives each click handler its own offer.
                SocietiesTakeOffer captured = offer;
                // BindClick assigns OnClickCall, so each redraw replaces the reused cell's
                // previous handler instead of adding another.
                BindClick(cell, () => OnClickOffer(captured));
            }
        }

        /// <summary>依 SkillID 回找快照內的待選項（找不到回 null，代表尚未選技能）。</summary>
        private SocietiesTakeOffer FindOffer(long skillID)
        {
            if (_snapshot == null) return null;
            foreach (SocietiesTakeOffer candidate in _snapshot.Offers)
            {
                // The first offer with a matching SkillID is returned.
                if (candidate.SkillID == skillID) return candidate;
            }
            return null;
        }

        private static void ApplyChip(Image chip, Text label, SocietiesSkillRarity rarity)
        {
            // Chip fill and label colours both come from the skin's rarity tables; a null chip
            // still lets the label update.
            if (chip != null) chip.color = SocietiesExchangeSkin.RarityChip(rarity);
            if (label == null) return;
            label.text = SocietiesExchangeDefine.RarityLabel(rarity);
            label.color = SocietiesExchangeSkin.RarityText(rarity);
        }

        /// <summary>不可選項整列變淡。
        /// 顏色走 CanvasRenderer，不碰 Graphic.color——切回可選時只需重設白色。</summary>
        private static readonly Color DisabledTint = new Color(0.62f, 0.62f, 0.62f, 1f);

        /// <summary>
        /// Sets the tint on every Graphic's CanvasRenderer. The renderer colour multiplies with
        /// each Graphic's own colour, so setting white restores the normal look without touching
        /// those colours.
        /// </summary>
        private static void ApplyCardLook(GameObject card, bool selectable)
        {
            if (card == null) return;
            Color tint = selectable ? Color.white : DisabledTint;
            // Passing true includes inactive children, so parts that are hidden now are already
            // tinted when they appear.
            Graphic[] graphics = card.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
                graphics[i].canvasRenderer.SetColor(tint);
        }

        private void OnClickOffer(SocietiesTakeOffer offer)
        {
            if (offer == null || _snapshot == null) return;
            // A blocked offer never changes the pick; it only shows its BlockedText as a fading
            // tip, when that text is present.
            if (!offer.Selectable)
            {
                // 不可選項：有提示文字時顯示提示。
                if (!string.IsNullOrEmpty(offer.BlockedText))
                    Utility.TipEvent.Trigger(Utility.TipEventType.Fade, offer.BlockedText);
                return;
            }
            // Clicking the picked row again clears the pick. With 12 picked, clicking 12 sets 0
            // and clicking 15 sets 15.
            _pickedSkillID = _pickedSkillID == offer.SkillID ? 0 : offer.SkillID;
            Apply();
        }

        private void ApplyConfirm()
        {
            if (_confirm == null) return;
            // Only the look changes here; the button stays clickable, and OnClickConfirm shows a
            // tip when nothing is picked.
            bool canSend = _pickedSkillID > 0;
            // Dims the button image to half opacity while no skill is picked.
            if (_confirmImage != null) _confirmImage.color = new Color(1f, 1f, 1f, canSend ? 1f : ButtonDisabledAlpha);
            if (_txtConfirmLabel != null) _txtConfirmLabel.color = canSend ? ButtonTxt : ButtonDisabledTxt;
        }

        private void OnClickBack()
        {
            // Back in step 2 returns to the pick step and keeps the current pick; back in step 1
            // closes the window.
            if (_step == 2)
            {
                _step = 1;
                Apply();
                return;
            }
            Close();
        }

        private void OnClickConfirm()
        {
            if (_snapshot == null) return;
            // Checked before the step test, so neither step can advance or send without a pick.
            if (_pickedSkillID <= 0)
            {
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, Localized(LocPickFirst, "請先選擇一個技能"));
                return;
            }
            if (_step == 1)
            {
                _step = 2;
                Apply();
                return;
            }
            // Reached only on a confirm click in step 2 with a skill picked.
            Send(_snapshot.OrderID, _pickedSkillID);
        }

        /// <summary>送出收到交換的出價（takeSkillID&gt;0）。</summary>
        private void Send(long orderID, long takeSkillID)
        {
            // Close runs first and clears _snapshot and _pickedSkillID, which is why both IDs
            // arrive as parameters already read; the callback then runs with the window closed.
            Close();
            _onTake?.Invoke(orderID, takeSkillID);
        }

        private void ApplyAvatar(string avatarKey)
        {
            if (_avatar == null) return;
            // Takes a new request number and shows the default sprite at once, so an empty key or
            // a failed load leaves the default showing.
            int reqId = ++_avatarReqId;
            _avatar.sprite = _avatarDefault;
            if (string.IsNullOrEmpty(avatarKey)) return;
            Singleton<ResourceService>.Inst.GetAvatarSprite(avatarKey, sprite =>
            {
                // Ignores the result if a later ApplyAvatar has started; a null sprite keeps the
                // default.
                if (_avatar == null || reqId != _avatarReqId) return;
                if (sprite != null) _avatar.sprite = sprite;
            });
        }

        private void ApplySkillIcon(Image target, long skillID)
        {
            if (target == null) return;
            // A skill ID of 0, as on the confirm get side with no matching offer, hides the icon
            // instead of loading one.
            if (skillID <= 0)
            {
                target.enabled = false;
                return;
            }
            string targetID = SocietiesExchangeDefine.SkillTargetID(skillID);
            // Also hides the icon when the skill has no target ID to load by.
            if (string.IsNullOrEmpty(targetID))
            {
                target.enabled = false;
                return;
            }
            // Clears the previous sprite before the load starts, so an old icon does not linger
            // while the new one loads.
            target.sprite = null;
            target.enabled = true;
            // Captures the current redraw number; a callback from an earlier Apply fails the check
            // below.
            int reqId = _iconReqId;
            Singleton<ResourceService>.Inst.GetSkillIconByType("SkillCurrency", targetID, sprite =>
            {
                if (target == null || reqId != _iconReqId) return;
                target.sprite = sprite;
                // The image is shown only when a sprite actually arrived.
                target.enabled = sprite != null;
            });
        }

        // ── 取得或補上元件 ──
        private static T Ensure<T>(GameObject go) where T : Component
        {
            T com = go.GetComponent<T>();
            // Adds the component only when the object lacks one, so repeated binds reuse the same
            // click component.
            return com != null ? com : go.AddComponent<T>();
        }

        // ── 寫死字串：依 ID 查區域化文字，查不到才用原字串 ──
        private const string LocConfirm = "31743";
        private const string LocPickFirst = "31204";
        private const string LocNext = "31745";
        private const string LocBack = "211";
        /// <summary>
        /// Properties rather than constants, so the localized text is looked up on every read
        /// rather than once.
        /// </summary>
        private static string TxtTitlePick { get { return Localized("31769", "選擇交換技能"); } }
        private const string TxtTitleConfirm = "確認交換";
        private static string TxtOwnerSuffix { get { return Localized("31770", "的交換掛單"); } }
        private static string TxtGive { get { return Localized("31771", "我提供"); } }
        private static string TxtGet { get { return Localized("31772", "我獲得"); } }
        private static string TxtGiveCount { get { return Localized("31773", "持有 {0} / 需要 {1} 片"); } }
        private static string TxtGetLabel { get { return Localized("31774", "選擇想獲得的技能"); } }
        private static string TxtGetHint { get { return Localized("31775", "任選 1 招"); } }
        /// <summary>
        /// Rich-text arrow placed between the before count and the after count in the confirm step.
        /// </summary>
        private const string ArrowRich = "<color=#677B85>→</color>";
        private static string TxtOwned { get { return Localized("31776", "持有"); } }
        private static string TxtOwnedPieces { get { return Localized("31758", "持有碎片"); } }
        private static string TxtWith { get { return Localized("31777", "與 {0} 交換"); } }
        private static string TxtContentLabel { get { return Localized("31778", "交換內容"); } }
        private const string TxtBack = "返回";
        private const string TxtNext = "下一步";

        private static string Localized(string id, string fallback)
        {
            // An empty ID skips the lookup entirely.
            if (string.IsNullOrEmpty(id)) return fallback;
            string line = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(id);
            // Falls back whenever the localization manager returns null or empty.
            return !string.IsNullOrEmpty(line) ? line : fallback;
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            // Each call walks the whole subtree, including the root and inactive nodes, and
            // returns the first node whose name matches exactly.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name) return all[i].gameObject;
            }
            return null;
        }

        private static Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private static Image Image(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Image>() : null;
        }

        private static void SetText(Text target, string value)
        {
            // A null value becomes empty text.
            if (target != null) target.text = value ?? string.Empty;
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Calls SetActive only when the state actually changes.
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go != null) Ensure<Utility.UI.ClickEventWithSound>(go).OnClickCall = call;
        }
    }
}
