// Stand-in for UnityEngine's physics types: bodies with mass, gravity, inertia and velocity,
// colliders attached to the body above them, joints with their drives and motions, the collision
// record passed to collision callbacks, and raycasts. A collider's shape is the box its transform
// spans: a unit cube scaled by the transform, axis-aligned at its position.
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 velocity { get; set; }

        /// <summary>A velocity change, the one mode the mod uses, adds to the velocity whatever
        /// the mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity += force; }
    }

    /// <summary>
    /// Unity's ForceMode also has Force, Acceleration and Impulse, and Unity applies added forces
    /// during the next physics step. The AddForce here changes velocity at once.
    /// </summary>
    public enum ForceMode { VelocityChange = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Rotation, any box centre or size and a MeshCollider's sharedMesh are ignored here.
        /// Unity's bounds is the world-space box around the collider's actual shape.
        /// </summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
    }

    public class BoxCollider : Collider { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>The nearest enabled collider in the loaded scenes that the ray enters within
        /// maxDistance, on a layer in layerMask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var found = false;
            for (var index = 0; index < SceneManager.sceneCount; index++)
                foreach (var root in SceneManager.GetSceneAt(index).GetRootGameObjects())
                    foreach (var collider in root.GetComponentsInChildren<Collider>(false))
                    {
                        if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0
                            || collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                        if (collider.bounds.Enter(ray, out var distance, out var normal) && distance <= maxDistance
                            && (!found || distance < hitInfo.distance))
                        {
                            hitInfo = new RaycastHit { collider = collider, distance = distance, normal = normal,
                                point = ray.origin + ray.direction * distance };
                            found = true;
                        }
                    }
            return found;
        }
    }

    public class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 relativeVelocity;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public Component connectedArticulationBody { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8 }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public enum RotationDriveMode { XYAndZ, Slerp }
}
