// Stand-in for the game's Il2CppSLZ.Marrow namespaces: the player rig, hands, grounder and
// joints, player health, NPC puppets and their health, attacks, crates and marrow entities. The
// methods the mod patches are real, non-inlined methods whose bodies do the plainest stock work:
// the punch damages what it struck, TakeDamage lowers HP, Kill kills.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public static readonly ComponentCache<RigManager> Cache = new();
        public Avatar avatar;
        public Avatar _avatarOnDeck;
        public bool _avatarDirty;
        public AvatarCrate AvatarCrate;
        public Health health;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public RemapRig remapHeptaRig;

        /// <summary>Queues the avatar; the swap commits through SwapAvatar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SwitchAvatar(Avatar newAvatar)
        {
            if (!newAvatar) return false;
            _avatarOnDeck = newAvatar;
            _avatarDirty = true;
            SwapAvatar(newAvatar);
            return true;
        }

        /// <summary>Wears the avatar on the physics rig and ends the pending swap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapAvatar(Avatar newAvatar)
        {
            avatar = newAvatar;
            if (physicsRig) physicsRig.SetAvatar(newAvatar);
            _avatarOnDeck = null;
            _avatarDirty = false;
        }
    }

    /// <summary>Finds the component of a type on a root object.</summary>
    public class ComponentCache<T> where T : Component
    {
        public T Get(GameObject root) { return root ? root.GetComponent<T>() : null; }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public enum StepState { Standing, Forward }
        public RigManager manager;
        public Avatar avatar;
        public Hand leftHand, rightHand;
        public PhysTorso torso;
        public PhysGrounder physG;
        public Rigidbody rbFeet, rbKnee;
        public ConfigurableJoint _feetKneeJoint, kneePelvisJoint;
        public Servo _kneePelServo;
        public Il2CppSystem.Collections.Generic.HashSet<Rigidbody> selfRbs = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAvatar(Avatar newAvatar) { avatar = newAvatar; CalibrateJoints(newAvatar); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalibrateJoints(Avatar calibrated) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchStepState(StepState state) { }
    }

    public class ControllerRig : MonoBehaviour { }

    public class RemapRig : MonoBehaviour
    {
        public RigManager manager;
        public bool jumpEnabled = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump() { }
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbHead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTorsoMass(float mass) { }
    }

    /// <summary>The rig's ground sensor; the stand-in records each high-fall clip it plays.</summary>
    public class PhysGrounder : MonoBehaviour
    {
        public PhysicsRig physRig;
        public bool isGrounded = true;
        public float highFallVolumeMult = 1f;
        public readonly List<float> PlayedHighFallVolumes = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HighFallClipSpawn(float volume, float pitch) { PlayedHighFallVolumes.Add(volume); }

        /// <summary>Landing: an airborne grounder that touches ground plays its high-fall clip.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCollision(Collision collision, bool isEnter)
        {
            if (!isEnter || isGrounded) return;
            isGrounded = true;
            HighFallClipSpawn(highFallVolumeMult, 1f);
        }
    }

    public class Servo : MonoBehaviour
    {
        public ConfigurableJoint joint;
        public JointDrive yDriveBase;

        public void SetYDriveBase(float spring, float damper, float maxForce)
        {
            yDriveBase = new JointDrive { positionSpring = spring, positionDamper = damper, maximumForce = maxForce };
        }
    }

    public class Grip : MonoBehaviour { }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public PhysHand physHand;
        public ConfigurableJoint joint;
        public UnityEngine.Object AttachedReceiver;

        public bool HasAttachedObject() { return joint && joint.connectedBody; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachObject() { DetachJoint(false, null); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachJoint(bool isForced, Grip grip)
        {
            if (joint) joint.connectedBody = null;
            AttachedReceiver = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJointBreak(float breakForce) { DetachJoint(true, null); }
    }

    public class PhysHand : MonoBehaviour
    {
        public Hand hand;
        public PhysicsRig physBody;
        public Rigidbody rbHand;
        public Collider handCol, fingersCol;
    }

    public class CollisionCollector : MonoBehaviour
    {
        public class RelevantCollision
        {
            public Collider collider, colliderSelf;
            public Rigidbody rigidbody;
        }
    }

    /// <summary>The fist's impact effect; its punch deals blunt damage to whatever it struck.</summary>
    public class HandSFX : MonoBehaviour
    {
        public PhysHand _physHand;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PunchAttack(CollisionCollector.RelevantCollision c, float impulse, float relativeVelocity)
        {
            if (c == null || !c.collider) return false;
            var attack = new Attack
            {
                damage = impulse, collider = c.collider, attackType = AttackType.Blunt,
                direction = Vector3.forward, origin = transform.position,
                proxy = GetComponentInParent<RigManager>() is { } rig ? rig.GetComponent<TriggerRefProxy>() : null,
            };
            var receiver = c.collider.GetComponentInParent<PlayerDamageReceiver>();
            if (receiver) { receiver.ReceiveAttack(attack); return true; }
            var broadcaster = c.rigidbody ? c.rigidbody.GetComponent<MuscleCollisionBroadcaster>() : null;
            var nav = broadcaster && broadcaster.puppetMaster ? broadcaster.puppetMaster.GetComponentInParent<BehaviourBaseNav>() : null;
            if (!nav || nav.health == null) return false;
            nav.health.TakeDamage(broadcaster.muscleIndex, attack);
            return true;
        }
    }

    public class Health : MonoBehaviour
    {
        public RigManager _rigManager;
        public bool alive = true;
        public bool deathIsImminent;
        public float max_Health = 100f;
        public float curr_Health = 100f;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Health health;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (!health || attack == null) return;
            health.curr_Health -= attack.damage;
            if (health.curr_Health <= 0f) health.alive = false;
        }
    }

    /// <summary>An NPC's health; cur_hp is the normalised main HP.</summary>
    public class SubBehaviourHealth : Il2CppSystem.Object
    {
        public Il2CppSystem.Object behaviour;
        public float cur_hp = 1f, maxHitPoints = 1f, bluntMult = 1f;
        public Il2CppReferenceArray<Muscle> muscles = new(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float TakeDamage(int m, Attack attack)
        {
            var damage = attack.attackType == AttackType.Blunt ? attack.damage * bluntMult : attack.damage;
            cur_hp -= damage / maxHitPoints;
            return damage;
        }
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public SubBehaviourHealth health;
    }

    public class MuscleCollisionBroadcaster : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public int muscleIndex;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead }
        public State state = State.Alive;
        public bool isAlive = true, isDead, isKilling, hasBeenDespawned;
        public Il2CppReferenceArray<Muscle> muscles = new(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill()
        {
            state = State.Dead;
            isAlive = false;
            isDead = true;
        }
    }

    public class Muscle : Il2CppSystem.Object
    {
        public MarrowBody marrowBody;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack : Il2CppSystem.Object
    {
        public float damage;
        public Vector3 normal, origin, direction;
        public bool backFacing;
        public int OrderInPool;
        public Collider collider;
        public AttackType attackType;
        public TriggerRefProxy proxy;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Blunt }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppSystem.Object
    {
        public string ID;
    }

    public class AvatarCrate : Il2CppSystem.Object
    {
        public Barcode Barcode;
        public string Title;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
        public bool IsDespawned, IsGhosting, IsHibernating;
        public Il2CppReferenceArray<MarrowBody> Bodies = new(0);
        public MarrowBody AnchorBody;
    }

    public class MarrowBody : MonoBehaviour
    {
        public MarrowEntity Entity;
        public Rigidbody _rigidbody;
        public Il2CppSystem.Collections.Generic.List<MarrowJoint> _inJoints = new(), _outJoints = new();

        public bool TryGetRigidbody(ref Rigidbody body)
        {
            body = _rigidbody;
            return body;
        }
    }

    public class MarrowJoint : MonoBehaviour
    {
        public MarrowBody BodyA, BodyB;
        public ConfigurableJoint _configurableJoint;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
    }

    public class TriggerRefProxy : MonoBehaviour
    {
        public enum TriggerType { Player, Npc }
        public TriggerType triggerType;
        public Rigidbody targetHead;
        public GameObject root => transform.root.gameObject;
    }
}
