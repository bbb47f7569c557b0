/*
 * Sync on or off for view models; Disabled is 0, so it is the default.
 */
namespace PrisaDex.Sources.ViewModels
{
    public enum SyncState
    {
        Disabled, Enabled
    }
}
