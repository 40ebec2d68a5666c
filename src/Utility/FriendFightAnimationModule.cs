/*
 * Drives the friendly-fight match screen. InitializeUI looks up UI nodes through a cache. The
 * other methods then play, reset or retarget the CharacterMovement modules found on two Character
 * objects, show and hide the VS spine and finish labels, pop in two loop-info panels and blink a
 * tip text. InitializeUI must run first, because the public methods read the fields it fills.
 * Entrance impacts form a chain: a movement's OnComplete triggers sound, shake and a scale bounce,
 * and the bounce's completion plays a hit-light spine. Sequences created here are kept in a list
 * so that KillAllDOTweens can kill them, along with tweens on the cached transforms.
 */
using System.Collections.Generic;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 友情ファイトのVS演出・キャラクター移動アニメーション・ヒント表示を処理する。
    /// </summary>
    public class FriendFightAnimationModule
    {
        // ────────────────────────────────────────────
        // フィールド
        // ────────────────────────────────────────────

        private Character _character;
        /// <summary>
        /// Its movements are rewritten and played by PlayerSetMatchOrderAnimation,
        /// SetMatchEntranceAnimation and the MatchReady methods. _character is searched by the
        /// show, loop-info and character out-movement methods.
        /// </summary>
        private Character _matchReadyCharacter;
        /// <summary>
        /// Read only by KillAllDOTweens, which kills every tween targeting it.
        /// </summary>
        private Transform _root;

        // UI 参照
        private CanvasVibration _canvasVibration;
        private SafeAreaScaler _safeAreaScaler;
        private Text _txtTipText;
        private GameObject _txtTip;
        /// <summary>
        /// Holds the running infinite blink tween, or null when no blink is running.
        /// StopTxtTipFadeLoop relies on that null to know there is nothing to kill.
        /// </summary>
        private Tweener _txtTipFadeTweener;
        private RectTransform _playMatchLayer;
        private RectTransform _characterMatchLayer;
        private SkeletonGraphic _spineVs;
        private SkeletonGraphic _spineVsStart;
        private GameObject _loopInfo1p;
        private GameObject _loopInfo2p;
        private Text _txtIsFinish;
        private Text _txtOpponentIsFinish;
        /// <summary>
        /// Found lazily under the VS container movement in SetupShowCanvasMovements, then cached.
        /// PrepareAndPlayLoopInfoAnimation only hides it if that setup has already run.
        /// </summary>
        private Transform _spineVsTransform;

        // ────────────────────────────────────────────
        // 定数
        // ────────────────────────────────────────────

        private const float OriginalLocalScale = 1f;
        /// <summary>
        /// Shared by the loop-info pop-in and by both halves of the entrance bounce, so the bounce
        /// lasts 0.115 + 0.115 = 0.23 s.
        /// </summary>
        private const float LoopInfoScaleDuration = 0.115f;

        /// <summary>
        /// Node names passed to Utilities.Select. NODE_SPINE_VS is also used with Transform.Find
        /// under the VS container movement.
        /// </summary>
        private const string NODE_SCALED_CONTENT_WRAPPER = "ScaledContentWrapper";
        private const string NODE_SAFE_AREA_ROOT = "SafeAreaRoot";
        private const string NODE_1P_LOOP_INFO = "1p_loopInfo";
        private const string NODE_2P_LOOP_INFO = "2p_loopInfo";
        private const string NODE_TXT_IS_FINISH = "txt_IsFinish";
        private const string NODE_TXT_OPPONENT_IS_FINISH = "txt_OpponentIsFinish";
        private const string NODE_TXT_TIP = "txt_tip";
        private const string NODE_PLAY_MATCH_LAYER = "PlayMatchLayer";
        private const string NODE_CHARACTER_MATCH_LAYER = "CharacterMatchLayer";
        private const string NODE_SPINE_VS = "spine_Vs";
        private const string NODE_SPINE_VS_START = "spine_VsStart";

        private const string AnimVsStart = "vs_start";

        private const float TipFadeDuration = 0.5f;
        private const float TipFullAlpha = 1f;

        /// <summary>
        /// The module whose movement hosts the spine_Vs node. Its presence is what triggers showing
        /// or hiding the VS labels and repositioning the loop-info panels.
        /// </summary>
        private const int ModuleIdVsContainer = 6;

        // マッチ順演出用パラメータ（モジュール ID 0〜7）
        private static readonly Vector3[] OrderOrigPoints = new Vector3[]
        {
            new Vector3(0f, 1053f, 0f),
            new Vector3(1800f, 0f, 0f),
            new Vector3(-320f, 1175f, 0f),
            new Vector3(1060f, 25f, 0f),
            new Vector3(0f, 1175f, 0f),
            new Vector3(1060f, 25f, 0f),
            new Vector3(320f, 1175f, 0f),
            new Vector3(1060f, 25f, 0f),
        };

        /// <summary>
        /// All four order arrays are indexed by module ID and must have the same length, because
        /// PlayerSetMatchOrderAnimation only checks bounds against OrderOrigPoints. Even IDs drop
        /// vertically and odd IDs slide in from the right. For example, module 3 moves from
        /// (1060,25) to (-320,25).
        /// </summary>
        private static readonly Vector3[] OrderTargetPoints = new Vector3[]
        {
            new Vector3(0f, 0f, 0f),
            new Vector3(0f, 0f, 0f),
            new Vector3(-320f, 25f, 0f),
            new Vector3(-320f, 25f, 0f),
            new Vector3(0f, 25f, 0f),
            new Vector3(0f, 25f, 0f),
            new Vector3(320f, 25f, 0f),
            new Vector3(320f, 25f, 0f),
        };

        /// <summary>
        /// Every odd module arrives at 0.44 s: module 1 at 0.11+0.33, module 5 at 0.22+0.22, module
        /// 7 at 0.33+0.11. Every even module arrives at 0.33 s.
        /// </summary>
        private static readonly float[] OrderDurations = new float[] { 0.33f, 0.33f, 0.33f, 0.33f, 0.33f, 0.22f, 0.33f, 0.11f };
        private static readonly float[] OrderDelays = new float[] { 0f, 0.11f, 0f, 0.11f, 0f, 0.22f, 0f, 0.33f };

        /// <summary>
        /// SetupShowCanvasMovements parks the panels at the hidden position.
        /// PrepareAndPlayLoopInfoAnimation moves them to the ready position before scaling them in.
        /// </summary>
        private static readonly Vector3 LoopInfoHiddenPos = new Vector3(0f, 675f, 0f);
        private static readonly Vector3 LoopInfoReadyPos = new Vector3(0f, -925f, 0f);

        // DOTween 管理
        private readonly List<Sequence> _sequences = new List<Sequence>();

        // ────────────────────────────────────────────
        // 初期化
        // ────────────────────────────────────────────

        /// <summary>
        /// キャッシュとキャラクター参照を使って UI 要素を初期化する。
        /// </summary>
        public void InitializeUI(Dictionary<string, GameObject> cache, Transform root, Character character, Character matchReadyCharacter)
        {
            _root = root;
            _character = character;
            _matchReadyCharacter = matchReadyCharacter;

            // These Select results are dereferenced directly, so the nodes must exist. Lookups
            // written with ?. may be missing, and later methods null-check those fields.
            _canvasVibration = Utilities.Select(cache, root, NODE_SCALED_CONTENT_WRAPPER).GetComponent<CanvasVibration>();
            // The vibration component is initialized here, before PlayEntranceImpact uses it to
            // shake the canvas.
            _canvasVibration.InitializeUI();

            _safeAreaScaler = Utilities.Select(cache, root, NODE_SAFE_AREA_ROOT).GetComponent<SafeAreaScaler>();

            _loopInfo1p = Utilities.Select(cache, root, NODE_1P_LOOP_INFO);
            _loopInfo2p = Utilities.Select(cache, root, NODE_2P_LOOP_INFO);
            _txtIsFinish = Utilities.Select(cache, root, NODE_TXT_IS_FINISH)?.GetComponent<Text>();
            _txtOpponentIsFinish = Utilities.Select(cache, root, NODE_TXT_OPPONENT_IS_FINISH)?.GetComponent<Text>();

            _txtTip = Utilities.Select(cache, root, NODE_TXT_TIP);
            if (_txtTip != null)
            {
                // The Text component is read only when the node was found; otherwise _txtTipText
                // stays null and the blink methods return early.
                _txtTipText = _txtTip.GetComponent<Text>();
            }

            _playMatchLayer = Utilities.Select(cache, root, NODE_PLAY_MATCH_LAYER)?.GetComponent<RectTransform>();
            _characterMatchLayer = Utilities.Select(cache, root, NODE_CHARACTER_MATCH_LAYER)?.GetComponent<RectTransform>();

            _spineVs = Utilities.Select(cache, root, NODE_SPINE_VS).GetComponent<SkeletonGraphic>();
            _spineVsStart = Utilities.Select(cache, root, NODE_SPINE_VS_START).GetComponent<SkeletonGraphic>();
        }

        // ────────────────────────────────────────────
        // キャラクター移動
        // ────────────────────────────────────────────

        /// <summary>
        /// 全モジュールの移動を再生する。VS コンテナでは spine_Vs・finish テキストを表示する。
        /// </summary>
        public void SetupShowCanvasMovements()
        {
            var movements = _character.FindModules<CharacterMovement>();
            foreach (var movement in movements)
            {
                // For the VS container, spine_Vs and both finish label containers are shown before
                // its movement plays, and both loop-info panels are parked at the hidden position.
                if (movement.CharacterModuleID == ModuleIdVsContainer)
                {
                    if (_spineVsTransform == null)
                    {
                        // Searched only under the VS container's own transform, and only until a
                        // match has been cached.
                        _spineVsTransform = movement.transform.Find(NODE_SPINE_VS);
                    }

                    if (_spineVsTransform != null)
                    {
                        _spineVsTransform.gameObject.SetActive(true);
                    }

                    if (_txtIsFinish != null)
                    {
                        // The label's parent is toggled, not the label itself, so the whole
                        // container appears.
                        _txtIsFinish.transform.parent.gameObject.SetActive(true);
                    }

                    if (_txtOpponentIsFinish != null)
                    {
                        _txtOpponentIsFinish.transform.parent.gameObject.SetActive(true);
                    }

                    _loopInfo1p.transform.localPosition = LoopInfoHiddenPos;
                    _loopInfo2p.transform.localPosition = LoopInfoHiddenPos;
                }

                // Every movement plays, including the VS container's.
                movement.DoMovement();
            }
        }

        /// <summary>
        /// 現在表示中の CharacterMovement をすべてリセットする。
        /// </summary>
        public void ResetCharacterMovements()
        {
            var currentMovements = _character.FindModules<CharacterMovement>();
            foreach (var movement in currentMovements)
            {
                movement.ResetModule();
            }

            // The match-ready movements also lose their OnComplete listeners, which drops the
            // impact callbacks added by SetMatchEntranceAnimation. Listeners on _character are
            // kept.
            var matchReadyMovements = _matchReadyCharacter.FindModules<CharacterMovement>();
            foreach (var movement in matchReadyMovements)
            {
                movement.ResetModule();
                movement.OnComplete.RemoveAllListeners();
            }
        }

        /// <summary>
        /// spine_VsStart の表示を切り替える。
        /// </summary>
        public void SetVsStartActive(bool active)
        {
            if (_spineVsStart != null)
            {
                _spineVsStart.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// spine_VsStart の vs_start アニメーションを再生する。
        /// </summary>
        public void PlayVsStartAnimation()
        {
            if (_spineVsStart == null) return;

            _spineVsStart.gameObject.SetActive(true);
            // Initialize(true) rebuilds the skeleton so vs_start starts from its first frame on
            // track 0 and plays once without looping.
            _spineVsStart.Initialize(true);
            _spineVsStart.AnimationState.SetAnimation(0, AnimVsStart, false);
        }

        /// <summary>
        /// txt_tip を非表示にして点滅アニメーションを停止する。
        /// </summary>
        public void HideTip()
        {
            if (_txtTip != null)
            {
                _txtTip.SetActive(false);
            }

            // Stopping the blink also restores full alpha, so the text is opaque the next time it
            // is shown.
            StopTxtTipFadeLoop();
        }

        /// <summary>
        /// CharacterMatchLayer 側の指定モジュールを退場させる。
        /// </summary>
        public void DoOutMovementForCharacter(int moduleID)
        {
            var movements = _character.FindModules<CharacterMovement>();
            foreach (var movement in movements)
            {
                if (movement.CharacterModuleID == moduleID)
                {
                    // Every module with a matching ID leaves, so duplicates all exit. An unknown
                    // ID does nothing.
                    movement.DoOutMovement();
                }
            }
        }

        /// <summary>
        /// PlayMatchLayer 側の指定モジュールを退場させる。
        /// </summary>
        public void DoOutMovementForMatchReady(int moduleID)
        {
            var movements = _matchReadyCharacter.FindModules<CharacterMovement>();
            foreach (var movement in movements)
            {
                if (movement.CharacterModuleID == moduleID)
                {
                    movement.DoOutMovement();
                }
            }
        }

        /// <summary>
        /// PlayMatchLayer で、退場対象以外の残りモジュールを移動再生する。
        /// </summary>
        public void DoMovementForMatchReadyExcept(int excludeModuleID)
        {
            var movements = _matchReadyCharacter.FindModules<CharacterMovement>();
            foreach (var movement in movements)
            {
                // Only the excluded ID is skipped; duplicates of it are all skipped as well.
                if (movement.CharacterModuleID == excludeModuleID) continue;
                movement.DoMovement();
            }
        }

        /// <summary>
        /// PlayMatchLayer のモジュール ID 0〜7 にマッチ用パラメータを一括上書きし、移動を再生する。
        /// </summary>
        public void PlayerSetMatchOrderAnimation()
        {
            var movements = _matchReadyCharacter.FindModules<CharacterMovement>();

            foreach (var movement in movements)
            {
                int moduleID = movement.CharacterModuleID;
                // Modules whose ID is outside 0 to 7 keep their settings and listeners but still
                // play in the second loop.
                if (moduleID < 0 || moduleID >= OrderOrigPoints.Length) continue;
                movement.SetOriginalPoint(OrderOrigPoints[moduleID]);
                movement.SetTargetPoint(OrderTargetPoints[moduleID]);
                movement.SetDuration(OrderDurations[moduleID]);
                movement.SetDelayTime(OrderDelays[moduleID]);
                // The reset comes after the new points are set so that each module restarts from
                // its new origin.
                movement.ResetModule();
                movement.OnComplete.RemoveAllListeners();
            }

            // A separate pass ensures every module is configured and reset before any of them
            // starts moving.
            foreach (var movement in movements)
            {
                movement.DoMovement();
            }
        }

        /// <summary>
        /// PlayMatchLayer の登場演出を設定する。
        /// </summary>
        public void SetMatchEntranceAnimation(SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            var movements = _matchReadyCharacter.FindModules<CharacterMovement>();

            foreach (var movement in movements)
            {
                // Modules without a spec keep their old parameters and listeners and are only
                // reset below.
                if (VsEntranceSpec.TryGet(movement.CharacterModuleID, out var spec))
                {
                    movement.SetOriginalPoint(spec.Origin);
                    movement.SetTargetPoint(spec.Target);
                    movement.SetDuration(spec.Duration);
                    movement.SetDelayTime(spec.Delay);
                    movement.OnComplete.RemoveAllListeners();

                    // The listener hands this movement and its spec to PlayEntranceImpact when the
                    // movement finishes.
                    if (spec.HasImpact)
                    {
                        var arrived = movement;
                        movement.OnComplete.AddListener(_ =>
                            PlayEntranceImpact(arrived, spec, characterHitLightList, playerHitLightList));
                    }
                }

                // Nothing plays here. The movements wait at their origin until a later DoMovement,
                // such as from DoMovementForMatchReadyExcept.
                movement.ResetModule();
            }
        }

        private void PlayEntranceImpact(CharacterMovement movement, VsEntranceSpec spec,
            SkeletonGraphic[] characterHitLightList, SkeletonGraphic[] playerHitLightList)
        {
            // 音
            if (!string.IsNullOrEmpty(spec.ImpactSfx))
            {
                // The sound fires only when the spec names one. An empty or null name plays
                // nothing but the visual impact still runs.
                SoundEvent.Trigger(
                    SoundEventType.SE,
                    SceneType.Play,
                    SoundStateType.Loop,
                    spec.ImpactSfx,
                    false,
                    false);
            }

            // The sequence is tracked so that KillAllDOTweens can stop a bounce that is still
            // running.
            var sequence = CreateTrackedSequence();

            // 1. 着地: 揺れとスケール弾み
            if (spec.Vibrate)
            {
                // The canvas shakes only when the spec asks for it. The shake uses the safe-area
                // scaler's current scale.
                _canvasVibration.DoVibrationScale(0.23f, 20f, _safeAreaScaler.GetScale());
            }
            // The bounce grows the movement from scale 1 to 1.3 over 0.115 s with OutQuad, then
            // returns to 1 over 0.115 s with InQuad.
            sequence.Append(movement.transform.DOScale(OriginalLocalScale * 1.3f, LoopInfoScaleDuration).SetEase(Ease.OutQuad));
            sequence.Append(movement.transform.DOScale(OriginalLocalScale, LoopInfoScaleDuration).SetEase(Ease.InQuad));

            // 2. スケール演出完了後 → ヒットライト再生
            var lights = spec.UseCharacterLights ? characterHitLightList : playerHitLightList;
            // The hit light starts after the 0.23 s bounce. The spec chooses between the character
            // and player light lists and picks the index and animation.
            sequence.OnComplete(() => PlayHitLight(lights, spec.HitLightIndex, spec.HitLightAnim));
        }

        // ────────────────────────────────────────────
        // VS 演出・レイヤーリセット
        // ────────────────────────────────────────────

        /// <summary>
        /// VS 演出前に両レイヤーの X 座標を 0 にリセットする。
        /// </summary>
        public void ResetMatchLayersPosition()
        {
            if (_playMatchLayer != null)
            {
                // Only x is zeroed; y keeps its current value.
                var pos = _playMatchLayer.anchoredPosition;
                pos.x = 0f;
                _playMatchLayer.anchoredPosition = pos;
            }

            if (_characterMatchLayer != null)
            {
                var pos = _characterMatchLayer.anchoredPosition;
                pos.x = 0f;
                _characterMatchLayer.anchoredPosition = pos;
            }
        }

        // ────────────────────────────────────────────
        // ループ情報アニメーション
        // ────────────────────────────────────────────

        /// <summary>
        /// ループ情報アニメーション用の初期状態を設定し、
        /// 1p_loopInfo と 2p_loopInfo のスケールを表示状態にアニメーションさせる。
        /// </summary>
        public void PrepareAndPlayLoopInfoAnimation()
        {
            var movements = _character.FindModules<CharacterMovement>();
            foreach (var movement in movements)
            {
                // Only the first VS container found is prepared, after which the search stops.
                if (movement.CharacterModuleID == ModuleIdVsContainer)
                {
                    // VS コンテナで表示した spine_Vs / finish テキストはアニメーション開始前に非表示にする
                    if (_spineVsTransform != null)
                    {
                        _spineVsTransform.gameObject.SetActive(false);
                    }

                    if (_txtIsFinish != null)
                    {
                        _txtIsFinish.transform.parent.gameObject.SetActive(false);
                    }

                    if (_txtOpponentIsFinish != null)
                    {
                        _txtOpponentIsFinish.transform.parent.gameObject.SetActive(false);
                    }

                    // Zero scale gives the DOScale tweens below something to grow from. If no VS
                    // container exists, the panels tween from whatever scale they already have.
                    _loopInfo1p.transform.localScale = Vector3.zero;
                    _loopInfo2p.transform.localScale = Vector3.zero;
                    _loopInfo1p.transform.localPosition = LoopInfoReadyPos;
                    _loopInfo2p.transform.localPosition = LoopInfoReadyPos;

                    break;
                }
            }

            // The panels pop in one after the other: 1p from 0 to 0.115 s, then 2p from 0.115 to
            // 0.23 s.
            var sequence = CreateTrackedSequence();

            sequence.Append(
                _loopInfo1p.transform.DOScale(OriginalLocalScale, LoopInfoScaleDuration).SetEase(Ease.OutQuad)
            );

            sequence.Append(
                _loopInfo2p.transform.DOScale(OriginalLocalScale, LoopInfoScaleDuration).SetEase(Ease.OutQuad)
            );
        }

        // ────────────────────────────────────────────
        // txt_tip 点滅アニメーション
        // ────────────────────────────────────────────

        /// <summary>
        /// txt_tip を表示しつつ、アルファを往復フェードで点滅させる。
        /// </summary>
        public void StartTxtTipFadeLoop()
        {
            if (_txtTipText == null || _txtTip == null) return;

            // Stopping any earlier blink first means a restart never stacks two tweens on the same
            // text.
            StopTxtTipFadeLoop();

            _txtTip.SetActive(true);

            var color = _txtTipText.color;
            color.a = TipFullAlpha;
            _txtTipText.color = color;

            // Alpha goes from 1 to 0 in 0.5 s and back again, forever, giving a 1 s cycle.
            // SetUpdate(true) uses unscaled time, so the text keeps blinking when Time.timeScale
            // is zero.
            _txtTipFadeTweener = _txtTipText.DOFade(0f, TipFadeDuration)
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);

            // The tween is also handed to the nearest BaseUIController above it, inactive ones
            // included, if there is one.
            _txtTipText.GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(_txtTipFadeTweener);
        }

        // ────────────────────────────────────────────
        // DOTween クリーンアップ
        // ────────────────────────────────────────────

        /// <summary>
        /// FriendFightAnimationModule が生成した DOTween Sequence・Tween をすべてキルする。
        /// </summary>
        public void KillAllDOTweens()
        {
            StopTxtTipFadeLoop();

            // Sequences that already finished stay in the list until now. IsActive skips those,
            // and Clear keeps the list from growing across runs.
            foreach (var seq in _sequences)
            {
                if (seq != null && seq.IsActive())
                {
                    seq.Kill();
                }
            }
            _sequences.Clear();

            // ターゲット単位でも念のため全て Kill
            if (_loopInfo1p != null)
            {
                // Killing by target also stops tweens that were never put in the list, such as
                // ones made elsewhere on these transforms.
                DOTween.Kill(_loopInfo1p.transform);
            }

            if (_loopInfo2p != null)
            {
                DOTween.Kill(_loopInfo2p.transform);
            }

            if (_character != null)
            {
                DOTween.Kill(_character.transform);
            }

            if (_matchReadyCharacter != null)
            {
                DOTween.Kill(_matchReadyCharacter.transform);
            }

            if (_playMatchLayer != null)
            {
                DOTween.Kill(_playMatchLayer);
            }

            if (_characterMatchLayer != null)
            {
                DOTween.Kill(_characterMatchLayer);
            }

            // _root is used without a null check, unlike the targets above.
            DOTween.Kill(_root);
        }

        // ────────────────────────────────────────────
        // プライベートヘルパー
        // ────────────────────────────────────────────

        /// <summary>
        /// Sequence を生成して追跡リストに登録する。
        /// </summary>
        private Sequence CreateTrackedSequence()
        {
            // Every sequence made here must go through this helper so that KillAllDOTweens can
            // reach it.
            var seq = DOTween.Sequence();
            _sequences.Add(seq);
            return seq;
        }

        private void StopTxtTipFadeLoop()
        {
            if (_txtTipFadeTweener != null)
            {
                _txtTipFadeTweener.Kill();
                _txtTipFadeTweener = null;
            }

            // Alpha is restored so a stopped blink never leaves the text half faded.
            if (_txtTipText != null)
            {
                var color = _txtTipText.color;
                color.a = TipFullAlpha;
                _txtTipText.color = color;
            }
        }

        private void PlayHitLight(SkeletonGraphic[] hitLightList, int index, string animationName)
        {
            // A missing list, an index past the end or an empty slot plays nothing.
            if (hitLightList == null || hitLightList.Length <= index || hitLightList[index] == null)
            {
                return;
            }

            hitLightList[index].gameObject.SetActive(true);
            // Initialize(true) resets the skeleton so the hit light plays from its first frame.
            hitLightList[index].Initialize(true);

            // If the skeleton has no AnimationState, the light is shown but is never hidden again.
            if (hitLightList[index].AnimationState != null)
            {
                // The light plays once on track 0, and its Complete handler deactivates it, so
                // each hit light is visible only while its animation runs.
                hitLightList[index].AnimationState
                    .SetAnimation(0, animationName, false)
                    .Complete += delegate(Spine.TrackEntry _)
                    {
                        hitLightList[index].gameObject.SetActive(false);
                    };
            }
        }
    }
}
