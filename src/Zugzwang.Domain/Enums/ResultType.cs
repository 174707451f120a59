namespace Zugzwang.Domain.Enums;

/// <summary>Nature d'un résultat saisi : partie jouée ou forfait.</summary>
public enum ResultType
{
    Standard = 0,
    Forfeit = 1,
}
