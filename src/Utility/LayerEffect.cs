/*
 * Plays Spine animations for board effects on one UI layer and broadcasts layer notifications. A
 * resolver candidate reaches LayerEffectActor through Apply, then SetData, then SmogBoardEffect.
 * That path builds start, loop and finish animation keys from the effect name, layer type and
 * side, plays start and then loops, while Remove plays finish before hiding. Background actors
 * instead use ApplyBG, OpenBG and CloseBG, tracked by _isPlayBG and _bgBoardID.
 * LayerEffectBackgroundMRG takes, for each side, the candidate PickHighest returns among those
 * with a non-empty BOARD_EFFECT, and applies it to its self and enemy actors.
 */
#pragma warning disable 0219

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    #region Struct
    /// <summary>
    /// Notification payload sent through EventMGR when a layer effect needs card rows or casting UI
    /// shown or hidden.
    /// </summary>
    public struct EffectLayerEvent
    {
        public EffectLayerEventType Type;
        public int BuffID;
        public int ReleaseID;
        public int RemoveID;
        public string TargetID;
        public bool IsSelf;
        public string Layer;
        public List<string> BuffAttributes;

        /// <summary>
        /// A single static instance is reused for every Trigger; every field is overwritten on each
        /// call, so no value carries over from a previous notification.
        /// </summary>
        private static EffectLayerEvent _event;

        public static void Trigger(EffectLayerEventType type, int buffID = 0, int releaseID = 0, int removeID = 0, string targetID = null, List<string> buffAttributes = null, bool isSelf = false, string layer = null)
        {
            _event.Type = type;
            _event.BuffID = buffID;
            _event.ReleaseID = releaseID;
            _event.RemoveID = removeID;
            _event.TargetID = targetID;
            _event.BuffAttributes = buffAttributes;
            _event.IsSelf = isSelf;
            _event.Layer = layer;

            EventMGR.SendNotify(_event);
        }
    }
    #endregion

    #region Class
    public class LayerEffectActor : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private SkeletonGraphic spineLayerEffect;
        private CanvasGroup canvasGroupLayer;
        /// <summary>
        /// board and releaseID together identify the effect currently shown; 0 in both means the
        /// actor is empty, which Reset restores.
        /// </summary>
        private int board;
        private int releaseID;
        private BoardClass _boardClass;
        [SerializeField] private LayerEffectTyper layerEffectTyper;
        [SerializeField] private bool _isSelf;

        string _effectName = "";
        string startKey = "";
        string loopKey = "";
        string finishKey = "";
        bool _isPlayBG;
        int _bgBoardID;
        /// <summary>
        /// True while a finish animation is playing after Remove; Apply uses it to restart even an
        /// identical candidate and to avoid a second Remove.
        /// </summary>
        bool _isRemoving;
        RectTransform rect;

        public void InitializeUI()
        {
            spineLayerEffect = Utilities.Select(RootTransformCache, transform, "spineLayerEffect").GetComponent<SkeletonGraphic>();
            canvasGroupLayer = GetComponent<CanvasGroup>();
            rect = GetComponent<RectTransform>();

            if (spineLayerEffect)
            {
                // Frozen at start so the skeleton does not animate while the layer is still
                // hidden.
                spineLayerEffect.freeze = true;
            }
        }

        public void ShowEffect()
        {
            if (canvasGroupLayer)
            {
                canvasGroupLayer.alpha = 1;
            }

            if (spineLayerEffect)
            {
                spineLayerEffect.freeze = false;
            }
        }

        public void HideEffect()
        {
            if (canvasGroupLayer)
            {
                canvasGroupLayer.alpha = 0;
            }

            if (spineLayerEffect)
            {
                spineLayerEffect.freeze = true;
            }
        }

        public void OpenBG(BoardClass boardClass, bool self)
        {
            // No-op while a background is playing; ApplyBG clears the flag itself before switching
            // boards.
            if (_isPlayBG) return;

            // With no animation data for this layer, nothing is shown and _isPlayBG stays false.
            AnomalyStateInfo info = GetAnomalyStateInfo(boardClass);
            if (info != null)
            {
                // show bg
                spineLayerEffect.skeletonDataAsset = info.SkeletonDataAsset;
                // The track is cleared and the skeleton re-initialised so the new asset replaces
                // the previous one's animation state.
                spineLayerEffect.AnimationState.ClearTrack(0);
                spineLayerEffect.Initialize(true);
                // For smog, the self side gets a translucent tint (alpha 75 of 255) and a
                // horizontal flip via the -1 x scale; the enemy branch sets no color and keeps the
                // last one.
                if (info.EffectName == "smog_board") //判断迷雾
                {
                    if (self)
                    {
                        spineLayerEffect.color = new Color32(255, 255, 255, 75);
                        int scale = 1;
                        rect.localPosition = new Vector3(0f, -735f, 0f);
                        rect.localScale = new Vector3(-1 * scale, 1 * scale, 1 * scale);
                    }
                    else
                    {
                        int scale = 1;
                        rect.localPosition = new Vector3(0f, 650f, 0f);
                        rect.localScale = new Vector3(1 * scale, 1 * scale, 1 * scale);
                    }
                    SmogEffect_BG(boardClass);
                }
                else //普通板子
                {
                    if (self)
                    {
                        spineLayerEffect.color = new Color32(255, 255, 255, 255);
                        int scale = 1;
                        rect.localPosition = new Vector3(0f, 14f, 0f);
                        rect.localScale = new Vector3(1 * scale, 1 * scale, 1 * scale);
                    }
                    else
                    {
                        // The enemy's normal board is drawn at 0.4 scale with its own offset; the
                        // self side stays at full size.
                        float scale = 0.4f;
                        rect.localPosition = new Vector3(-283f, 626f, 0f);
                        rect.localScale = new Vector3(scale, scale, scale);
                    }
                    BoardEffect_BG(boardClass);
                }
            }
        }

        public void CloseBG()
        {
            if (!_isPlayBG) return;
            // The flag is cleared before the finish animation starts; hiding and Reset happen only
            // when finish completes.
            _isPlayBG = false;
            spineLayerEffect.AnimationState.SetAnimation(0, finishKey, false).Complete += _ =>
            {
                HideEffect();
                Reset();
            };
        }

        public void ApplyBG(BoardClass boardClass, bool self)
        {
            if (boardClass == null)
            {
                CloseBG();
                _bgBoardID = 0;
                return;
            }

            // The same board already playing is left untouched, so repeated snapshots do not
            // restart the animation.
            if (_isPlayBG && _bgBoardID == boardClass.BOARD_ID) return;

            // Switching to another board cuts the current background at once, with no finish
            // animation.
            if (_isPlayBG)
            {
                _isPlayBG = false;
                if (spineLayerEffect) spineLayerEffect.AnimationState?.ClearTrack(0);
                HideEffect();
            }

            OpenBG(boardClass, self);
            // For example, board 12 with no animation for this layer leaves _isPlayBG false, so
            // _bgBoardID becomes 0 and the next call tries again.
            _bgBoardID = _isPlayBG ? boardClass.BOARD_ID : 0;
        }

        #region 服务端快照驱动 (BoardStateResolver)

        /// <summary>服务端快照驱动: candidate==null 即移除。</summary>
        public void Apply(BoardCandidate? candidate, bool all = false)
        {
            if (candidate == null)
            {
                // Removal runs only when something is shown and no finish animation is already in
                // progress.
                if (releaseID != 0 && !_isRemoving) Remove(releaseID);
                return;
            }

            BoardCandidate c = candidate.Value;
            // An unchanged candidate keeps playing; during a removal the same candidate is applied
            // again instead of being skipped.
            if (!_isRemoving && c.ReleaseID == releaseID && c.Board.BOARD_ID == board) return;
            // Clearing immediately skips the finish animation, so the new effect replaces the old
            // one without a gap.
            if (releaseID != 0) ClearImmediate();
            SetData(c.Board.BOARD_ID, c.ReleaseID, c.Board, c.Alpha, 0, all);
        }

        public void SetData(int board, int releaseID, BoardClass boardClass, float alpha, float time = 0f, bool all = false)
        {
            // Duplicate guard; after ClearImmediate both ids are 0, so a real candidate always
            // passes.
            if (releaseID == this.releaseID && board == this.board) return;

            AnomalyStateInfo info = GetAnomalyStateInfo(boardClass);
            // Without animation data for this layer, the actor keeps its previous ids and stays
            // hidden.
            if (info == null) return;

            _boardClass = boardClass;
            this.board = board;
            this.releaseID = releaseID;
            _effectName = GetEffectName(boardClass);

            // Only effects named smog_board start an animation on this path; other effects only
            // record their board and release ids.
            if (info.EffectName == "smog_board") //判断迷雾
            {
                SmogBoardEffect(info, alpha, all);
            }
        }

        /// <summary>仅在本层确实有对应anim资源时返回非空。</summary>
        AnomalyStateInfo GetAnomalyStateInfo(BoardClass boardClass)
        {
            // BG has no case below, so background actors look up BOARD_EFFECT.
            string anim = boardClass.BOARD_EFFECT;
            switch (layerEffectTyper)
            {
                case LayerEffectTyper.Board: anim = boardClass.BOARD_EFFECT; break;
                case LayerEffectTyper.Casting: anim = boardClass.UI_EFFECT_CASTING; break;
                case LayerEffectTyper.SkillSoring: anim = boardClass.UI_EFFECT_WAITTING; break;
                case LayerEffectTyper.Hp: anim = boardClass.UI_EFFECT_HP; break;
            }

            if (string.IsNullOrEmpty(anim) || !GameData.Inst.AnomalyInfo.TryGetValue(anim, out AnomalyStateInfo info))
            {
                return null;
            }
            return info;
        }

        string GetEffectName(BoardClass boardClass)
        {
            // For BG, the first field that differs from the empty string wins, in this order:
            // board, casting, waiting, hp. For example, an empty BOARD_EFFECT and a casting value
            // of "x" give "x".
            string name = boardClass.BOARD_EFFECT;
            switch (layerEffectTyper)
            {
                case LayerEffectTyper.BG:
                    if (boardClass.BOARD_EFFECT != "")
                    {
                        name = boardClass.BOARD_EFFECT;
                    }
                    else if (boardClass.UI_EFFECT_CASTING != "")
                    {
                        name = boardClass.UI_EFFECT_CASTING;
                    }
                    else if (boardClass.UI_EFFECT_WAITTING != "")
                    {
                        name = boardClass.UI_EFFECT_WAITTING;
                    }
                    else if (boardClass.UI_EFFECT_HP != "")
                    {
                        name = boardClass.UI_EFFECT_HP;
                    }
                    break;
                case LayerEffectTyper.Board: name = boardClass.BOARD_EFFECT; break;
                case LayerEffectTyper.Casting: name = boardClass.UI_EFFECT_CASTING; break;
                case LayerEffectTyper.SkillSoring: name = boardClass.UI_EFFECT_WAITTING; break;
                case LayerEffectTyper.Hp: name = boardClass.UI_EFFECT_HP; break;
            }

            return name;
        }

        string GetAnimationName()
        {
            // A layer type not listed below keeps the empty name, which gives keys such as
            // name__start.
            string animationName = "";
            switch (layerEffectTyper)
            {
                case LayerEffectTyper.Board:
                    animationName = "board";
                    break;
                case LayerEffectTyper.Casting:
                    animationName = "casting";
                    break;
                case LayerEffectTyper.SkillSoring:
                    animationName = "skillsoring";
                    break;
                case LayerEffectTyper.Hp:
                    animationName = "hp";
                    break;
                case LayerEffectTyper.BG:
                    animationName = "bg";
                    break;
            }
            return animationName;
        }

        public void Remove(int removeID)
        {
            // Removals for any other release are ignored, so each actor reacts only to its own
            // effect.
            if (removeID != releaseID) return;
            Check();
            // The board layer asks for the card rows it covered to be shown again.
            if (layerEffectTyper == LayerEffectTyper.Board) ResetBoard();

            // BG actors only run Check here; their animation is ended through CloseBG or ApplyBG.
            if (layerEffectTyper != LayerEffectTyper.BG)
            {
                _isPlayBG = false;
                // The finish animation plays only if a key exists and the skeleton is unfrozen,
                // meaning visible; otherwise the actor hides and resets at once.
                if (finishKey != "" && spineLayerEffect && !spineLayerEffect.freeze)
                {
                    _isRemoving = true;
                    spineLayerEffect.AnimationState.SetAnimation(0, finishKey, false).Complete += _ =>
                    {
                        HideEffect();
                        Reset();
                    };
                }
                else
                {
                    HideEffect();
                    Reset();
                }
            }
        }

        void ResetBoard()
        {
            // BOARD_POS can name several rows, and each row label it contains sends its own
            // ShowCardLayer event.
            string resetPos = _boardClass.BOARD_POS;
            if (resetPos.Contains("第一排"))
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCardLayer, layer: "第一排", isSelf: _isSelf);
            if (resetPos.Contains("第二排"))
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCardLayer, layer: "第二排", isSelf: _isSelf);
            if (resetPos.Contains("第三排"))
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCardLayer, layer: "第三排", isSelf: _isSelf);
            if (resetPos.Contains("第四排"))
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCardLayer, layer: "第四排", isSelf: _isSelf);
            if (resetPos.Contains("全部"))
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCardLayer, layer: "全部", isSelf: _isSelf);
        }

        public void Reset()
        {
            _isPlayBG = false;
            _isRemoving = false;
            _bgBoardID = 0;
            board = 0;
            releaseID = 0;
            HideEffect();
        }

        /// <summary>
        /// Same cleanup as Remove, but without the finish animation, for any layer type, and
        /// guarded against a null _boardClass.
        /// </summary>
        void ClearImmediate()
        {
            Check();
            if (layerEffectTyper == LayerEffectTyper.Board && _boardClass != null) ResetBoard();
            if (spineLayerEffect) spineLayerEffect.AnimationState?.ClearTrack(0);
            Reset();
        }

        void Check()
        {
            // When a casting-layer effect ends, the regular casting UI is asked to show again.
            if (layerEffectTyper == LayerEffectTyper.Casting)
                EffectLayerEvent.Trigger(EffectLayerEventType.ShowCasting, isSelf: _isSelf);
        }

        void SmogBoardEffect(AnomalyStateInfo info, float alpha, bool all = false)
        {
            // At full alpha the casting UI is hidden behind the effect; any other alpha is raised
            // to 1 and the casting UI stays visible.
            if (layerEffectTyper == LayerEffectTyper.Casting)
            {
                if (alpha == 1f)
                    EffectLayerEvent.Trigger(EffectLayerEventType.HideCasting, isSelf: _isSelf);
                else
                    alpha = 1f;
            }

            // The byte cast truncates: alpha 1 gives 255, and 0.5 gives 127.5, stored as 127.
            float a = 255f * alpha;
            spineLayerEffect.color = new Color32(255, 255, 255, (byte)a);
            spineLayerEffect.skeletonDataAsset = info.SkeletonDataAsset;
            spineLayerEffect.Initialize(true);

            string animationName = GetAnimationName();
            // For example, effect smog_board on the Casting layer yields smog_board_casting_start,
            // _loop and _finish.
            startKey = _effectName + "_" + animationName + "_start";
            loopKey = _effectName + "_" + animationName + "_loop";
            finishKey = _effectName + "_" + animationName + "_finish";

            if (layerEffectTyper == LayerEffectTyper.Board)
            {
                // Board keys add a side and a target count: self with all set gives
                // smog_board_board_1p_2_start, and the enemy with one target gives _2p_1_.
                string targets = "1";
                if (all)
                {
                    targets = "2";
                }

                if (_isSelf)
                {
                    startKey = _effectName + "_" + animationName + "_1p_" + targets + "_start";
                    loopKey = _effectName + "_" + animationName + "_1p_" + targets + "_loop";
                    finishKey = _effectName + "_" + animationName + "_1p_" + targets + "_finish";
                }
                else
                {
                    startKey = _effectName + "_" + animationName + "_2p_" + targets + "_start";
                    loopKey = _effectName + "_" + animationName + "_2p_" + targets + "_loop";
                    finishKey = _effectName + "_" + animationName + "_2p_" + targets + "_finish";
                }
            }
            ShowEffect();

            // Start plays once and then loops on track 0; finishKey is kept for Remove or CloseBG.
            spineLayerEffect.AnimationState.SetAnimation(0, startKey, false).Complete += _ =>
            {
                spineLayerEffect.AnimationState.SetAnimation(0, loopKey, true);
            };
        }

        void SmogEffect_BG(BoardClass boardClass)
        {
            // Background keys carry no side part, because side-specific position and scale are
            // already set in OpenBG.
            if (!_isPlayBG)
            {
                _isPlayBG = true;
                _effectName = GetEffectName(boardClass);
                string animationName = GetAnimationName();
                startKey = _effectName + "_" + animationName + "_start";
                loopKey = _effectName + "_" + animationName + "_loop";
                finishKey = _effectName + "_" + animationName + "_finish";
                ShowEffect();
                spineLayerEffect.AnimationState.SetAnimation(0, startKey, false).Complete += _ =>
                {
                    spineLayerEffect.AnimationState.SetAnimation(0, loopKey, true);
                };
            }
        }

        /// <summary>
        /// Unlike the smog path, the effect name is mapped through BoardTable and the animation
        /// part is always board, whatever the layer type.
        /// </summary>
        void BoardEffect(AnomalyStateInfo info)
        {
            spineLayerEffect.color = new Color32(255, 255, 255, 255);
            spineLayerEffect.skeletonDataAsset = info.SkeletonDataAsset;
            spineLayerEffect.Initialize(true);

            // effect
            string effectName = BoardTable.Inst.GetBoardEffectName(_effectName);

            // animation
            string animationName = "board";

            startKey = effectName + "_" + animationName + "_start";
            loopKey = effectName + "_" + animationName + "_loop";
            finishKey = effectName + "_" + animationName + "_finish";
            ShowEffect();

            spineLayerEffect.AnimationState.SetAnimation(0, startKey, false).Complete += _ =>
            {
                spineLayerEffect.AnimationState.SetAnimation(0, loopKey, true);
            };
        }

        void BoardEffect_BG(BoardClass boardClass)
        {
            if (!_isPlayBG)
            {
                // Setting the flag here is what ApplyBG reads afterwards to record _bgBoardID.
                _isPlayBG = true;
                _effectName = GetEffectName(boardClass);
                // effect
                string effectName = BoardTable.Inst.GetBoardEffectName(_effectName);

                // animation
                string animationName = "board";

                startKey = effectName + "_" + animationName + "_start";
                loopKey = effectName + "_" + animationName + "_loop";
                finishKey = effectName + "_" + animationName + "_finish";
                ShowEffect();

                spineLayerEffect.AnimationState.SetAnimation(0, startKey, false).Complete += _ =>
                {
                    spineLayerEffect.AnimationState.SetAnimation(0, loopKey, true);
                };
            }
        }
        #endregion
    }

    /// <summary>
    /// Owns the background actors for both players and chooses which board background each one
    /// shows.
    /// </summary>
    public class LayerEffectBackgroundMRG : MonoBehaviour
    {
        [SerializeField] private LayerEffectActor _actorSelf;
        [SerializeField] private LayerEffectActor _actorEnemy;

        public void InitializeUI()
        {
            if (_actorSelf) _actorSelf.InitializeUI();
            if (_actorEnemy) _actorEnemy.InitializeUI();
        }

        public void ResetEffectLayer()
        {
            ResetEffectLayerCanvasGroup();
        }

        /// <summary>服务端快照驱动: 取双方优先级最高的非 null 板子。</summary>
        public void Refresh(BoardStateResolver resolver)
        {
            // Candidates are looked up by each player's account, so self and enemy are chosen
            // independently.
            BoardCandidate? self = BoardStateResolver.PickHighest(
                resolver.GetCandidates(GameData.Inst.UserPlayerData.Account, null, 1f), HasEffect);
            BoardCandidate? enemy = BoardStateResolver.PickHighest(
                resolver.GetCandidates(GameData.Inst.EnemyPlayerData.Account, null, 1f), HasEffect);

            // When no candidate qualifies, null reaches ApplyBG, which closes that side's
            // background.
            if (_actorSelf) _actorSelf.ApplyBG(self?.Board, true);
            if (_actorEnemy) _actorEnemy.ApplyBG(enemy?.Board, false);
        }

        /// <summary>
        /// Only candidates with a board effect can become a background.
        /// </summary>
        static bool HasEffect(BoardCandidate c)
        {
            return !string.IsNullOrEmpty(c.Board.BOARD_EFFECT);
        }

        private void ResetEffectLayerCanvasGroup()
        {
            if (_actorSelf)
            {
                // Reset only hides the actor and zeroes its ids; no finish animation plays.
                _actorSelf.Reset();
            }
            if (_actorEnemy)
            {
                _actorEnemy.Reset();
            }
        }
    }
    #endregion
}
