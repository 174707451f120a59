namespace Zugzwang.SharedUI.Enums;


/// <summary>
/// Determines how roster players should be sorted within the list.
/// </summary>
public enum PairingSortMode
{
    /// <summary>
    /// Order based on the computed board.
    /// </summary>
    Board,

    /// <summary>
    /// Order alphabetically.
    /// </summary>
    Alpha
}
