/*
 * Lists the states an app update check, download and restart can be in.
 */
namespace FenvoLia.App.Platform;

internal enum AppUpdateStateKind
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToRestart,
    Unpackaged,
    Error,
}
