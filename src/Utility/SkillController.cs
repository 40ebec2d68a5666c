namespace Utility
{
    /// <summary>
    /// Controller of a skill performance object (Customization_skill); CustomizationActor talks to
    /// it through the CustomizationControllerBase hooks.
    /// </summary>
    public class SkillController : CustomizationControllerBase
    {
    }
}
