namespace Utility.Event
{
    /// <summary>
    /// Parameter values shared by event triggers.
    /// </summary>
    public interface IEventParameter
    {
        /// <summary>No text parameter: the empty string.</summary>
        const string Empty = "";
    }
}
