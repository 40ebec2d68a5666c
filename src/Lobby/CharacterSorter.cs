/*
 * Orders the lists behind the character scroll view. Sort splits the owned characters into
 * favorites and the rest and sorts each group by the chosen key. It then puts the favorites first,
 * so the sort key never lifts a normal character above a favorite. Locked and unenabled lists are
 * returned as passed in. GetCompleteList appends the locked characters after the owned ones and
 * writes each item's Index, which CharacterItemActor uses to stagger its open animation.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lobby
{
    public static class CharacterSorter
    {
        public static (List<Utility.CharacterClass> owned, List<Utility.CharacterClass> locked, List<Utility.CharacterClass> unenabled)
            Sort(List<Utility.CharacterClass> ownedCharacters, List<Utility.CharacterClass> lockedCharacters,
                List<Utility.CharacterClass> unenabledCharacters,
                CharacterSortType sortType, bool isAscending)
        {
            var favorites = ownedCharacters.Where(c => c.IsFavorites).ToList();
            var normal = ownedCharacters.Where(c => !c.IsFavorites).ToList();
            
            SortList(favorites, sortType, isAscending);
            SortList(normal, sortType, isAscending);
            
            var sortedOwned = new List<Utility.CharacterClass>();
            sortedOwned.AddRange(favorites);
            sortedOwned.AddRange(normal);
            
            // The locked and unenabled lists are not sorted; the same references come back.
            return (sortedOwned, lockedCharacters, unenabledCharacters);
        }
        
        public static List<Utility.CharacterClass> GetCompleteList(List<Utility.CharacterClass> owned, List<Utility.CharacterClass> locked)
        {
            var complete = new List<Utility.CharacterClass>();
            complete.AddRange(owned);
            // A null or empty locked list adds nothing. The owned list itself is expected to be
            // non-null.
            if (locked != null && locked.Count > 0)
            {
                complete.AddRange(locked);
            }
            
            AssignIndices(complete);
            return complete;
        }
        
        private static void SortList(List<Utility.CharacterClass> characters, CharacterSortType sortType, bool isAscending)
        {
            // A sort type not listed here leaves the group in its filtered order.
            switch (sortType)
            {
                case CharacterSortType.Default:
                    SortByCharacterId(characters, isAscending);
                    break;
                case CharacterSortType.Level:
                    SortByLevel(characters, isAscending);
                    break;
                case CharacterSortType.Score:
                    SortByScore(characters, isAscending);
                    break;
            }
        }
        
        private static void SortByCharacterId(List<Utility.CharacterClass> characters, bool isAscending)
        {
            // Here isAscending = true compares b to a, which gives descending ids: 3, 1, 2 becomes
            // 3, 2, 1. List.Sort is not stable, so equal keys have no fixed order.
            if (isAscending)
                characters.Sort((a, b) => b.CHARACTERS_ID.CompareTo(a.CHARACTERS_ID));
            else
                characters.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));
        }
        
        private static void SortByLevel(List<Utility.CharacterClass> characters, bool isAscending)
        {
            if (isAscending)
                characters.Sort((a, b) => b.Level.CompareTo(a.Level));
            else
                characters.Sort((a, b) => a.Level.CompareTo(b.Level));
        }
        
        private static void SortByScore(List<Utility.CharacterClass> characters, bool isAscending)
        {
            if (isAscending)
                characters.Sort((a, b) =>
                {
                    // Equal scores fall back to ascending id in both directions, which gives ties
                    // a fixed order.
                    int compare = b.Score.CompareTo(a.Score);
                    return compare == 0 ? a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID) : compare;
                });
            else
                characters.Sort((a, b) =>
                {
                    int compare = a.Score.CompareTo(b.Score);
                    return compare == 0 ? a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID) : compare;
                });
        }
        
        private static void AssignIndices(List<Utility.CharacterClass> characters)
        {
            // Writes the position into the shared objects, so the indices match the order of the
            // list just built.
            for (int i = 0; i < characters.Count; i++)
            {
                characters[i].Index = i;
            }
        }
    }
}
