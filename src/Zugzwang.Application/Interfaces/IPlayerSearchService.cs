/*
 * Contract for searching players by one free-text query, returning a list of UnifiedPlayerDto.
 */
using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

public interface IPlayerSearchService
{
    Task<List<UnifiedPlayerDto>> SearchAsync(string query, CancellationToken ct = default);
}
