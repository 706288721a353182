/*
 * Callback signature for progress events raised during a patch check.
 */
namespace Patcher.Manager
{
    public delegate void PatchCheckProgressChangedEventHandler(object sender, PatchCheckProgressChangedEventArgs e);
}
