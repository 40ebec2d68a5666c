/// <summary>
/// 能量條類型
/// </summary>
public enum EnergyBarType
{
    /// <summary>
    /// Null is 0, so an unset EnergyBarType is Null. These enums live in the global namespace.
    /// </summary>
    Null,
    HP,
    Shield,
    Power,
}

/// <summary>
/// 技能編輯器類型
/// </summary>
public enum SkillEditorType
{
    TrailEditor,
    DefaultEditor,
    WarEditor,
    // Members its callers also use.
    None,
    SkillEditor
}

/// <summary>
/// UI 標籤類型
/// </summary>
public enum TagType
{
    Block,
    Button,
    ButtonScale,
    PointDownUp,
    LoopScroll,
    ClickDrag,
}
