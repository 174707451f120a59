namespace Zugzwang.Domain.Enums;

public enum AgeCategorySystem
{
    None = 0,
}
