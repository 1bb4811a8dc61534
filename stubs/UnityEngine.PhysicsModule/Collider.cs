/*
 * Stand-in for the Unity engine's physics module, which can't be had here: only a collider's
 * world box, centred on its transform.
 */
namespace UnityEngine
{
    public class Collider : Component
    {
        public Vector3 size = new Vector3(1, 1, 1);
        public Bounds bounds { get { return new Bounds(transform.position, size); } }
    }
}
