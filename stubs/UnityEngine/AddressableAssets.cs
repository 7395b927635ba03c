// Stand-in for Unity's Addressables: our own plain code written from the plug-in's calls. The keys
// give the game's stand-in content (RoR2.GameContent), built once on the first load.
using System;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base("No asset of type " + type.Name + " under the key '" + key + "'.") { }
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        internal AsyncOperationHandle(T result) { this.result = result; }

        public T WaitForCompletion() => result;
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (key is string name && RoR2.GameContent.TryGet(name, out Object asset) && asset is T found) return new AsyncOperationHandle<T>(found);
            throw new InvalidKeyException(key, typeof(T));
        }
    }
}
