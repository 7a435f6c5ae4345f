/*
 * Sync is the zero value, so it is a new loader's mode until AsAsync sets Async.
 */
namespace Blaze.Loaders
{
    public enum LoadAssetMode
    {
        Sync,
        Async
    }
}
