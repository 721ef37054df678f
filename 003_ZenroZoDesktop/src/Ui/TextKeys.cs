using ZenroZo.Desktop;

namespace ZenroZo.Infrastructure.Services;

/// <summary>"key".T(): the interface words for a key, for the rules kept apart from the screens.</summary>
public static class TextKeys
{
    public static string T(this string key, params (string Key, object? Value)[] values) =>
        Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.Key, v => v.Value));
}
