/*
 * Models a character's cumulative experience across consecutive level rows and turns each rise of
 * the target total into a timed list of fill, hold and drain motions plus level-up pulses.
 * Retarget trims or keeps motions around the present moment and appends new ones. Evaluate
 * rebuilds Current, Visible, Level, Capacity and Phase by replaying those motions from the
 * starting amount up to a given time, so the state depends only on that amount, the motions and
 * the clock. Configure or Snap must set the rows and starting amount first; CopyFrom clones
 * another timeline onto a shifted clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TALDEVAN.SkillUpgradeV24
{
    public sealed class ExperienceTimeline
    {
        /// <summary>
        /// Initial is the default starting XP; Fill, Hold and Drain are the durations in seconds of
        /// the three motion kinds Retarget emits.
        /// </summary>
        public const float Initial = 140f, Fill = .85f, Hold = .12f, Drain = .55f;
        /// <summary>
        /// Each row holds a level, the XP that level needs and an hp value; levels rise by one, so
        /// level minus FirstLevel indexes the array.
        /// </summary>
        ExperienceLevel[] rows = new ExperienceLevel[]
        {
            new ExperienceLevel(8,400,3000),new ExperienceLevel(9,400,3300),new ExperienceLevel(10,400,3600),new ExperienceLevel(11,400,3900),new ExperienceLevel(12,400,4200)
        };
        public float Capacity { get; private set; } = 400f;
        public readonly List<Motion> motions = new List<Motion>();
        public readonly List<LevelPulse> pulses = new List<LevelPulse>();
        /// <summary>
        /// Current is cumulative XP, Visible the amount inside the current level's bar, and Target
        /// the total the motions head for.
        /// </summary>
        public float Current = Initial, Visible = Initial, Target = Initial;
        public int Level = 8, Phase;
        public float Clock;
        /// <summary>
        /// The starting total that Evaluate replays motions from.
        /// </summary>
        float initial = Initial;

        public int FirstLevel { get { return rows[0].level; } }
        /// <summary>
        /// LevelAt throws at or above this total, so a target must stay below it.
        /// </summary>
        public float Limit { get { float sum=0f; foreach (var row in rows) sum += row.requiredXp; return sum; } }
        public void Configure(ExperienceLevel[] levels, float xp)
        {
            if (levels == null || levels.Length == 0) throw new ArgumentException("Experience levels required");
            var copy=new ExperienceLevel[levels.Length];
            // Each row is rebuilt into a new array, so later edits to the caller's array do not
            // reach this timeline.
            for(int i=0;i<levels.Length;i++){var r=levels[i]; if(r==null||r.requiredXp<=0||r.hp<0||r.level<1||i>0&&r.level!=levels[i-1].level+1) throw new ArgumentException("Experience rows must be consecutive positive levels/capacities"); copy[i]=new ExperienceLevel(r.level,r.requiredXp,r.hp);}
            if(float.IsNaN(xp)||float.IsInfinity(xp)||xp<0||xp>=copy[0].requiredXp)throw new ArgumentException("Initial XP must be inside first level");
            rows=copy; Snap(xp);
        }
        /// <summary>
        /// Sums the capacities below the given level; with 400 per row, StartOf(10) is 800.
        /// </summary>
        public float StartOf(int level) { float sum=0f; for(int i=0;i<level-FirstLevel;i++)sum+=rows[i].requiredXp; return sum; }
        public float CapacityOf(int level) { return rows[level-FirstLevel].requiredXp; }
        public int HpOf(int level) { return rows[level-FirstLevel].hp; }
        /// <summary>
        /// Running totals with 400 per row: 900 is not below 400 or 800 but is below 1200, so it
        /// gives level 10.
        /// </summary>
        public int LevelAt(float xp) { float start=0f; foreach(var row in rows){start+=row.requiredXp; if(xp<start)return row.level;} throw new ArgumentOutOfRangeException("xp","Provide the next character level row before applying this gain"); }
        /// <summary>
        /// Smoothstep: Ease(0.25) = 0.0625 * 2.5 = 0.15625 and Ease(0.5) = 0.5.
        /// </summary>
        public static float Ease(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }

        public void Snap(float xp)
        {
            initial = Current = Target = xp;
            Level=LevelAt(xp);
            Capacity=CapacityOf(Level);
            Visible=xp-StartOf(Level);
            Phase = 0; motions.Clear(); pulses.Clear();
        }

        /// <summary>
        /// Rows are shared by reference; motions and pulses are copied with times moved by shift.
        /// </summary>
        public void CopyFrom(ExperienceTimeline other, float shift)
        {   rows=other.rows;
            Snap(other.initial);
            Target = other.Target;
            foreach (var motion in other.motions) motions.Add(motion.Copy(shift));
            foreach (var pulse in other.pulses)
                pulses.Add(new LevelPulse{time=pulse.time+shift,before=pulse.before,after=pulse.after});
            Evaluate(other.Clock + shift);
        }

        public void Evaluate(float now)
        {
            Clock=now;
            // Each call starts again from the starting amount, so evaluating an earlier time after
            // a later one gives the same result as evaluating it first.
            Current=initial; Level=LevelAt(initial); Capacity=CapacityOf(Level); Visible = initial-StartOf(Level); Phase=0;
            foreach (var motion in motions)
            {
                // Motions are in time order, so the first one not yet started ends the replay.
                if (now < motion.start) break;
                // A zero-length motion jumps straight to its end values.
                float u=motion.end>motion.start?Ease((now-motion.start)/(motion.end-motion.start)):1f;
                Current = Mathf.Lerp(motion.from, motion.to, u);
                Visible = Mathf.Lerp(motion.a, motion.b, u);
                // Phase is reported only while a motion runs; once all motions have ended it reads
                // 0.
                Level = motion.level; Capacity=motion.capacity; Phase = now<motion.end?motion.phase:0;
                if (now < motion.end) break;
            }
        }

        public sealed class Motion
        {
            public float start, end, from, to, a, b;
            public float capacity;
            public int level, phase;
            public Motion Copy(float shift=0f){return new Motion{start=start+shift,end=end+shift,from=from,to=to,a=a,b=b,capacity=capacity,level=level,phase=phase};}
        }

        void Add(ref float t, float seconds, float from, float to, float a, float b, int level, int phase, float capacity=-1f)
        {
            // A negative capacity selects the level's own row; the hold step passes the previous
            // level's capacity so the full old bar stays in place.
            motions.Add(new Motion{capacity=capacity<0?CapacityOf(level):capacity,start=t,end=t+seconds,from=from,to=to,a=a,b=b,level=level,phase=phase});
            t += seconds;
        }

        public sealed class LevelPulse { public float time; public int before, after; }

        public void Retarget(float now, float target, float delay=0f, bool fast=false)
        {
            Evaluate(now);
            // The target never drops below the amount already shown.
            Target = Mathf.Max(target, Current);
            if (fast)
            {
                int firstLevel=Level;
                int targetLevel=LevelAt(Target);
                initial=Current=Target;
                Level=targetLevel;Capacity=CapacityOf(Level);Visible=Target-StartOf(Level);Phase=0;
                motions.Clear();
                pulses.RemoveAll(p=>p.time>now);
                // Fast mode skips animation: a pulse for each level crossed is stamped at now, and
                // one 0.06 s still motion flags phase 1.
                for(int l=firstLevel;l<Level;l++)pulses.Add(new LevelPulse{time=now,before=l,after=l+1});
                float t=now;
                Add(ref t,.06f,Target,Target,Visible,Visible,Level,1,-1f);
                Evaluate(now);
                return;
            }
            float fillStart=now+delay, current=Current;
            int n=Level;
            int motionIndex=motions.FindIndex(m=>m.start<=now&&now<m.end);
            // During a hold (2) or drain (3) the level-up already in progress finishes, and new
            // fills start at the end of its drain.
            if (motionIndex>=0&&motions[motionIndex].phase>=2)
            {
                int reuse=motionIndex; if(motions[reuse].phase==2)reuse++;
                var motion=motions[reuse]; fillStart=motion.end;
                current=motion.to; n=motion.level;
                if(reuse+1<motions.Count)motions.RemoveRange(reuse+1,motions.Count-reuse-1);
            }
            else if (motionIndex>=0)
            {
                // A fill in progress is cut at now with its current values, so the new fill
                // continues from there without a jump.
                var motion=motions[motionIndex]; motion.end=now; motion.to=Current;motion.b=Visible;
                motions.RemoveRange(motionIndex+1,motions.Count-motionIndex-1);
            }
            else motions.RemoveAll(m=>m.start>=now);
            // Pulses scheduled for later than now are rebuilt by the loop below.
            pulses.RemoveAll(p=>p.time>now+1e-5f);
            while (Target > current+1e-4f)
            {   float capacity=CapacityOf(n), max=StartOf(n)+capacity;
                // With 400 per row at level 8 and XP 140 retargeted to 640: the fill goes 140→400,
                // then a pulse, a hold, and a drain from 400 to 640 with the bar going 400→240.
                if (Target < max) { Add(ref fillStart, Fill, current, Target, current-StartOf(n), Target-StartOf(n), n, 1); break; }
                Add(ref fillStart, Fill, current, max, current-StartOf(n), capacity, n, 1);
                pulses.Add(new LevelPulse{time=fillStart,before=n,after=n+1});
                n += 1;
                Add(ref fillStart, Hold, max, max, capacity, capacity, n, 2,capacity);
                // If the target reaches past the next level, the drain empties the bar to 0 and
                // the next pass fills from there.
                float after=Target<max+CapacityOf(n)?Target-max:0f;
                Add(ref fillStart, Drain, max, max+after, CapacityOf(n), after, n, 3);
                current = max + after;
            }
            Evaluate(now);
        }
    }

}
