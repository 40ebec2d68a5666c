/*
 * Chooses the Spine skin for each side's character and pushes it onto every registered
 * SkeletonGraphic. Refresh(target) walks the graphics bound to that target, and Apply resolves a
 * skin name for each one: the monster skin when it applies, otherwise the Nth non-default skin,
 * where N comes from GetFormIndex. That index ranks entangle stacks first, then tear buffs, then
 * the form flags held by CharacterUserStatus or CharacterEnemyStatus. All state is static and
 * shared: the graphic bindings, a reused scratch list and the per-target entangle counts, which
 * callers update through UpdateLayerStack and RemoveLayerStack before refreshing.
 */
using System.Collections.Generic;
using GameCharacter;
using Spine;
using Spine.Unity;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 型態轉型：型態 flag 與角色 skin 的映射。
    ///
    /// 狀態來源：CharacterState 型態 flag、糾纏層數與撕裂 BUFF
    /// 映射來源：依型態序號在 SkeletonData 的 skin 列表中順序取得（default 不計）
    ///
    /// 觸發：型態變更走 SetForm，內建派發 Refresh，已綁定的 graphic 即時換裝。
    /// </summary>
    public static class CharacterFormSkin
    {
        /// <summary>
        /// Any other target string is treated as the enemy side: its form flags come from
        /// CharacterEnemyStatus, its buffs from PlayerKeepBuffReleaseID, and it can get the monster
        /// skin.
        /// </summary>
        private const string UserTarget = "1p";
        private const string DefaultSkinName = "default";
        private const string MonsterAccount = "Monster";
        private const string FakerAccount = "Faker";

        // 堅固狀態：固定為型態 2（不隨 BUFF 層數）
        private const int HardenBuffID = 945401;
        // 糾纏狀態：層數達門檻時切換 Skin 2 / Skin 3
        private const int EntangleBuffID = 945301;
        /// <summary>
        /// Thresholds compare against the summed count from GetEntangleStack: a total of 4 to 7
        /// gives skin 2, and 8 or more gives skin 3; e.g. recorded stacks 3 and 2 on two entries
        /// sum to 5, giving skin 2.
        /// </summary>
        private const int EntangleSkin2Stack = 4;
        private const int EntangleSkin3Stack = 8;

        /// <summary>
        /// 型態 flag 組（型態 1–3）
        /// </summary>
        public const CharacterState FormMask = CharacterState.Type_01 | CharacterState.Type_02 | CharacterState.Type_03;

        /// <summary>
        /// 撕裂狀態：任一命中即觸發 Skin 2。
        /// </summary>
        private static readonly HashSet<int> TearBuffIDs = new()
        {
            945201,
            945204,
            945206,
        };
        /// <summary>
        /// 糾纏層數追蹤（target → releaseID → 目前層數）。
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, int>> _layerStacks = new();

        /// <summary>
        /// 依 BUFF 映射型態：堅固固定為型態 2，其餘依 ACTION 欄位；未知時回 None。
        /// </summary>
        public static CharacterState ParseForm(BuffClass buff)
        {
            // The harden check comes first, so a harden buff yields Type_02 whatever its ACTION; a
            // None result passed to SetForm clears all form bits.
            if (buff.BUFF_ID == HardenBuffID)
                return CharacterState.Type_02;

            switch (buff.ACTION)
            {
                case "型態1": return CharacterState.Type_01;
                case "型態2": return CharacterState.Type_02;
                case "型態3": return CharacterState.Type_03;
                default: return CharacterState.None;
            }
        }

        /// <summary>
        /// 是否為換裝用狀態：糾纏 / 撕裂
        /// </summary>
        public static bool IsLayerSkinBuff(BuffClass buff)
        {
            return buff != null && (buff.BUFF_ID == EntangleBuffID || TearBuffIDs.Contains(buff.BUFF_ID));
        }

        /// <summary>
        /// 寫入糾纏層數；回 true 表示層數實際變化需刷新
        /// </summary>
        public static bool UpdateLayerStack(string target, BuffClass buff, int releaseID, int stack)
        {
            // Only entangle buffs with a non-empty target are tracked, and the per-target
            // dictionary is created on first use.
            if (buff == null || buff.BUFF_ID != EntangleBuffID || string.IsNullOrEmpty(target)) return false;
            if (!_layerStacks.TryGetValue(target, out var dict))
            {
                dict = new Dictionary<int, int>();
                _layerStacks[target] = dict;
            }
            // An unchanged count returns false so the caller can skip a refresh; this method never
            // calls Refresh itself.
            if (dict.TryGetValue(releaseID, out int prev) && prev == stack) return false;
            dict[releaseID] = stack;
            return true;
        }
        /// <summary>
        /// 移除該 releaseID 的糾纏層數。
        /// </summary>
        public static void RemoveLayerStack(string target, int releaseID)
        {
            // An unknown target or releaseID is a no-op, and the inner dictionary is kept even
            // when it empties.
            if (_layerStacks.TryGetValue(target, out var dict))
                dict.Remove(releaseID);
        }
        public static void ClearLayerStacks()
        {
            // Clears counts for every target; entangle entries still held in the kept-buff
            // dictionaries then count as one stack each.
            _layerStacks.Clear();
        }

        /// <summary>
        /// 角色受擊動畫（堅固時 behit02，否則 behit01）
        /// </summary>
        public static string GetHitAnimation(string target)
        {
            return IsHardened(target) ? $"{target}_behit02" : $"{target}_behit01";
        }

        /// <summary>
        /// 註冊常駐 graphic（avatar 等）；登記後隨型態 Refresh 自動換裝
        /// </summary>
        public static void Bind(SkeletonGraphic graphic, string target)
        {
            // A graphic with no data asset is never registered, so later Refresh calls do not
            // reach it.
            if (graphic == null || graphic.skeletonDataAsset == null) return;
            // Binding the same graphic again replaces its target, and the skin is applied at once
            // instead of waiting for the next Refresh.
            _bindings[graphic] = target;
            Apply(graphic, target);
        }

        /// <summary>
        /// 依目前型態刷新該 target 所有存活 graphic
        /// </summary>
        public static void Refresh(string target)
        {
            _buffer.Clear();
            // Keys are copied to the scratch list because removing from _bindings while
            // enumerating it would throw.
            _buffer.AddRange(_bindings.Keys);
            foreach (SkeletonGraphic graphic in _buffer)
            {
                // Destroyed graphics compare equal to null under Unity's object equality and are
                // dropped from the bindings here.
                if (graphic == null) _bindings.Remove(graphic);
                else if (_bindings[graphic] == target) Apply(graphic, target);
            }
        }

        private static readonly Dictionary<SkeletonGraphic, string> _bindings = new();
        private static readonly List<SkeletonGraphic> _buffer = new();

        /// <summary>
        /// 設目標 skin，並同步已載入的 skeleton
        /// </summary>
        private static void Apply(SkeletonGraphic graphic, string target)
        {
            var data = graphic.skeletonDataAsset != null ? graphic.skeletonDataAsset.GetSkeletonData(true) : null;
            if (data == null) return;
            string skinName = ResolveSkinName(data, target);
            // initialSkinName is set first so that a skeleton built later starts in this skin even
            // when there is no live one to update.
            graphic.initialSkinName = skinName;
            // 同步 live skeleton 才能即時換裝
            var skeleton = graphic.Skeleton;
            // Only a live skeleton built from the same data is changed; a null current skin counts
            // as "default", so an unchanged name skips the reset.
            if (skeleton == null || skeleton.Data != data) return;
            if ((skeleton.Skin != null ? skeleton.Skin.Name : DefaultSkinName) == skinName) return;
            skeleton.SetSkin(skinName);
            // Returns slots to the setup pose so attachments from the previous skin are replaced
            // by the new skin's.
            skeleton.SetSlotsToSetupPose();
            SpineReuse.RequestApplyBeforeMesh(graphic);
        }

        /// <summary>
        /// 依型態組序解析 skin 名稱（default 不算形態；找不到回退 default）
        /// 非 1p 且為怪物時，優先使用 MonsterSkin。
        /// </summary>
        private static string ResolveSkinName(SkeletonData data, string target)
        {
            // The monster skin wins only for the enemy side, when the account check passes and the
            // name is non-empty, not "default" and present in the data.
            string monster = target != UserTarget && IsMonster() ? Singleton<GameData>.Inst.MonsterSkin() : null;
            if (!string.IsNullOrEmpty(monster) && monster != DefaultSkinName && data.FindSkin(monster) != null)
                return monster;
            // A form index of 0 is raised to 1, so with no form the first non-default skin is
            // picked; e.g. with skins default, A, B an index of 2 gives B, and 3 falls through to
            // "default".
            int index = System.Math.Max(GetFormIndex(target), 1);
            int count = 0;
            foreach (Skin skin in data.Skins)
            {
                if (skin == data.DefaultSkin) continue;
                if (++count == index) return skin.Name;
            }
            return DefaultSkinName;
        }

        /// <summary>
        /// 目前型態序號（0 = default；糾纏層數達門檻回 Skin 3 / Skin 2；撕裂回 Skin 2）
        /// </summary>
        private static int GetFormIndex(string target)
        {
            // Checks run in priority order: an entangle total of 8 or more beats 4 or more, which
            // beats a tear buff, which beats form flags ranked 3 over 2 over 1.
            if (GetEntangleStack(target) >= EntangleSkin3Stack) return 3;
            if (GetEntangleStack(target) >= EntangleSkin2Stack) return 2;
            if (HasTear(target)) return 2;
            bool isUser = target == UserTarget;
            bool t3 = isUser ? Singleton<CharacterUserStatus>.Inst.HasState(CharacterState.Type_03) : Singleton<CharacterEnemyStatus>.Inst.HasState(CharacterState.Type_03);
            bool t2 = isUser ? Singleton<CharacterUserStatus>.Inst.HasState(CharacterState.Type_02) : Singleton<CharacterEnemyStatus>.Inst.HasState(CharacterState.Type_02);
            bool t1 = isUser ? Singleton<CharacterUserStatus>.Inst.HasState(CharacterState.Type_01) : Singleton<CharacterEnemyStatus>.Inst.HasState(CharacterState.Type_01);
            return t3 ? 3 : t2 ? 2 : t1 ? 1 : 0;
        }

        /// <summary>
        /// 是否處於堅固狀態
        /// </summary>
        private static bool IsHardened(string target)
        {
            var dict = target == UserTarget ? Singleton<GameData>.Inst.UserKeepBuffReleaseID
                                            : Singleton<GameData>.Inst.PlayerKeepBuffReleaseID;
            foreach (var item in dict.Values)
                if (item.BUFF_ID == HardenBuffID) return true;
            return false;
        }

        /// <summary>
        /// 糾纏層數總合：加總每個託管 entry 的目前層數（無層數快照時計 1）。
        /// </summary>
        private static int GetEntangleStack(string target)
        {
            var dict = target == UserTarget ? Singleton<GameData>.Inst.UserKeepBuffReleaseID
                                            : Singleton<GameData>.Inst.PlayerKeepBuffReleaseID;
            _layerStacks.TryGetValue(target, out var stacks);
            int total = 0;
            foreach (var item in dict)
            {
                if (item.Value.BUFF_ID != EntangleBuffID) continue;
                int stack = 0;
                // 每個 entry 至少計 1 層
                if (stacks != null) stacks.TryGetValue(item.Key, out stack);
                // Unrecorded entries and recorded counts of 0 both count as 1; e.g. two entangle
                // entries, one recorded at 3 and one unrecorded, total 4.
                total += System.Math.Max(stack, 1);
            }
            return total;
        }

        /// <summary>
        /// 撕裂：任一受託管 BUFF 命中即回 true（保持 Skin 2）
        /// </summary>
        private static bool HasTear(string target)
        {
            var dict = target == UserTarget ? Singleton<GameData>.Inst.UserKeepBuffReleaseID
                                            : Singleton<GameData>.Inst.PlayerKeepBuffReleaseID;
            foreach (var item in dict.Values)
                if (TearBuffIDs.Contains(item.BUFF_ID)) return true;
            return false;
        }

        /// <summary>
        /// 怪物身份判定：敵方帳號為 Monster 或 Faker
        /// </summary>
        private static bool IsMonster()
        {
            // A missing EnemyPlayerData gives a null account, which counts as not a monster.
            string account = Singleton<GameData>.Inst.EnemyPlayerData?.Account;
            return account == MonsterAccount || account == FakerAccount;
        }
    }
}
