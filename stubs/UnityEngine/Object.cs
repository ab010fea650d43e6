/*
 * Stand-in for the Unity engine's scene objects: just enough of Object, Component, Transform and
 * GameObject for Stone's extensions to run outside the engine. Nothing is rendered.
 */
namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// As in the engine, an object reference tests true while it exists.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject?.transform; }
        }
    }

    public class Transform : Component
    {
        internal Transform(GameObject owner)
        {
            gameObject = owner;
        }
    }

    public class GameObject : Object
    {
        public GameObject()
        {
            transform = new Transform(this);
            activeSelf = true;
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }
}
