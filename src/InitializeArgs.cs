/// <summary>
/// Arguments handed to IInitializable.Initialize; derived classes add their own fields.
/// </summary>
public class InitializeArgs
{
}
