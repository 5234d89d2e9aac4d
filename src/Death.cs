namespace MoonHistory;

/// <summary>One crew member's death and its cause tag.</summary>
public sealed class Death
{
    public string Name;
    public string Tag;
    /// <summary>
    /// Display name made from Tag by Causes.ShortName when the death is recorded.
    /// </summary>
    public string Cause;
}
