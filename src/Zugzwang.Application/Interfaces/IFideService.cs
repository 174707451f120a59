/*
 * Contract for finding FIDE player records either by a name search or by a FIDE id.
 */
using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

public interface IFideService
{
    Task<List<FidePlayerDto>> SearchByNameAsync(string query, CancellationToken ct = default);
    Task<FidePlayerDto?> GetByFideIdAsync(string fideId, CancellationToken ct = default);
}
