/*
 * Overall outcome of a patch run: updated, failed, or nothing to do.
 */
namespace Patcher.Manager
{
    public enum PatchResult
    {
        UpdateSucceeded, UpdateFailed, NoUpdateNeeded
    }
}
