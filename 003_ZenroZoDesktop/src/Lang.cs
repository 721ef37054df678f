namespace ZenroZo.Desktop;

/// <summary>The user's language, as read from <see cref="Texts.Hindi"/>.</summary>
public static class Lang
{
    /// <summary>
    /// A read-only view; the language is changed only through Texts.Hindi.
    /// </summary>
    public static bool Hindi => Texts.Hindi;
}
