using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using NLog;

namespace dalviNo.Helper
{
    /// <summary>
    /// Checks the administrator rights the driver installation needs.
    /// </summary>
    public static class Privilegs
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True if the process token holds the Administrators group enabled, i.e. the app runs
        /// elevated (with UAC an administrator's normal token has the group deny-only).
        /// </summary>
        public static bool IsRunningAsAdmin()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Tells from the elevation type of the process token whether a restart with "runas" can
        /// run elevated: a filtered administrator token (UAC split token) can be elevated by
        /// consent, a full token already is. A standard user can only elevate by entering an
        /// administrator's credentials, which counts as possible only if allowCredentialPrompt is
        /// set. Any failure to read the token gives NotPossible.
        /// </summary>
        public static ElevationResult CanElevateToAdmin(bool allowCredentialPrompt)
        {
            string locFunctionName = $"{nameof(Privilegs)}.{nameof(CanElevateToAdmin)}";

            if (IsRunningAsAdmin())
            {
                return ElevationResult.AlreadyElevated;
            }

            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_QUERY, out IntPtr hToken))
            {
                m_logger.Warn($"{locFunctionName}: Failed to open process token ({ExceptionHelper.FormatWin32Error()})");
                return ElevationResult.NotPossible;
            }

            try
            {
                if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TOKEN_INFORMATION_CLASS.TokenElevationType,
                        out NativeMethods.TOKEN_ELEVATION_TYPE elevationType, Marshal.SizeOf(typeof(int)), out _))
                {
                    m_logger.Warn($"{locFunctionName}: Failed to get token elevation type ({ExceptionHelper.FormatWin32Error()})");
                    return ElevationResult.NotPossible;
                }

                switch (elevationType)
                {
                    case NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeFull:
                        return ElevationResult.AlreadyElevated;
                    case NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited:
                        return ElevationResult.CanElevate;
                    default:
                        // No split token: a standard user, or UAC is off
                        return allowCredentialPrompt ? ElevationResult.CanElevateWithCredentials : ElevationResult.NotPossible;
                }
            }
            finally
            {
                NativeMethods.CloseHandle(hToken);
            }
        }
    }
}
