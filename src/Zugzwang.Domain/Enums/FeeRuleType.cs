namespace Zugzwang.Domain.Enums;

/// <summary>Condition d'application d'une règle de droits d'inscription.</summary>
public enum FeeRuleType
{
    Default = 0,
    FideTitleConcerned = 1,
    MaxAge = 2,
    DateRange = 3,
}
