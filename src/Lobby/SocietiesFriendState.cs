/*
 * Recomputes the local relationship flags on club members from the friend, pending-request and
 * blacklist data in the CacheData singleton. Apply walks the member list once and, for each
 * member, calls private lookups that scan the cached lists. Friend and request entries match on
 * PlayerID when both IDs are nonzero, and otherwise on an exact account string; the blacklist
 * matches on account only. A flag is written only when its value differs, and Apply reports
 * whether anything changed. When a cache list is null, the flags tied to it keep their previous
 * values.
 */
using System.Collections.Generic;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 社團本地好友狀態。只依本地快取，不代表對方已接受。
    /// </summary>
    public static class SocietiesFriendState
    {
        /// <summary>
        /// True once the cached friend list exists, even if it is empty; Apply uses this to decide
        /// whether the friend-related flags may be overwritten.
        /// </summary>
        public static bool HasFriendList
        {
            get { return Singleton<CacheData>.Inst?.FriendListInfo?.FriendList != null; }
        }

        public static bool HasBlacklist
        {
            get { return Singleton<CacheData>.Inst?.BlackList != null; }
        }

        public static bool HasApplyingList
        {
            get { return Singleton<CacheData>.Inst?.FriendListInfo?.ApplyingList != null; }
        }

        /// <summary>
        /// Returns false without touching any member for a null or empty list, or when neither the
        /// friend list nor the blacklist is cached.
        /// </summary>
        public static bool Apply(List<SocietiesMemberInfo> members)
        {
            if (members == null || members.Count == 0)
            {
                return false;
            }

            bool hasFriends = HasFriendList;
            bool hasBlacklist = HasBlacklist;
            if (!hasFriends && !hasBlacklist)
            {
                return false;
            }

            List<FriendPlayerInfo> friends = Singleton<CacheData>.Inst?.FriendListInfo?.FriendList;
            List<BlacklistPlayerInfo> blacklist = Singleton<CacheData>.Inst?.BlackList;
            bool changed = false;

            for (int i = 0; i < members.Count; i++)
            {
                SocietiesMemberInfo member = members[i];
                if (member == null)
                {
                    continue;
                }

                // Without a cached friend list, IsFriend, HasIncomingRequest and FriendApplySent
                // all keep their previous values.
                if (hasFriends)
                {
                    bool isFriend = IsFriend(friends, member);
                    if (member.IsFriend != isFriend)
                    {
                        member.IsFriend = isFriend;
                        changed = true;
                    }

                    // A confirmed friend cannot also have a pending request, so both request flags
                    // are forced to false whenever isFriend is true.
                    bool hasIncomingRequest = !isFriend && IsIncomingRequest(member);
                    if (member.HasIncomingRequest != hasIncomingRequest)
                    {
                        member.HasIncomingRequest = hasIncomingRequest;
                        changed = true;
                    }

                    // When ApplyingList is not cached, the member's current FriendApplySent is
                    // kept. For example, a flag that is true on a non-friend stays true, but
                    // becoming a friend clears it.
                    bool sentRequest =
                        !isFriend
                        && (HasApplyingList ? IsOutgoingRequest(member) : member.FriendApplySent);
                    if (member.FriendApplySent != sentRequest)
                    {
                        member.FriendApplySent = sentRequest;
                        changed = true;
                    }
                }

                // The blacklist is checked independently of the friend list, so a member can end
                // up flagged as both friend and blacklisted.
                if (hasBlacklist)
                {
                    bool isBlacklisted = IsBlacklisted(blacklist, member);
                    if (member.IsBlacklisted != isBlacklisted)
                    {
                        member.IsBlacklisted = isBlacklisted;
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Entries marked ToBeConfirmend are skipped, so only confirmed friends count.
        /// </summary>
        private static bool IsFriend(List<FriendPlayerInfo> friends, SocietiesMemberInfo member)
        {
            if (friends == null)
            {
                return false;
            }

            for (int i = 0; i < friends.Count; i++)
            {
                FriendPlayerInfo friend = friends[i];
                if (friend == null || friend.ToBeConfirmend)
                {
                    continue;
                }

                // When both IDs are nonzero, the IDs alone decide, and a mismatch is no match even
                // if the accounts agree. Accounts are compared only when either ID is 0.
                if (friend.PlayerID != 0 && member.PlayerID != 0)
                {
                    if (friend.PlayerID == member.PlayerID)
                    {
                        return true;
                    }
                }
                else if (SameAccount(friend.Account, member.Account))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same matching rule as IsFriend, but over ToBeConfirmendList and without the
        /// confirmation filter.
        /// </summary>
        private static bool IsIncomingRequest(SocietiesMemberInfo member)
        {
            List<FriendPlayerInfo> requests = Singleton<CacheData>.Inst?.FriendListInfo?.ToBeConfirmendList;
            if (requests == null)
            {
                return false;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                FriendPlayerInfo request = requests[i];
                if (request == null)
                {
                    continue;
                }

                if (request.PlayerID != 0 && member.PlayerID != 0)
                {
                    if (request.PlayerID == member.PlayerID)
                    {
                        return true;
                    }
                }
                else if (SameAccount(request.Account, member.Account))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same matching over ApplyingList; Apply calls it only when that list exists.
        /// </summary>
        private static bool IsOutgoingRequest(SocietiesMemberInfo member)
        {
            List<FriendPlayerInfo> requests = Singleton<CacheData>.Inst?.FriendListInfo?.ApplyingList;
            if (requests == null)
            {
                return false;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                FriendPlayerInfo request = requests[i];
                if (request == null)
                {
                    continue;
                }

                if (request.PlayerID != 0 && member.PlayerID != 0)
                {
                    if (request.PlayerID == member.PlayerID)
                    {
                        return true;
                    }
                }
                else if (SameAccount(request.Account, member.Account))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsBlacklisted(
            List<BlacklistPlayerInfo> blacklist,
            SocietiesMemberInfo member)
        {
            // A member with no account can never be blacklisted, because blacklist entries are
            // matched by account alone.
            if (blacklist == null || string.IsNullOrEmpty(member.Account))
            {
                return false;
            }

            for (int i = 0; i < blacklist.Count; i++)
            {
                if (blacklist[i] != null && SameAccount(blacklist[i].Account, member.Account))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null or empty on either side never matches, so two players who both lack an account are
        /// not treated as the same player. The comparison is case-sensitive and ordinal.
        /// </summary>
        private static bool SameAccount(string left, string right)
        {
            return !string.IsNullOrEmpty(left)
                && !string.IsNullOrEmpty(right)
                && string.Equals(left, right, System.StringComparison.Ordinal);
        }
    }
}
