/*
 * Callback signature for progress events raised while patch files download.
 */
namespace Patcher.Manager
{
    public delegate void PatchDownloadProgressChangedEventHandler(object sender, PatchDownloadProgressChangedEventArgs e);
}
