// Stand-in of spine-unity's SkeletonGraphic: a UI component that runs a skeleton's AnimationState on the frame loop (no mesh is drawn).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Spine.Unity
{
    public class SkeletonGraphic : MaskableGraphic, ISkeletonAnimation
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        public string startingAnimation;
        public bool startingLoop;
        public float timeScale = 1f;
        public bool freeze;
        public UpdateMode updateWhenInvisible = UpdateMode.FullUpdate;

        [NonSerialized]
        private Skeleton _skeleton;
        [NonSerialized]
        private AnimationState _state;
        [NonSerialized]
        private SkeletonDataAsset _initializedAsset;

        public event UpdateBonesDelegate UpdateLocal;
        public event UpdateBonesDelegate UpdateComplete;

        // Read before Awake (an inactive object), they initialize the graphic first.
        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return _skeleton;
            }
        }

        public SkeletonData SkeletonData => Skeleton.Data;

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return _state;
            }
        }
        public bool IsValid => _skeleton != null;
        public UpdateMode UpdateMode { get; set; } = UpdateMode.FullUpdate;

        public static SkeletonGraphic NewSkeletonGraphicGameObject(SkeletonDataAsset skeletonDataAsset, Transform parent, Material material)
        {
            var go = new GameObject("New Spine GameObject", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var graphic = go.AddComponent<SkeletonGraphic>();
            graphic.skeletonDataAsset = skeletonDataAsset;
            graphic.material = material;
            graphic.Initialize(true);
            return graphic;
        }

        protected override void Awake()
        {
            base.Awake();
            Initialize(false);
        }

        // A graphic without a skeleton asset (the stand-in's views hold none) runs a blank skeleton.
        public void Initialize(bool overwrite)
        {
            if (IsValid && !overwrite && skeletonDataAsset == _initializedAsset) return;
            _initializedAsset = skeletonDataAsset;
            var data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : null;
            // spine-unity's SkeletonGraphic stays invalid (IsValid false) when no asset is set;
            // here a skeleton and state are built anyway, so Skeleton and AnimationState are not
            // null once Initialize has run.
            data ??= new SkeletonData { Name = name };
            _skeleton = new Skeleton(data);
            if (!string.IsNullOrEmpty(initialSkinName) && data.FindSkin(initialSkinName) != null) _skeleton.SetSkin(initialSkinName);
            _state = new AnimationState(data);
            if (!string.IsNullOrEmpty(startingAnimation))
            {
                _state.SetAnimation(0, startingAnimation, startingLoop);
                Update(0f);
            }
        }

        public void Clear()
        {
            _skeleton = null;
            _state = null;
        }

        // The engine's Update message.
        public virtual void Update()
        {
            Update(Time.deltaTime);
        }

        public virtual void Update(float deltaTime)
        {
            if (!IsValid || freeze || UpdateMode == UpdateMode.Nothing) return;
            _state.Update(deltaTime * timeScale);
            _state.Apply(_skeleton);
            UpdateLocal?.Invoke(this);
            _skeleton.UpdateWorldTransform();
            UpdateComplete?.Invoke(this);
        }

        // Spine builds the mesh here; the stand-in draws nothing.
        public virtual void LateUpdate()
        {
        }
    }
}
