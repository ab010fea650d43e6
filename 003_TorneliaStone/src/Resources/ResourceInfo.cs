/*
 * Wraps one loaded asset bundle or texture with a count of pending requests and a deferred unload.
 * Setting the count resets the unload countdown. TryUnload, called repeatedly, releases the
 * resource only after it sees no pending requests on three consecutive calls.
 */
using UnityEngine;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.Resources
{
    /// <summary>
    /// Internal class.
    /// Owns AssetBundle instance together with information, how it should be treated.
    /// Contains resource reference counter and removes it from memory when that counter reaches 0.
    /// </summary>
    public class ResourceInfo
    {
        public readonly int GraphicsID;
        public readonly AssetBundle Bundle;
        public readonly Texture2D Texture;

        public int WaitingToLoadCount
        {
            get { return _counter; }
            // Any change to the count, up or down, cancels a deferred unload in progress, so the
            // countdown starts over.
            set { _counter = value; _unloadDelay = 0; }
        }

        public bool IsLoaded
        {
            // Unity's overloaded null check also treats destroyed objects as null.
            get { return Bundle != null || Texture != null; }
        }
        
        public bool IsUnloaded { get; private set; }

        /// <summary>
        /// Starts at 1 to count the request that created the resource.
        /// </summary>
        private int _counter = 1; // request new resource 
        private const int INITIAL_UNLOAD_DELAY = 2;
        private int _unloadDelay;

        private ResourceInfo(int graphicsID)
        {
            GraphicsID = graphicsID;
        }

        public ResourceInfo(int graphicsID, AssetBundle bundle) : this(graphicsID)
        {
            Bundle = bundle;
            if (Bundle == null)
            {
                Log.Warning($"creating resource with null data", graphicsID);
            }
        }

        public ResourceInfo(int graphicsID, Texture2D texture) : this(graphicsID)
        {
            Texture = texture;
            if (Texture == null)
            {
                Log.Warning($"creating resource with null data", graphicsID);
            }
        }

        internal bool UnloadImmediate()
        {
            if (!IsLoaded || IsUnloaded)
                return false;
            
            // Zeroing the count also clears the unload delay through the setter.
            WaitingToLoadCount = 0;

            if (Bundle != null)
            {
                // Unload(false) frees the bundle but leaves assets already loaded from it alive.
                Bundle.Unload(false);
                IsUnloaded = true;
                return true;
            }

            // A texture is only marked unloaded and is not destroyed here.
            if (Texture != null)
            {
                IsUnloaded = true;
                return true;
            }

            return false;
        }   

        internal bool TryUnload()
        {
            if (!IsLoaded)
                return false;

            // An already unloaded resource reports success here, while UnloadImmediate returns
            // false for the same state.
            if (IsUnloaded)
                return true;

            if (WaitingToLoadCount > 0) // something is waiting for this resource
                return false; 

            if (_unloadDelay == 0) // start deferred unloading
            {
                _unloadDelay = INITIAL_UNLOAD_DELAY;
                return false;
            }

            // Trace with no pending requests: the first call sets the delay to 2, the second
            // decrements it to 1, and the third reaches 0 and unloads.
            if (--_unloadDelay > 0) // continue deferred unloading
                return false;
            
            // finally unload
            return UnloadImmediate();
        }
    }
}
