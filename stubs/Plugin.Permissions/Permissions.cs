// Stand-in for Plugin.Permissions (not served here; a device): the camera permission is Granted,
// or Denied when DRABEFEN_CAMERA is "denied".
using System;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}

namespace Plugin.Permissions
{
    public class BasePermission
    {
    }

    public class CameraPermission : BasePermission
    {
    }

    public class PermissionsImplementation
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission =>
            Task.FromResult(Environment.GetEnvironmentVariable("DRABEFEN_CAMERA") == "denied" ? PermissionStatus.Denied : PermissionStatus.Granted);

        /// <summary>
        /// The library prompts the user here; this stub prompts nobody and only repeats the check.
        /// </summary>
        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission => CheckPermissionStatusAsync<T>();
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }
}
