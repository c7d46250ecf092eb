namespace GameManager;

/// <summary>Power options offered to the user.</summary>
internal enum PowerAction
{
    /// <summary>
    /// Only shutdown and restart have confirmation texts in Strings.
    /// </summary>
    LogOff,
    Shutdown,
    Restart,
}
