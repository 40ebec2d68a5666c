namespace Utility
{
    /// <summary>
    /// Error codes in the server's "e" field.
    /// </summary>
    public enum E_ERROR_CODE
    {
        Success = 0,
        ServerMaintaining = 9001,
    }
}
