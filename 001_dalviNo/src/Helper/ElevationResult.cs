namespace dalviNo.Helper
{
    /// <summary>
    /// Whether the running user can get administrator rights for the app (see
    /// Privilegs.CanElevateToAdmin).
    /// </summary>
    public enum ElevationResult
    {
        /// <summary>The process already runs with administrator rights.</summary>
        AlreadyElevated,
        /// <summary>The user is an administrator running with a filtered token; a restart with
        /// "runas" gets the full token after the UAC consent prompt.</summary>
        CanElevate,
        /// <summary>The user is no administrator; UAC asks for an administrator's credentials.</summary>
        CanElevateWithCredentials,
        /// <summary>Elevation is not possible (or was not allowed to ask for credentials).</summary>
        NotPossible
    }
}
