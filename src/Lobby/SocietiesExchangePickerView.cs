/*
 * Drives the exchange pick board found under a root. Bind looks up its child nodes by name, wires
 * the character and card loop scrolls and the hide toggle, and leaves the board hidden. Render
 * fills the rule and count texts and the character list, and builds the card list per rarity block
 * as a header row followed by card rows. In offer mode, clicking a card that is already offered
 * removes that offer; any other click goes to the pick callback. Show and Render do nothing until
 * Bind has found the board.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 交易所上架的選卡畫面：角色篩選列表、依稀有度分區的技能卡列表（每列
    /// SocietiesExchangeBlockRowActor.CardsPerRow 張）、規則與已選數量、「隱藏不可用」切換。
    /// 點已在候選中的卡片會移除該候選，其餘交給選卡回呼。
    /// </summary>
    public class SocietiesExchangePickerView
    {
        private const string NodeBoard = "ExPickerBoard";
        private const string NodeRule = "txt_ExPickRule";
        private const string NodeCount = "txt_ExPickCount";
        private const string NodeHideToggle = "tog_ExHideUnavailable";

        private GameObject _board;
        private Text _rule;
        private Text _count;
        private SocietiesExchangeSkin _skin;
        private SocietiesExchangeCharacterLoopScrollInitialize _characters;
        private SocietiesExchangeBlockLoopScrollInitialize _blocks;
        private Action<SocietiesExchangeCard> _onPickCard;
        private Action<long> _onRemoveOffer;
        private SocietiesExchangePickSummary _summary;

        public void Bind(Transform root, SocietiesExchangeSkin skin, Action<long> onPickCharacter, Action<SocietiesExchangeCard> onPickCard,
            Action<bool> onToggleHideUnavailable, Action<long> onRemoveOffer)
        {
            _skin = skin;
            _onPickCard = onPickCard;
            _onRemoveOffer = onRemoveOffer;
            _board = Find(root, NodeBoard);
            // Without the board the other nodes stay unset, so Show and Render stay no-ops.
            if (_board == null) return;
            Transform board = _board.transform;

            _rule = Find(board, NodeRule)?.GetComponent<Text>();
            _count = Find(board, NodeCount)?.GetComponent<Text>();

            // Passing true also finds scrolls on inactive objects, because the board may still be
            // hidden.
            _characters = board.GetComponentInChildren<SocietiesExchangeCharacterLoopScrollInitialize>(true);
            if (_characters != null)
            {
                _characters.Initialize();
                _characters.OnPickClicked = onPickCharacter;
            }
            _blocks = board.GetComponentInChildren<SocietiesExchangeBlockLoopScrollInitialize>(true);
            if (_blocks != null)
            {
                _blocks.Initialize();
                // Card clicks pass through OnCardClicked so that already offered cards can be
                // removed instead of picked again.
                _blocks.OnPickClicked = OnCardClicked;
            }

            var toggle = Find(board, NodeHideToggle)?.GetComponent<Toggle>();
            if (toggle != null) toggle.onValueChanged.AddListener(value => onToggleHideUnavailable?.Invoke(value));
            // The board stays hidden until a caller shows it through Show.
            _board.SetActive(false);
        }

        public void Show(bool show)
        {
            if (_board != null) _board.SetActive(show);
        }

        public void Render(SocietiesExchangePickSnapshot snapshot, bool isOffer, SocietiesExchangePickSummary summary, bool hideUnavailable)
        {
            if (_board == null || snapshot == null) return;
            // The summary is kept only in offer mode, so removing a card by clicking it only
            // happens there.
            _summary = isOffer ? summary : null;
            if (_rule != null) _rule.text = snapshot.RuleText ?? string.Empty;
            if (_count != null) _count.text = snapshot.PickedCountText ?? string.Empty;
            _characters?.SetListBank(snapshot.Characters);
            _blocks?.SetListBank(BuildRows(snapshot.Blocks, hideUnavailable));
        }

        private void OnCardClicked(SocietiesExchangeCard card)
        {
            if (card == null) return;
            // Offers is matched by SkillID, so any card carrying an offered skill removes that
            // offer instead of being picked.
            if (_summary != null && _summary.Offers.Contains(card.SkillID))
                _onRemoveOffer?.Invoke(card.SkillID);
            else
                _onPickCard?.Invoke(card);
        }

        private List<SocietiesExchangeBlockRow> BuildRows(List<SocietiesExchangeRarityBlock> blocks, bool hideUnavailable)
        {
            var rows = new List<SocietiesExchangeBlockRow>();
            foreach (var block in blocks)
            {
                if (block == null) continue;
                // Null cards are always dropped, and cards marked Hideable are dropped only while
                // hideUnavailable is on.
                var cards = block.Cards.FindAll(c => c != null && !(hideUnavailable && c.Hideable));
                // A block left with no cards after filtering gets no header row either.
                if (cards.Count == 0) continue;
                rows.Add(new SocietiesExchangeBlockRow
                {
                    IsHeader = true,
                    Rarity = block.Rarity,
                    HeaderBar = RarityBar(block.Rarity),
                    Title = block.Title,
                    Note = block.Note,
                });
                // Cards are sliced into rows of CardsPerRow, and the last row takes the rest. For
                // example, with 4 per row, 10 cards give rows of 4, 4 and 2.
                for (int i = 0; i < cards.Count; i += SocietiesExchangeBlockRowActor.CardsPerRow)
                {
                    var row = new SocietiesExchangeBlockRow { Rarity = block.Rarity, CardBox = CardBox(block.Rarity) };
                    row.Cards.AddRange(cards.GetRange(i, Math.Min(SocietiesExchangeBlockRowActor.CardsPerRow, cards.Count - i)));
                    rows.Add(row);
                }
            }
            return rows;
        }

        private Sprite RarityBar(SocietiesSkillRarity rarity)
        {
            if (_skin == null) return null;
            // SSR and SR have their own bar; any other rarity uses the R bar. CardBox below picks
            // the frame the same way.
            return rarity == SocietiesSkillRarity.SSR ? _skin.RarityBarSSR : rarity == SocietiesSkillRarity.SR ? _skin.RarityBarSR : _skin.RarityBarR;
        }

        private Sprite CardBox(SocietiesSkillRarity rarity)
        {
            if (_skin == null) return null;
            return rarity == SocietiesSkillRarity.SSR ? _skin.SkillBoxSSR : rarity == SocietiesSkillRarity.SR ? _skin.SkillBoxSR : _skin.SkillBoxR;
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            // The search is depth first and includes root itself and inactive children; the first
            // node with a matching name wins.
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name) return child.gameObject;
            }
            return null;
        }
    }
}
