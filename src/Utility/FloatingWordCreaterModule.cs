/*
 * Spawns pooled floating numbers and labels for damage, healing, shields and status words on a
 * character, and animates each one from a random spot. Damage and healing calls look up a
 * permission flag and a pool by bar type ("HP", "Shield", "TmpShield") in maps built by
 * Initialization, so Initialization must run before any spawn. Clone takes an item from a pool,
 * fills in its text and then starts its move. The move's lane, direction and delay all come from a
 * shared playIndex that cycles through six slots. When an item finishes, RestSigle reparents it to
 * its creation point and hands it back to the pools.
 */
using System.Collections.Generic;
using System.Globalization;
using GameCharacter;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 飄字生成模組
    /// </summary>
    public class FloatingWordCreaterModule : CharacterModule
    {
        [Header("飄字是否生成")]
        [SerializeField] private bool permittedDamageHP = true;
        [SerializeField] private bool permittedDamageShield = true;
        [SerializeField] private bool permittedDamageTmpShield = true;
        [SerializeField] private bool permittedIncreaseHP = true;
        [SerializeField] private bool permittedIncreaseShield = true;
        [SerializeField] private bool permittedIncreaseTmpShield;  //這個要設定false，因為會發動大量的護盾治療，然後會影響getup判定
        /// <summary>
        /// Passed as the size argument to every pool built in Initialization.
        /// </summary>
        [SerializeField] private int createCount = 5;
        [Header("物件池產生字元")]
        [SerializeField] private GameObject prefabDamageHP;
        [SerializeField] private GameObject prefabDamageShield;
        [SerializeField] private GameObject prefabDamageTmpShield;
        [SerializeField] private GameObject prefabIncreaseHP;
        [SerializeField] private GameObject prefabIncreaseShield;
        [SerializeField] private GameObject prefabIncreaseTmpShield;
        [SerializeField] private GameObject prefabSpecial;
        [SerializeField] private GameObject prefabInterrupted;

        private ObjectPool<Character> _poolDamageHP;
        private ObjectPool<Character> _poolDamageShield;
        private ObjectPool<Character> _poolDamageTmpShield;
        private ObjectPool<Character> _poolIncreaseHP;
        private ObjectPool<Character> _poolIncreaseShield;
        private ObjectPool<Character> _poolIncreaseTmpShield;
        private ObjectPool<Character> _poolSpecialHP;
        private ObjectPool<Character> _poolSpecialShield;
        private ObjectPool<Character> _poolSpecialTmpShield;
        private ObjectPool<Character> _poolInterrupted;

        private Transform _pointTarget;     //飄字生成的目標點
        private Transform _pointCreateDamage;       //飄字Damage母物件
        private Transform _pointCreateIncrease;     //飄字Increase母物件
        private Transform _pointCreateTmpShield;
        private Transform _pointCreateSpecial;      //飄字Special母物件
        private Transform _pointCreateInterrupted;

        private int playIndex;  //飄字的順序編號
        /// <summary>
        /// playIndex runs 0..5 (LaneCount * LaneStepCount). Its quotient by LaneStepCount picks the
        /// lane and its remainder picks the step within the lane; each lane sits LaneOffsetY lower
        /// than the one before it.
        /// </summary>
        private const int LaneCount = 2;
        private const int LaneStepCount = 3;
        private const float LaneOffsetY = -60f;

        public void CloneDamage(float value = 0f, string barType = "", int hitStatus = 0)
        {
            // Shows nothing if barType is empty, unknown or switched off for damage; for example,
            // CloneDamage(35, "Shield") uses _poolDamageShield only while permittedDamageShield is
            // true.
            TryCloneFloatingWord(value, barType, hitStatus, FloatingWordType.Damage, _damagePermissionMap, _damagePoolMap);
        }

        public void CloneIncrease(float value = 0f, string barType = "", int hitStatus = 0)
        {
            TryCloneFloatingWord(value, barType, hitStatus, FloatingWordType.Increase, _increasePermissionMap, _increasePoolMap);
        }

        public void CloneTmpShield(float value = 0f, bool _barType = false)
        {
            // With the flag set, barType is "TmpShield", the same string as the type constant;
            // otherwise barType is empty.
            if (_barType)
                Clone(_poolIncreaseTmpShield, FloatingWordType.TmpShield, FloatingWordType.TmpShield, value);
            else
                Clone(_poolIncreaseTmpShield, FloatingWordType.TmpShield, "", value);
        }

        public void CloneBlockShield()
        {
            // The label text comes from value formatting, so BlockShield and Invincible show "0".
            // Their hitStatus values (0 and 8) are passed through to the item.
            Clone(_poolIncreaseTmpShield, FloatingWordType.TmpShield, "BlockShield", 0, 0);
        }

        public void CloneInvincible()
        {
            Clone(_poolIncreaseTmpShield, FloatingWordType.TmpShield, "Invincible", 0, 8);
        }

        public void CloneSpecial(float value = 0f)
        {
            // Every Special word uses the HP special pool.
            Clone(_poolSpecialHP, FloatingWordType.Special, "", value);
        }

        public void CloneInterrupted(float value = 0f)
        {
            Clone(_poolInterrupted, FloatingWordType.Interrupted, "", value);
        }

        // 重置所有
        public void Reset()
        {
            // Returns before the pools exist when Initialization has not yet run.
            if (!Initialized) return;

            // KillFloatingWord is passed to each pool's ResetPoolAll as the per-item handler.
            _poolDamageHP.ResetPoolAll(KillFloatingWord);
            _poolDamageShield.ResetPoolAll(KillFloatingWord);
            _poolDamageTmpShield.ResetPoolAll(KillFloatingWord);
            _poolIncreaseHP.ResetPoolAll(KillFloatingWord);
            _poolIncreaseShield.ResetPoolAll(KillFloatingWord);
            _poolIncreaseTmpShield.ResetPoolAll(KillFloatingWord);
            _poolSpecialHP.ResetPoolAll(KillFloatingWord);
            _poolInterrupted.ResetPoolAll(KillFloatingWord);

            // Restarting at slot 0 means the next word uses lane 0 and step 0.
            playIndex = 0;
        }

        public override void Initialization()
        {
            base.Initialization();

            // 飄字生成位置
            _pointCreateDamage = Utilities.Select(transform, "point_CreateDamage").GetComponent<Transform>();
            // Each point is looked up by child name under this module's transform. Spawned words
            // start under these points and go back under them when they are returned.
            _pointCreateIncrease = Utilities.Select(transform, "point_CreateIncrease").GetComponent<Transform>();
            _pointCreateTmpShield = Utilities.Select(transform, "point_CreateTmpShield").GetComponent<Transform>();
            _pointCreateSpecial = Utilities.Select(transform, "point_CreateSpecial").GetComponent<Transform>();
            _pointCreateInterrupted = Utilities.Select(transform, "point_CreateInterrupted").GetComponent<Transform>();
            _pointTarget = Utilities.Select(transform, "point_Target").GetComponent<Transform>();

            // 初始化物件池
            _poolDamageHP =
                new ObjectPool<Character>(prefabDamageHP, createCount, true, _pointCreateDamage, "", OnCreateChip);
            _poolDamageShield =
                new ObjectPool<Character>(prefabDamageShield, createCount, true, _pointCreateDamage, "", OnCreateChip);
            _poolDamageTmpShield = new ObjectPool<Character>(prefabDamageTmpShield, createCount, true, _pointCreateDamage, "",
                OnCreateChip);
            _poolIncreaseHP = new ObjectPool<Character>(prefabIncreaseHP, createCount, true, _pointCreateIncrease, "",
                OnCreateChip);
            _poolIncreaseShield = new ObjectPool<Character>(prefabIncreaseShield, createCount, true, _pointCreateIncrease, "",
                OnCreateChip);
            // Special and Interrupted pools share _pointCreateSpecial as their creation parent,
            // but RestSigle returns Interrupted words under _pointCreateInterrupted.
            _poolIncreaseTmpShield = new ObjectPool<Character>(prefabIncreaseTmpShield, createCount, true, _pointCreateIncrease,
                "", OnCreateChip);
            _poolSpecialHP =
                new ObjectPool<Character>(prefabSpecial, createCount, true, _pointCreateSpecial, "", OnCreateChip);
            _poolInterrupted = new ObjectPool<Character>(prefabInterrupted, createCount, true, _pointCreateSpecial, "",
                OnCreateChip);
            // TargetPosition reads the size and position of this RectTransform for every spawn.
            _pointTargetRect = _pointTarget.GetComponent<RectTransform>();

            // The maps capture the serialized flags as they are at this moment, so later changes
            // to the flags do not change the maps until Initialization runs again.
            _damagePermissionMap = new()
            {
                { "HP", permittedDamageHP },
                { "Shield", permittedDamageShield },
                { "TmpShield", permittedDamageTmpShield }
            };

            _damagePoolMap = new()
            {
                { "HP", _poolDamageHP },
                { "Shield", _poolDamageShield },
                { "TmpShield", _poolDamageTmpShield }
            };

            _increasePermissionMap = new()
            {
                { "HP", permittedIncreaseHP },
                { "Shield", permittedIncreaseShield },
                { "TmpShield", permittedIncreaseTmpShield }
            };

            _increasePoolMap = new()
            {
                { "HP", _poolIncreaseHP },
                { "Shield", _poolIncreaseShield },
                { "TmpShield", _poolIncreaseTmpShield }
            };
        }

        private void TryCloneFloatingWord(float value, string barType, int hitStatus, string type, Dictionary<string, bool> permissionMap, Dictionary<string, ObjectPool<Character>> poolMap)
        {
            // The three checks run in order: an empty barType, a barType without a permission
            // entry or with a false one, or one without a pool each end the call without spawning
            // anything.
            if (string.IsNullOrEmpty(barType)) return;

            if (!permissionMap.TryGetValue(barType, out bool allowed) || !allowed)
                return;

            if (!poolMap.TryGetValue(barType, out ObjectPool<Character> pool))
                return;

            Clone(pool, type, barType, value, hitStatus);

        }

        /// <summary>
        /// 從物件池產生文字
        /// </summary>
        private void Clone(ObjectPool<Character> pool, string type = null, string barType = "", float value = 0,
            int hitStatus = 0)
        {
            // Spawning is skipped entirely unless Authorized is set.
            if (!Authorized) return;

            var word = pool.Spawn(true);        //從物件池裡創造生成文字GameObject
            if (word == null) return;
            // The item is reparented under the target point before positioning, so the local
            // positions set in DoFloatingWordMove are relative to it.
            word.transform.SetParent(_pointTarget);

            SetFloatingWordData(word, type, barType, value, hitStatus);

            // Data is filled in before the move starts, because the move reads the item's
            // FloatingWordItem module as well.
            DoFloatingWordMove(word, type, barType, hitStatus);        //創造完成後移動飄字
        }

        private void SetFloatingWordData(Character floating, string type, string barType, float value, int hitStatus)
        {
            var floatingWordStr = GetFloatingWordContent(type, barType, value);

            var floatingScript = floating.FindModule<FloatingWordItem>();
            // The pooled item may still hold data from an earlier use, so it is reset before new
            // data is set.
            floatingScript.ResetModule();
            floatingScript.SetData(type, floatingWordStr, hitStatus, barType);
            floatingScript.Refresh();
        }

        private string GetFloatingWordContent(string type, string barType, float value)
        {
            if (type == FloatingWordType.Interrupted)
                return "Interrupted";
            // The value is rounded to a whole number without a culture-specific format; for
            // example, 12.6 gives "13".
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 飄字移動邏輯，將飄字移動到隨機位置
        /// </summary>
        private void DoFloatingWordMove(Character floating, string type, string barType, int hitStatus)
        {
            //取得目標RT
            Transform targetRT = floating.GetComponent<RectTransform>();

            // Lane 0 covers playIndex 0–2 and lane 1 covers playIndex 3–5. The lane moves the
            // start point down by 60 per lane.
            var lane = playIndex / LaneStepCount;
            var localPos = TargetPosition();
            // Example: with playIndex 4 the lane is 1, so the start point lies 60 units below the
            // random point.
            localPos += new Vector2(0, LaneOffsetY * lane);
            targetRT.localPosition = localPos;

            //監聽飄字完成事件，回到物件池
            floating.FindModule<FloatingWordItem>().OnComplete += RestSigle;

            //取得目前位置，作為飄字移動的起點
            var targetLocalPos = (Vector2)targetRT.localPosition;

            //決定飄字移動的方向(上下左右、等等)，預設為向上
            var nextPos = targetLocalPos + new Vector2(0, 200);

            //Damage的X軸方向：護盾向左飄，其餘依順序向右飄
            if (type == FloatingWordType.Damage)
            {
                //如果目標是護盾
                if (barType == "Shield" || barType == "TmpShield")
                {
                    // Shield damage always drifts left, whatever the slot.
                    nextPos = targetLocalPos + new Vector2(-150, 0);
                }
                else
                {
                    // HP damage fans out: each later step goes further right and higher. Step 0
                    // moves (200, 0), step 1 moves (220, 30) and step 2 moves (240, 60).
                    switch (playIndex % LaneStepCount)
                    {
                        case 0:
                        {
                            nextPos = targetLocalPos + new Vector2(200, 0);
                            break;
                        }

                        case 1:
                        {
                            nextPos = targetLocalPos + new Vector2(220, 30);
                            break;
                        }

                        case 2:
                        {
                            nextPos = targetLocalPos + new Vector2(240, 60);
                            break;
                        }
                    }
                }
            }

            //飄字移動時間
            var duration = hitStatus == 4 && type == FloatingWordType.Damage ? 200 : 100;
            // Healing with hitStatus 0 starts from 0 instead of 100 before the step delay is
            // added.
            if (hitStatus == 0 && type == FloatingWordType.Increase)
                duration = 0;

            // The step uses the same playIndex as the position, so it must be read before the
            // increment below. Example: damage with hitStatus 4 at playIndex 4 gets 200 + 50 =
            // 250.
            switch (playIndex % LaneStepCount)
            {
                case 0:
                    duration += 0;
                    break;
                case 1:
                    duration += 50;
                    break;
                case 2:
                    duration += 100;
                    break;

            }

            // Wraps after six words: 5 becomes 0.
            playIndex = (playIndex + 1) % (LaneCount * LaneStepCount);

            floating.FindModule<FloatingWordItem>().DoMove(nextPos, duration);
        }

        // 殺死飘字
        private void KillFloatingWord(Character character)
        {
            // Null entries are skipped. If there is no FloatingWordItem module, only the position
            // is cleared.
            if (character == null) return;
            var floating = character.FindModule<FloatingWordItem>();
            if (floating != null)
            {
                floating.Kill();
                floating.ResetModule();
                floating.Reset();
            }
            character.transform.localPosition = Vector2.zero;
        }

        private void OnCreateChip(Character character)
        {
            character.Initialization();
            // Pooled items are initialized once when created and start hidden until they are
            // spawned.
            character.gameObject.SetActive(false);
        }

        private Vector2 TargetPosition(string type = null)
        {
            // The random point lies within the target rect's half-width and half-height around the
            // rect's local position; for example, a width of 300 gives x in −150..150.
            var width = _pointTargetRect.rect.width / 2;
            var height = _pointTargetRect.rect.height / 2;
            var x = Random.Range(-width, width);
            var y = Random.Range(-height, height);

            return (Vector2)_pointTargetRect.localPosition + new Vector2(x, y);
        }

        // 還原飄字
        private void RestSigle(Character character = null, string type = null)
        {
            if (character == null) return;
            // The item is reset before being returned to its pool. A null or unrecognized type
            // matches no case, so the item is only reset and has its position cleared.
            character.FindModule<FloatingWordItem>().Reset();
            switch (type)
            {
                case FloatingWordType.Damage:
                    character.transform.SetParent(_pointCreateDamage);
                    // A damage word is passed to all three damage pools, because the type alone
                    // does not say which bar it came from.
                    _poolDamageHP.Despawn(character);
                    _poolDamageShield.Despawn(character);
                    _poolDamageTmpShield.Despawn(character);
                    break;
                case FloatingWordType.Increase:
                    character.transform.SetParent(_pointCreateIncrease);
                    _poolIncreaseHP.Despawn(character);
                    _poolIncreaseShield.Despawn(character);
                    _poolIncreaseTmpShield.Despawn(character);
                    break;
                case FloatingWordType.TmpShield:
                    character.transform.SetParent(_pointCreateTmpShield);
                    _poolIncreaseTmpShield.Despawn(character);
                    break;
                case FloatingWordType.Special:
                    character.transform.SetParent(_pointCreateSpecial);
                    _poolSpecialHP.Despawn(character);
                    break;
                case FloatingWordType.Interrupted:
                    character.transform.SetParent(_pointCreateInterrupted);
                    _poolInterrupted.Despawn(character);
                    break;
            }

            character.transform.localPosition = Vector2.zero;
        }

        /// <summary>
        /// These maps are filled in Initialization. They link each bar type key to its on/off flag
        /// and to its pool.
        /// </summary>
        private Dictionary<string, bool> _damagePermissionMap;
        private Dictionary<string, ObjectPool<Character>> _damagePoolMap;

        private Dictionary<string, bool> _increasePermissionMap;
        private Dictionary<string, ObjectPool<Character>> _increasePoolMap;

        RectTransform _pointTargetRect;
        
    }

    /// <summary>
    /// 飄字 Type
    /// </summary>
    public class FloatingWordType
    {
        /// <summary>
        /// The values are compared by string equality. TmpShield also matches the "TmpShield" bar
        /// type key.
        /// </summary>
        public const string Damage = "Damage";
        public const string Increase = "Increase";
        public const string TmpShield = "TmpShield";
        public const string Special = "Special";

        public const string Interrupted = "Interrupted";
    }

    // 飄字訊息
    public class FloatingWordInfo
    {
        public string HitMode = "";
        public int PlayerHitIndex;
        public int HitResultIndex;
        public int HitStatus;
        public float Shield;
        public float HP;
        public float TmpShield;
    }
}
