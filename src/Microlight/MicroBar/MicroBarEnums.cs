/*
 * Defines the option sets for MicroBar bar animations: axes, effects, execution mode, transform
 * properties, update triggers and value modes. No member sets an explicit value, so reordering
 * members changes their numbers.
 */
namespace Microlight.MicroBar
{
    public enum AnimAxis
    {
        Uniform,
        XY,
        X,
        Y,
    }

    public enum AnimEffect
    {
        Color,
        Fade,
        Fill,
        Move,
        Rotate,
        Scale,
        Punch,
        Shake,
        AnchorMove,
    }

    public enum AnimExecution
    {
        Sequence,
        Parallel,
        Wait,
    }

    public enum TransformProperties
    {
        Position,
        Rotation,
        Scale,
        AnchorPosition,
    }

    public enum UpdateAnim
    {
        Damage,
        Heal,
        CriticalDamage,
        CriticalHeal,
        Armor,
        DOT,
        HOT,
        MaxHP,
        Revive,
        Death,
        Custom,
    }

    public enum ValueMode
    {
        Absolute,
        Additive,
        Multiplicative,
        StartingValue,
        DefaultValue,
    }
}
