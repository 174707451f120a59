namespace Zugzwang.Domain.Enums;

/// <summary>Système d'appariement (le suisse FIDE est le système hollandais).</summary>
public enum PairingSystemType
{
    Dutch = 0,
}
