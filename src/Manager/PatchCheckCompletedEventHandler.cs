/*
 * Callback signature for the event raised when a patch check finishes.
 */
namespace Patcher.Manager
{
    public delegate void PatchCheckCompletedEventHandler(object sender, PatchCheckCompletedEventArgs e);
}
