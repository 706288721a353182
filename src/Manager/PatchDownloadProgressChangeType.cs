/*
 * Kinds of change a patch download progress event can report.
 */
namespace Patcher.Manager
{
    public enum PatchDownloadProgressChangeType
    {
        FileStarted,
        FileCompleted,
        Update,
        Error
    }
}
