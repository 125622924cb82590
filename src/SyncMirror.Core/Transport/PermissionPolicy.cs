/*
 * Applies a project's default permission strings to a remote transport in two ways: it copies them
 * onto transports that implement IConfigurablePermissions, and it sets file permissions on one
 * path after an upload. Blank or whitespace defaults are skipped in both.
 */
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Transport;

public static class PermissionPolicy
{
    public static void SyncTransportPermissions(IRemoteTransport transport, ProjectProfile project)
    {
        if (transport is IConfigurablePermissions configurable)
        {
            if (!string.IsNullOrWhiteSpace(project.ServerEnvironment.DefaultFilePermissions))
                configurable.FilePermissions = project.ServerEnvironment.DefaultFilePermissions;
            if (!string.IsNullOrWhiteSpace(project.ServerEnvironment.DefaultDirPermissions))
                configurable.DirectoryPermissions = project.ServerEnvironment.DefaultDirPermissions;
        }
    }

    public static async Task ApplyPostUploadAsync(IRemoteTransport transport, ProjectProfile project, string remotePath, CancellationToken ct = default)
    {
        // Windows servers get no permission call here, unlike SyncTransportPermissions, which has
        // no OS check.
        if (project.ServerEnvironment.Os == ServerOsType.Windows) return;

        var perms = project.ServerEnvironment.DefaultFilePermissions;
        if (string.IsNullOrWhiteSpace(perms)) return;

        await transport.SetPermissionsAsync(remotePath, perms, ct).ConfigureAwait(false);
    }
}
