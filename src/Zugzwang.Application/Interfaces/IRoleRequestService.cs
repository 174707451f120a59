/*
 * Contract for role requests: a user submits a requested role by user id, pending requests are
 * listed, and an admin approves or denies one by request id, passing the admin's user id.
 */
using Zugzwang.Application.Models;

namespace Zugzwang.Application.Interfaces;

public interface IRoleRequestService
{
    Task<bool> HasPendingRequestAsync(string userId, CancellationToken ct = default);
    Task SubmitRequestAsync(string userId, string requestedRole, CancellationToken ct = default);
    Task<List<RoleRequest>> GetPendingRequestsAsync(CancellationToken ct = default);
    Task ApproveRequestAsync(string requestId, string adminUserId, CancellationToken ct = default);
    Task DenyRequestAsync(string requestId, string adminUserId, CancellationToken ct = default);
}
