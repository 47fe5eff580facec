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
        public GameWorldSkeletonRig virtualHeptaRig;

        /// <summary>The stock switch: commits the avatar at once through SwapAvatar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SwitchAvatar(Avatar newAvatar)
        {
            if (!newAvatar) return false;
            SwapAvatar(newAvatar);
            return true;
        }

        /// <summary>Queues the avatar on deck and marks the rig dirty, then wears it: activated, on
        /// the rig and on the physics rig. The rig stays dirty with the avatar on deck until the
        /// host's next step settles it (a test clears _avatarDirty and _avatarOnDeck).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapAvatar(Avatar newAvatar)
        {
            _avatarOnDeck = newAvatar;
            _avatarDirty = true;
            avatar = newAvatar;
            newAvatar.gameObject.SetActive(true);
            if (physicsRig) physicsRig.SetAvatar(newAvatar);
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
        public StepState stepState;
        public RigManager manager;
        public Avatar avatar;
        public Hand leftHand, rightHand;
        public PhysTorso torso;
        public PhysGrounder physG;
        public Rigidbody rbFeet, rbKnee;
        public ConfigurableJoint _feetKneeJoint, _kneePelJoint, kneePelvisJoint;
        public bool ungroundedThisFrame;
        public Vector3 grounderNormal = Vector3.up;
        public float footSupported;
        public Servo _kneePelServo;
        public Il2CppSystem.Collections.Generic.HashSet<Rigidbody> selfRbs = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAvatar(Avatar newAvatar) { avatar = newAvatar; CalibrateJoints(newAvatar); }

        /// <summary>Calibrates the legs to the avatar's lower strength and mass: the feet body's
        /// inertia is 0.35 per unit of strength on each axis, the feet joint's slerp force 1000 times
        /// that, and the knee-pelvis servo's vertical force 100 per kilogram of massTotal.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalibrateJoints(Avatar calibrated)
        {
            if (!calibrated) return;
            var inertia = 0.35f * calibrated._strengthLower;
            if (rbFeet) rbFeet.inertiaTensor = new Vector3(inertia, inertia, inertia);
            if (_feetKneeJoint) _feetKneeJoint.slerpDrive = _feetKneeJoint.slerpDrive with { maximumForce = inertia * 1000f };
            if (_kneePelServo)
                _kneePelServo.SetYDriveBase(_kneePelServo.yDriveBase.positionSpring, _kneePelServo.yDriveBase.positionDamper, calibrated.massTotal * 100f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchStepState(StepState state) { }
    }

    public class ControllerRig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_head;
        public BaseController leftController, rightController;
    }

    /// <summary>A hand controller; the host sets the state of its primary interaction button.</summary>
    public class BaseController : MonoBehaviour
    {
        public ControllerRig contRig;
        public bool PrimaryInteractionButton { get; set; }
        public bool GetPrimaryInteractionButton() { return PrimaryInteractionButton; }
    }

    public class GameWorldSkeletonRig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_chest;
    }

    public class RemapRig : MonoBehaviour
    {
        public RigManager manager;
        public bool jumpEnabled = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump() { }
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbHead, rbPelvis;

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

    public class Grip : MonoBehaviour
    {
        public InteractableHost Host;
    }

    /// <summary>A grabbable object's host: the hands that hold it.</summary>
    public class InteractableHost : MonoBehaviour
    {
        public readonly List<Hand> Hands = new();
        public int HandCount() { return Hands.Count; }
        public Hand GetHand(int index) { return Hands[index]; }
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public PhysHand physHand;
        public ConfigurableJoint joint;
        public Grip AttachedReceiver;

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
            return c != null && Strike.Hit(this, c.collider, c.rigidbody, AttackType.Blunt, impulse);
        }
    }

    public class Health : MonoBehaviour
    {
        public enum HealthMode { Mortal, Invincible }
        public HealthMode healthMode;
        public RigManager _rigManager;
        public bool alive = true;
        public bool deathIsImminent;
        public float max_Health = 100f;
        public float curr_Health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part) { TAKEDAMAGE(attack.damage); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TAKEDAMAGE(float damage)
        {
            if (healthMode != HealthMode.Mortal) return;
            curr_Health -= damage;
            if (curr_Health <= 0f) alive = false;
        }
    }

    /// <summary>The local player's health.</summary>
    public class Player_Health : Health
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part) { base.OnReceivedDamage(attack, part); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TAKEDAMAGE(float damage) { base.TAKEDAMAGE(damage); }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Chest }
        public BodyPart bodyPart;
        public Health health;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (health && attack != null) health.OnReceivedDamage(attack, bodyPart);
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

    /// <summary>A breakable prop: attacks lower its health, and it breaks at zero health or
    /// after its required hit count.</summary>
    public class ObjectDestructible : MonoBehaviour
    {
        public Rigidbody _rb;
        public ImpactSFX _impactSfx;
        public bool damageFromAttack = true, damageFromImpact, _isDead, _bloodied;
        public float attackMod = 1f, modTypeDamage = 1f, modCrit = 1f, maxHealth = 100f, _health = 100f;
        public AttackType attackType;
        public Il2CppReferenceArray<Collider> colCrit = new(0);
        public UnityEngine.Events.UnityEvent OnDestruct = new();
        public int reqHitCount = 1, _hits;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            if (!damageFromAttack || _isDead || attack == null) return;
            var damage = attack.damage * attackMod * ((attackType & attack.attackType) != 0 ? modTypeDamage : 1f);
            var crit = colCrit.Contains(attack.collider);
            TakeDamage(attack.normal, crit ? damage * modCrit : damage, crit, attack.attackType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(Vector3 normal, float damage, bool crit, AttackType attackType)
        {
            if (_isDead) return;
            _health -= damage;
            _hits++;
            if (_health <= 0f || _hits >= reqHitCount) DestroyNoDebris();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyNoDebris()
        {
            _isDead = true;
            OnDestruct?.Invoke();
            gameObject.SetActive(false);
        }
    }

    /// <summary>A held object's impact effect: a collision attacks what it struck, with the attack
    /// type the scene sets (Blunt when unset).</summary>
    public class ImpactSFX : MonoBehaviour
    {
        public InteractableHost _host;
        public Il2CppReferenceArray<Collider> altImpactColliders = new(0);
        public bool bluntAttack = true;
        public AttackType attackType = AttackType.Blunt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ImpactSound(Collision c)
        {
            if (bluntAttack && c != null) Strike.Hit(this, c.collider, c.rigidbody, attackType, c.relativeVelocity.magnitude, _host);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack) { }
    }

    /// <summary>A blade's stab points and slash edges: a collision stabs what it struck, and the
    /// physics step slashes what lies on a blade joint.</summary>
    public class StabSlash : MonoBehaviour
    {
        public class StabJoint : Il2CppSystem.Object { public Collider collider; }
        public class StabPoint : Il2CppSystem.Object { public Il2CppReferenceArray<StabJoint> stabJoints = new(0); }
        public class SlashBlade : Il2CppSystem.Object { public Il2CppReferenceArray<StabJoint> bladeJoints = new(0); }

        public InteractableHost _host;
        public Il2CppReferenceArray<StabPoint> stabPoints = new(0);
        public Il2CppReferenceArray<SlashBlade> slashBlades = new(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCollision(Collision c, bool isEnter)
        {
            if (isEnter && c != null) Strike.Hit(this, c.collider, c.rigidbody, AttackType.Stab, c.relativeVelocity.magnitude, _host);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            foreach (var joint in stabPoints.SelectMany(point => point.stabJoints).Concat(slashBlades.SelectMany(blade => blade.bladeJoints)))
                if (joint.collider) Strike.Hit(this, joint.collider, joint.collider.attachedRigidbody, AttackType.Swipe, 1f, _host);
        }
    }

    /// <summary>The stock damage a hit deals to what it struck: a player's receiver, an NPC's
    /// muscle or a breakable prop. A held object's attack carries the proxy of the rig whose hand
    /// holds it.</summary>
    internal static class Strike
    {
        public static bool Hit(Component source, Collider target, Rigidbody body, AttackType type, float damage,
            InteractableHost host = null)
        {
            if (!target) return false;
            Component holder = host && host.HandCount() > 0 && host.GetHand(0) ? host.GetHand(0) : source;
            var attack = new Attack
            {
                damage = damage, collider = target, attackType = type, direction = source.transform.forward,
                origin = source.transform.position, proxy = holder.GetComponentInParent<TriggerRefProxy>(),
            };
            var receiver = target.GetComponentInParent<PlayerDamageReceiver>();
            if (receiver) { receiver.ReceiveAttack(attack); return true; }
            var broadcaster = body ? body.GetComponent<MuscleCollisionBroadcaster>() : null;
            var nav = broadcaster && broadcaster.puppetMaster ? broadcaster.puppetMaster.GetComponentInParent<BehaviourBaseNav>() : null;
            if (nav && nav.health != null) { nav.health.TakeDamage(broadcaster.muscleIndex, attack); return true; }
            var prop = target.GetComponentInParent<ObjectDestructible>();
            if (prop) { prop.ReceiveAttack(attack); return true; }
            return false;
        }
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
    [Flags]
    public enum AttackType { None = 0, Blunt = 1, Stab = 2, Swipe = 4, Smack = 8 }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppSystem.Object
    {
        public string ID;
    }

    public class AvatarCrate : UnityEngine.Object
    {
        public Barcode Barcode;
        public string Title;
    }

    public class SpawnableCrate : UnityEngine.Object
    {
        public Barcode Barcode;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
        public bool IsDespawned, IsGhosting, IsHibernating;
        public Il2CppReferenceArray<MarrowBody> Bodies = new(0);
        public MarrowBody AnchorBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { Validate(); }

        public void Validate() { }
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
