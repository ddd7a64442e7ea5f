/*
 * Contract for administrative calls covering users, roles, permissions, the audit log and backups.
 * Every method is asynchronous and takes an optional CancellationToken. Create and update calls
 * return the resulting DTO, and updates address the record by its Guid. Audit entries come either
 * as a capped recent list or through a paged query, with a separate call that lists the action
 * names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

public interface IAdminClient
{
    Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default);
    Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default);
    Task<UserDto> UpdateUserAsync(Guid id, UpdateUserRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PermissionDto>> GetPermissionsAsync(CancellationToken ct = default);
    Task<RoleDto> CreateRoleAsync(SaveRoleRequest request, CancellationToken ct = default);
    Task<RoleDto> UpdateRoleAsync(Guid id, SaveRoleRequest request, CancellationToken ct = default);
    /// <summary>
    /// take defaults to 200; QueryAuditAsync is the paged alternative that takes an AuditQuery.
    /// </summary>
    Task<IReadOnlyList<AuditEntryDto>> GetAuditAsync(int take = 200, CancellationToken ct = default);
    Task<PagedResult<AuditEntryDto>> QueryAuditAsync(AuditQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetAuditActionsAsync(CancellationToken ct = default);
    Task<BackupResultDto> RunBackupAsync(CancellationToken ct = default);
    Task<BackupLocationDto> GetBackupLocationAsync(CancellationToken ct = default);
    Task<BackupLocationDto> SaveBackupLocationAsync(SaveBackupLocationRequest request, CancellationToken ct = default);
    Task<FolderListingDto> BrowseBackupFoldersAsync(string? path, CancellationToken ct = default);
    /// <summary>
    /// Returns a FolderListingDto, the same shape the browse call returns.
    /// </summary>
    Task<FolderListingDto> CreateBackupFolderAsync(CreateFolderRequest request, CancellationToken ct = default);
}
