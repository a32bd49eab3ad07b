/*
 * Stand-in for the Addressables package (UnityEngine.AddressableAssets and its
 * ResourceManagement handle), holding only what the mod calls. The stand-in ships no addressable
 * content, so every load completes at once with no asset.
 */
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>No key is held here, so the result is null, as for an unknown key.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>(default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject WaitForCompletion() => result;
    }
}
