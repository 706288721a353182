/*
 * Outcome of one file request: downloaded, already current, or failed.
 */
namespace Patcher.Client
{
    public enum FileRequestResult
    {
        Updated, NoUpdateNeeded, Error
    }
}
