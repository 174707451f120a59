namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Filter mode for the result entry grid
/// </summary>
public enum ResultEntryFilter
{
    /// <summary>
    /// As the first member, Pending is the zero and default value.
    /// </summary>
    Pending,
    Entered,
    All
}
