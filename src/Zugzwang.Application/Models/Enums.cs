namespace Zugzwang.Application.Models;

/// <summary>
/// Pending registration lifecycle.
/// </summary>
public enum PendingRegistrationStatus
{
    /// <summary>Submitted but email not yet verified.</summary>
    PendingEmail = 0,

    /// <summary>Email verified, awaiting organizer manual acceptance.</summary>
    Confirmed = 1,

    /// <summary>Organizer has accepted and converted to a real Registration.</summary>
    Imported = 2,

    /// <summary>Organizer has rejected the application.</summary>
    Rejected = 3
}

/// <summary>
/// Expired and TooManyAttempts are kept apart from Invalid so callers can react to each
/// differently.
/// </summary>
public enum VerificationResult
{
    Success,
    NotFound,
    Expired,
    Invalid,
    TooManyAttempts
}

/// <summary>
/// Values are explicit so stored numbers keep their meaning if members are reordered.
/// </summary>
public enum RoleRequestStatus
{
    Pending = 0,
    Approved = 1,
    Denied = 2
}
