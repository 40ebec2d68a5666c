/*
 * Serializable data holders for the character story screen. PlotChapterData describes one
 * chapter's lock, completion, scene, prerequisite and reward fields. StudentStoryArt holds the
 * optional per-character banner, avatar and accent color.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lobby
{
  [Serializable]
  public class PlotChapterData
  {
    public int                    chapterId;
    public bool                   isLock;
    public string                 chapterTitle;
    public string                 lockRequirementLevel;
    public string                 chapterContent;
    public bool                   hasContent;
    public bool                   isDone;
    public List<string>           sceneId;
    public List<int>              storyPrerequisite;
    public string                 storyCondition;
    public List<List<string>>     awards;

    /// <summary>
    /// A chapter counts as a battle only when it lists at least one scene id; a null or empty list
    /// means no battle.
    /// </summary>
    public bool IsBattle => sceneId != null && sceneId.Count > 0;
  }

  [Serializable]
  public class StudentStoryArt
  {
    public string characterSuffix;
    public Sprite banner;
    public Sprite avatar;
    public float  headSpill;
    public Color  accent = Color.white;
  }
}
