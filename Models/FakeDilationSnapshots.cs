/*
 * Immutable values passed to the UI: a pickable capture source, and the latest OSCQuery connection
 * state.
 */
namespace FakeDilation.Models;

public sealed record CaptureSource(nint Handle, string Name, CaptureSourceKind Kind)
{
    public override string ToString() => Name;
}
public sealed record OscQuerySnapshot(
    bool Connected,
    string AvatarId,
    string AvatarName,
    IReadOnlySet<string> WritableParameters,
    string Status)
{
    /// <summary>
    /// Empty id and name, plus an empty ordinal set, so consumers never see a null set.
    /// </summary>
    public static OscQuerySnapshot Disconnected(string status) =>
        new(false, string.Empty, string.Empty, new HashSet<string>(StringComparer.Ordinal), status);
}
