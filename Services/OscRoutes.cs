/*
 * Builds OSC addresses for ChilloutVR and Resonite, rejecting input that would split or
 * pattern-match an address.
 */
namespace FakeDilation.Services;
public static class OscRoutes
{
    public static string ChilloutVrPath(string parameter)
    {
        // For example, "Dilation" gives /avatar/parameters/Dilation, while "a/b" throws.
        if (string.IsNullOrWhiteSpace(parameter) || parameter.IndexOfAny(['/', ' ', '*', '?', '[', ']', '{', '}']) >= 0)
            throw new ArgumentException("ChilloutVR parameter name is invalid.");
        return $"/avatar/parameters/{parameter}";
    }

    public static string ResonitePath(string basePath, string parameter)
    {
        // " /FakeDilation/ " becomes /FakeDilation, and a bare "/" trims to empty and throws. The
        // parameter itself is appended unchecked.
        var normalized = (basePath ?? "").Trim().TrimEnd('/');
        if (!normalized.StartsWith('/') || normalized.Any(c => char.IsWhiteSpace(c) || "#*,?[]{}".Contains(c)))
            throw new ArgumentException("Resonite OSC base path must start with / and contain no spaces or OSC pattern characters.");
        return normalized + "/" + parameter;
    }
}
