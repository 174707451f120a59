/*
 * Contract for committing pending changes through one SaveChangesAsync call, which returns an int.
 */
namespace Zugzwang.Application.Interfaces;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
