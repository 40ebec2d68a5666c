/*
 * Plays a skill-upgrade effect on a UI canvas. SkillUpgradeGraphic builds a mesh of tagged quads
 * and octagons and pushes timing and style values into its own copy of a template material.
 * SkillUpgradeSequence owns a clock; each step flows through Refresh into graphic.Evaluate, the
 * lift graphic and the text groups. FireDue raises each timed event once, tracking this with bit
 * flags. Events fire only after confirmation, so a pressed preview stays silent until
 * ConfirmPress. UpgradePresentation holds the text and numbers that are shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24
{
    /// <summary>
    /// Masked UI graphic that ignores raycasts. While enabled it holds at most one material
    /// instance cloned from template, and it destroys that instance on disable.
    /// </summary>
    [AddComponentMenu("TALDEVAN/Skill Upgrade/Shader Graphic")]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SkillUpgradeGraphic : MaskableGraphic
    {
        public Color accent = new Color(.18f,.78f,1f);
        [Range(0,1)] public float opacity = 1;
        [Range(0,2)] public float intensity = 1;
        public Texture icon;
        public Vector4 iconUV = new Vector4(.239f,.220f,.761f,.780f);
        public Vector4 iconClip = new Vector4(0,0,1,1);
        public Vector2 source = new Vector2(-388,240);
        public Vector2 focus = new Vector2(0,210);
        public SkillRarity rarity;
        public float randomSeed = 173.23f;
        public float tapTime = -1f;
        public bool cardOnly;
        /// <summary>
        /// Set only through Evaluate. Unless cardOnly is set, a value below 0 or at least 4.2
        /// produces an empty mesh.
        /// </summary>
        [SerializeField] float localTime = -1f;
        public Material template;
        Material owned;
        public float TimeValue => localTime;
        public Material InstanceMaterial => owned;
        /// <summary>
        /// Falls back to the white texture, so _MainTex always receives a texture.
        /// </summary>
        public override Texture mainTexture => icon ? icon : Texture2D.whiteTexture;

        /// <summary>
        /// Eased 0–1 ramp. InverseLerp clamps, so values outside [a,b] give 0 or 1; for example,
        /// Smooth(.15f,.4f,.275f) = 0.5.
        /// </summary>
        public static float Smooth(float a, float b, float t)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
        }

        public static float TextAlpha(float t, float start, float end)
        {
            // Fades in over [start,end] and fades out over 4.25–4.55, in step with the card's
            // retreat.
            return Smooth(start, end, t) * (1f - Smooth(4.25f, 4.55f, t));
        }

        public static float CardLight(float t)
        {
            // Rises as t^1.6 up to t = 1, then falls away by 1.83; for example, t = 0.5 gives
            // about 0.33 and t = 1 gives the peak of 1.
            return Mathf.Pow(Mathf.InverseLerp(0f, 1f, t), 1.6f) * (1f - Smooth(1.0f, 1.83f, t));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            raycastTarget = false;
            Ensure();
            // Material values are reapplied before every canvas render. OnDisable removes this
            // handler, and the two must stay paired.
            Canvas.willRenderCanvases += RefreshCanvasSpace;
        }
        protected override void OnDisable()
        {
            Canvas.willRenderCanvases -= RefreshCanvasSpace;
            base.OnDisable();
            // The material reference is cleared before the owned instance is destroyed.
            material = null;
            if (owned)
            {
                // Destroy is not allowed in edit mode, so DestroyImmediate is used there.
                if (Application.isPlaying) Destroy(owned);
                else DestroyImmediate(owned);
            }
            owned = null;
        }

        void Ensure()
        {
            if (!isActiveAndEnabled) return;
            if (!owned && template)
            {
                // HideAndDontSave keeps the clone out of the hierarchy and out of saved scenes, so
                // only OnDisable releases it.
                owned = new Material(template) { name = template.name + " (instance)", hideFlags = HideFlags.HideAndDontSave };
                material = owned;
            }
            Apply(owned);
        }

        void RefreshCanvasSpace()
        {
            Apply(owned);
            // m_MaskMaterial is the stencil copy that MaskableGraphic makes; updating it keeps the
            // masked render in sync.
            Apply(m_MaskMaterial);
        }

        void Apply(Material m)
        {
            if (!m) return;
            m.SetFloat("_GeometryScale", UpgradeCanvasSpace.Scale(this));
            m.SetFloat("_LocalTime", UpgradeTiming.ToChargeLegacy(localTime));
            m.SetFloat("_CardLight", cardOnly ? 0f : CardLight(UpgradeTiming.ToChargeLegacy(localTime)));
            m.SetFloat("_Opacity", opacity);
            m.SetFloat("_Intensity", intensity);
            m.SetFloat("_RandomSeed", randomSeed);
            // Derived from the focus point; for example, a focus.y of 210 gives 785.44.
            m.SetFloat("_RiseTop", focus.y + 575.44f);
            float scale;
            Vector2 pose;
            // Only the scale reaches the material; the pose is discarded.
            CardPose(out pose, out scale);
            m.SetFloat("_CardScale", scale);
            UpgradeRarity.Apply(m, rarity);
            m.SetTexture("_MainTex", mainTexture);
            m.SetVector("_IconUV", iconUV);
            m.SetVector("_IconClip", iconClip);
        }

        public override Material GetModifiedMaterial(Material b)
        {
            // Unity builds the render material through this method, so the same parameters are
            // written onto whatever copy the base class returns.
            var m = base.GetModifiedMaterial(b);
            Apply(m);
            return m;
        }

        public void Evaluate(float time)
        {
            localTime = time;
            Ensure();
            Apply(m_MaskMaterial);
            // Vertices are marked dirty as well, because the mesh geometry depends on the time.
            SetVerticesDirty(); SetMaterialDirty();
        }

        /// <summary>
        /// In cardOnly mode the press pose uses tapTime. Otherwise the card rises from source to
        /// focus over t .15–.4 and returns over 4.25–4.55. For example, at t = .275 the rise is
        /// 0.5, giving p = (-194,225) with the defaults and scale .77.
        /// </summary>
        public void CardPose(out Vector2 p, out float scale)
        {
            if (cardOnly)
            {
                UpgradePressPose.Evaluate(tapTime, out scale, out float dip);
                p = focus + Vector2.up * dip;
                return;
            }
            float t = UpgradeTiming.ToLegacy(localTime);
            float rise = Smooth(.15f,.4f,t);
            float imprison = Smooth(4.25f,4.55f,t);
            p = Vector2.Lerp(source, focus, rise);
            p = Vector2.Lerp(p, source, imprison);
            scale = Mathf.Lerp(.54f,1f,rise);
            if (t>=1f&&t<1.25f)
            {
                // Brief bump between t 1 and 1.25; at u = 0.5 it adds sin(π/2)·.025·.5 = .0125.
                float u=(t-1f)/.25f; scale+=Mathf.Sin(u*Mathf.PI)*.025f*(1f-u);
            }
            scale=Mathf.Lerp(scale,.54f,imprison);
        }

        void Quad(VertexHelper vh, Vector2 center, Vector2 size, Color c, float kind=0, float seed=0)
        {
            int start = vh.currentVertCount;
            for (int i=0;i<4;i++)
            {
                var n=new Vector2(i==1||i==2?1:0,i<2?0:1);
                // Corners run (0,0), (1,0), (1,1), (0,1) around the center; with a zero size all
                // four share one position.
                var v=UIVertex.simpleVert; v.position=center+Vector2.Scale(n-Vector2.one*.5f,size);
                // uv0.zw carry kind and seed, which are the only per-quad data the shader receives
                // besides position and color.
                v.color=c; v.uv0=new Vector4(n.x,n.y,kind,seed); vh.AddVert(v);
            }
            vh.AddTriangle(start,start+1,start+2); vh.AddTriangle(start,start+2,start+3);
        }

        void Poly(VertexHelper vh, Vector2 p, Vector2 size, float cut, Color c, float kind=0)
        {
            float hw=size.x*.5f,hh=size.y*.5f;
            // Eight corners of a rectangle with each corner cut by `cut`, listed counterclockwise
            // from the bottom-left of the bottom edge.
            Vector2[] b={new Vector2(-hw+cut,-hh),new Vector2(hw-cut,-hh),new Vector2(hw,-hh+cut),new Vector2(hw,hh-cut),new Vector2(hw-cut,hh),new Vector2(-hw+cut,hh),new Vector2(-hw,hh-cut),new Vector2(-hw,-hh+cut)};
            int start=vh.currentVertCount;
            for(int i=0;i<8;i++){var v=UIVertex.simpleVert;v.position=p+b[i];v.color=c;v.uv0=new Vector4(b[i].x/size.x+.5f,b[i].y/size.y+.5f,kind,0);vh.AddVert(v);}
            // Fan from vertex 0 gives six triangles covering the octagon.
            for(int i=1;i<7;i++)vh.AddTriangle(start,start+i,start+i+1);
        }

        static Color Ink=new Color(.208f,.208f,.208f);
        static Color Alpha(Color c,float a){c.a=a;return c;}

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float t = UpgradeTiming.ToLegacy(localTime);
            // Outside [0,4.2) on the raw clock the mesh stays empty; t is computed first but is
            // not used on that path.
            if (!cardOnly && (localTime < 0f || localTime >= 4.2f)) return;
            if (cardOnly){CardPose(out var pose,out var scale);DrawCard(vh,pose,scale);return;}
            // Background dim fades in over .13–.4 and out over 4.25–4.55.
            float dim = Smooth(.13f,.4f,t)*(1f-Smooth(4.25f,4.55f,t));
            UpgradeDimGraphic.Fill(vh, rectTransform.rect, new Color(.035f,.065f,.115f,.73f*dim));
            // Two flashes at the source: one fading in by .1 and out over .2–.4, and one over
            // 4.35–4.55.
            float icePulse = (1f-Smooth(.2f,.4f,t))*Smooth(0f,.1f,t)+Smooth(4.35f,4.47f,t)*(1f-Smooth(4.47f,4.55f,t));
            Quad(vh,source,new Vector2(300,300),Alpha(Color.white,icePulse*.45f),9);

            CardPose(out Vector2 p,out float s);

            Quad(vh,p,new Vector2(1040,1040)*s,Alpha(Color.white,.75f),kind:1);
            Quad(vh,p,new Vector2(470,510)*s,Alpha(Color.white,.85f),kind:6);
            // Draw order sets the layering: seeds 0–7 go beneath the card and seeds 8–23 are added
            // after it.
            for(int i=0;i<8;i++)Quad(vh,focus,Vector2.zero,Alpha(Color.white,.85f),kind:4,seed:i);
            for(int i=0;i<52;i++)Quad(vh,p,Vector2.zero,Color.white,kind:5,seed:i);
            // A white kind-10 octagon is added after the card, so it overlays it.
            DrawCard(vh,p,s);Poly(vh,p,new Vector2(344,384)*s,26*s,Color.white,10);
            for(int i=8;i<24;i++)Quad(vh,focus,Vector2.zero,Color.white,kind:4,seed:i);
        }

        void DrawCard(VertexHelper vh,Vector2 p,float s)
        {
            // Offset ink copy, drawn first so it sits behind the card.
            Poly(vh,p+new Vector2(10,-14)*s,new Vector2(356,396)*s,30*s,Ink);
            Poly(vh,p,new Vector2(356,396)*s,30*s,Ink);
            Poly(vh,p,new Vector2(344,384)*s,26*s,Color.white,11);
            // Rarity-colored band between two white kind-11 rings.
            Poly(vh,p,new Vector2(330,370)*s,23*s,UpgradeRarity.Deep(rarity));
            Poly(vh,p,new Vector2(322,362)*s,20*s,Color.white,11);
            Quad(vh,p,new Vector2(318,318)*s,Color.white,7);
        }
    }

    [System.Serializable]
    public class UpgradePresentation
    {
        public string skillNameZh = "冰霜充能";
        public string skillNameEn = "Frost Charge";
        public int fromLevel = 2;
        public int toLevel = 3;
        public int armorBefore = 58;
        public int armorAfter = 64;
        public bool showArmor = true;
    }

    public sealed class SkillUpgradeSequence : MonoBehaviour
    {
        public const float MainDuration = 4.2f;
        public const float ResultTime = 1.55f;
        public const float ExpCueTime = 2.75f;
        /// <summary>
        /// Runs 0.05 past MainDuration, so Returned fires before Finished; Finished fires at 4.25.
        /// </summary>
        public const float Duration = MainDuration+.05f;
        /// <summary>
        /// -1 means idle, and Refresh then hides the result group.
        /// </summary>
        public float Clock { get; private set; } = -1f;
        public bool Playing { get; private set; }
        public bool Paused { get; private set; }
        public bool Confirmed { get; private set; }
        public SkillUpgradeGraphic graphic;
        public UpgradeLiftGraphic lift;
        public CanvasGroup resultGroup,nameGroup,levelGroup,bonusGroup;
        public Text skillName,oldLevel,newLevel,arrow,bonus,description;
        public UpgradePresentation presentation = new UpgradePresentation();
        public float speed = 1f;
        public bool english;
        public bool externalText;
        /// <summary>
        /// Bit flags of events already raised: 1 ResultRevealed, 2 ExperienceCue, 4 Returned, 8
        /// Finished.
        /// </summary>
        int fired;

        public event System.Action ResultRevealed,ExperienceCue,Returned,Finished;

        public void PlayConfirmed(UpgradePresentation data=null)
        {
            // A null argument keeps the current presentation.
            if (data != null) presentation = data;
            StartClock(true);
        }

        void StartClock(bool confirmed)
        {
            // Clearing the flags lets every event fire again on a replay.
            fired = 0;
            Confirmed = confirmed;
            Paused = false;
            Playing = true;
            Clock = 0f;
            if(graphic)graphic.randomSeed=Random.Range(1f,999f);
            Refresh();
        }

        public void PlayPressed()
        {
            StartClock(false);
        }

        /// <summary>
        /// Fires at once every event whose time has already passed; for example, confirming at
        /// Clock 2.0 raises ResultRevealed immediately and ExperienceCue later at 2.75.
        /// </summary>
        public void ConfirmPress()
        {
            Confirmed=true;
            FireDue();
        }

        /// <summary>
        /// Has no effect once confirmed.
        /// </summary>
        public void CancelPress(){if(!Confirmed)ResetPreview();}

        void FireDue()
        {
            if(!Confirmed)return;
            // When one call passes several thresholds, handlers run in the order ResultRevealed,
            // Returned, ExperienceCue, Finished.
            Fire(ResultTime,1,ResultRevealed);Fire(MainDuration,4,Returned);
            Fire(ExpCueTime,2,ExperienceCue);
            if(Clock>=Duration)Fire(Duration,8,Finished);
        }

        public void Pause(bool value)
        {
            Paused = value;
        }

        public void ResetPreview()
        {
            Confirmed=false;
            Playing=false;
            Paused=false;
            Clock=-1f;
            fired=0;
            Refresh();
        }

        /// <summary>
        /// Scrubs to a clamped time in [-1, 4.25] without firing any events.
        /// </summary>
        public void Seek(float time)
        {
            Playing=false;
            Paused=true;
            Clock=Mathf.Clamp(time,-1f,Duration);
            Refresh();
        }

        public void SetEnglish(bool value)
        {
            english=value;Refresh();
        }

        public void Advance(float dt)
        {
            if (!Playing || Paused) return;
            // Negative dt or speed adds nothing, so the clock never runs backward; for example, dt
            // .016 at speed 2 adds .032, capped at Duration.
            Clock = Mathf.Min(Duration, Clock + Mathf.Max(0f,dt)*Mathf.Max(0f,speed));
            Refresh();
            FireDue();
            // Playing is cleared after FireDue, so Finished still fires on the final step.
            if (Clock>=Duration) Playing=false;
        }

        void Fire(float at,int flag,System.Action action)
        {
            if (Clock>=at&&(fired&flag)==0)
            {
                fired|=flag;if(action!=null)action();
            }
        }

        void Update()
        {
            // Unscaled time keeps the sequence running when timeScale is zero.
            Advance(Time.unscaledDeltaTime);
        }

        public void Refresh()
        {
            if(graphic)graphic.Evaluate(Clock);
            if(lift)
            {
                // The lift copies the graphic's rarity and opacity and runs 0.6 behind the main
                // clock.
                lift.rarity=graphic.rarity;lift.exposure=graphic.opacity;lift.Evaluate(Clock-.6f);
            }
            if(resultGroup)resultGroup.alpha=Clock>=0&&Clock<MainDuration?1:0;
            // Three groups are revealed 0.5 apart, each sliding up 16 units to its offset above
            // focus.
            Reveal(nameGroup,1.4f,1.85f,335);
            Reveal(levelGroup,1.9f,2.35f,-310);
            Reveal(bonusGroup,2.4f,2.85f,-423);
            // externalText leaves the name, bonus and description untouched, but the level labels
            // are still written.
            if(skillName&&!externalText){skillName.text=english?presentation.skillNameEn:presentation.skillNameZh;skillName.fontSize=english?72:78;}
            if(oldLevel)oldLevel.text="Lv."+presentation.fromLevel;
            if(newLevel)newLevel.text="Lv."+presentation.toLevel;
            if(newLevel)
            {
                // Over t 2.05–2.5 the new level label swells to a scale of 1.1 at the midpoint,
                // then returns to 1.
                float u=Mathf.Clamp01((UpgradeTiming.ToLegacy(Clock)-2.05f)/.45f);
                newLevel.rectTransform.localScale=Vector3.one*(1f+Mathf.Sin(u*Mathf.PI)*.1f);
            }
            if(bonus&&!externalText)
            {
                // With the defaults in English this reads "ARMOR  58 → 64   +6"; it is empty when
                // showArmor is false.
                bonus.text=presentation.showArmor?(english?"ARMOR  ":"護甲  ")+presentation.armorBefore+" → "+presentation.armorAfter+"   +"+(presentation.armorAfter-presentation.armorBefore):"";
            }
            if(description&&!externalText)
            {
                description.supportRichText=true;
                description.text=english?"Cast 1.5s, gain <color=#6BFF8C>"+presentation.armorAfter+"</color> Armor, self energy +20.":"施展1.5秒，獲得<color=#6BFF8C>"+presentation.armorAfter+"</color>護甲，自身能量+20。";
            }
        }

        void Reveal(CanvasGroup group,float start,float end,float offset)
        {
            if(!group)return;
            group.alpha=SkillUpgradeGraphic.TextAlpha(UpgradeTiming.ToLegacy(Clock),start,end);
            float slide=Mathf.Lerp(-16,0,SkillUpgradeGraphic.Smooth(start,end,UpgradeTiming.ToLegacy(Clock)));
            // Positioned relative to graphic.focus on every refresh; for example, the name group
            // sits at (0,529) before its reveal and at (0,545) after it.
            group.transform.GetComponent<RectTransform>().anchoredPosition=graphic.focus+new Vector2(0,offset+slide);
        }
    }
}
