/*
 * Counts the outcomes of one pending-registration import, plus the collected error messages.
 */
using System;
using System.Collections.Generic;

namespace Zugzwang.Application.DTOs;

public record PendingRegistrationImportResult(
    int Imported,
    int SkippedAlreadyImported,
    int SkippedDuplicateRegistration,
    int Errors,
    IReadOnlyList<string> ErrorMessages)
{
    /// <summary>
    /// Returns a new all-zero result on each access, because it is a property rather than a stored
    /// field.
    /// </summary>
    public static PendingRegistrationImportResult Empty => new(0, 0, 0, 0, Array.Empty<string>());

    /// <summary>
    /// Sums the four counters: 3 imported, 1 already imported, 0 duplicates and 2 errors give 6.
    /// </summary>
    public int Total => Imported + SkippedAlreadyImported + SkippedDuplicateRegistration + Errors;
}
