using System.Text.Json;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using KratosPunchCompanion;
using UnityEngine;
using UnityEngine.SceneManagement;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KratosPunchCompanion.Tests;

/// <summary>
/// One test's world: a fresh scene, the host's platform and clock, the mod as MelonLoader starts
/// it, and its log. Dispose deinitialises the mod and unloads the scene.
/// </summary>
public abstract class ModTest : IDisposable
{
    public const string Lore = "NORLETEC.KratosPowerPlaytest.Avatar.Kratos5LoreAccurate";
    protected readonly KratosPunchMod Mod = new();
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private readonly Scene scene;
    private bool started;

    protected ModTest(RuntimePlatform platform = RuntimePlatform.WindowsPlayer)
    {
        Console.SetOut(log);
        Application.platform = platform;
        Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
        Time.frameCount = 0;
        scene = SceneManager.CreateScene("Test");
    }

    protected string Log => log.ToString();

    /// <summary>Count of log lines that contain the text.</summary>
    protected int Logged(string text) => Log.Split('\n').Count(line => line.Contains(text, StringComparison.Ordinal));

    protected void Start()
    {
        Mod.OnInitializeMelon();
        Mod.OnLateInitializeMelon();
        started = true;
    }

    /// <summary>Advances the host clock by one frame of the given length and runs the frame.</summary>
    protected void Frame(float seconds = 1f / 60f)
    {
        Time.frameCount++;
        Time.time += seconds;
        Time.unscaledTime += seconds;
        Time.realtimeSinceStartup += seconds;
        Mod.OnFixedUpdate();
        Mod.OnUpdate();
    }

    public virtual void Dispose()
    {
        if (started) Mod.OnDeinitializeMelon();
        Console.SetOut(console);
        SceneManager.UnloadScene(scene);
        Player.RigManager = null;
        Application.platform = RuntimePlatform.WindowsPlayer;
    }

    /// <summary>Deinitialises the mod as MelonLoader does at quit; Dispose then leaves it be.</summary>
    protected void Stop()
    {
        Mod.OnDeinitializeMelon();
        started = false;
    }
}

internal static class Build
{
    public static GameObject Object(string name, Transform parent = null, bool active = true)
    {
        var gameObject = new GameObject(name);
        if (parent) gameObject.transform.SetParent(parent, false);
        gameObject.SetActive(active);
        return gameObject;
    }

    public static T Component<T>(string name, Transform parent = null) where T : Component
    {
        return Object(name, parent).AddComponent<T>();
    }

    /// <summary>A path of objects under root, created where missing; returns the last.</summary>
    public static Transform Path(Transform root, string path)
    {
        foreach (var part in path.Split('/'))
            root = root.Find(part) ?? Object(part, root).transform;
        return root;
    }

    /// <summary>A record is the name of the single child under Variables/name.</summary>
    public static void Record(Transform island, string name, string value)
    {
        var group = Path(island, "Variables/" + name);
        while (group.childCount > 0) UnityEngine.Object.Destroy(group.GetChild(0).gameObject);
        Object(value, group);
    }

    public static void Flag(Transform island, string name, bool active)
    {
        Path(island, "State/" + name).gameObject.SetActive(active);
    }

    public static string Reference(UnityEngine.Object target) =>
        JsonSerializer.Serialize(new { instanceID = target.GetInstanceID() });
}

/// <summary>
/// The local player's rig as the game builds it: the rig manager with health and crate, the worn
/// avatar with its release marker, the physics rig with two empty fists, and one owned, ready
/// CleanupIsland profile under the controller rig.
/// </summary>
internal sealed class PlayerRig
{
    public readonly RigManager Rig;
    public readonly Avatar Avatar;
    public readonly PhysicsRig Physics;
    public readonly Transform Island;
    public readonly HandSFX RightFist;
    public readonly Collider RightHandCollider;

    public PlayerRig(string barcode = ModTest.Lore, string level = "5", bool local = true)
    {
        Rig = Build.Component<RigManager>("[RigManager (Blank)]");
        var root = Rig.transform;
        Rig.health = root.gameObject.AddComponent<Health>();
        Rig.health._rigManager = Rig;
        Rig.AvatarCrate = new AvatarCrate { Barcode = new Barcode { ID = barcode } };
        Avatar = Build.Component<Avatar>("Kratos", root);
        Build.Object("KratosNativeRelease", Avatar.transform);
        Rig.avatar = Avatar;

        Physics = Build.Component<PhysicsRig>("PhysicsRig", root);
        Physics.manager = Rig;
        Physics.avatar = Avatar;
        Rig.physicsRig = Physics;
        Physics.leftHand = Hand("Hand (left)").hand;
        var right = Hand("Hand (right)");
        Physics.rightHand = right.hand;
        RightFist = right.hand.gameObject.AddComponent<HandSFX>();
        RightFist._physHand = right;
        RightHandCollider = right.handCol;

        Rig.controllerRig = Build.Component<ControllerRig>("ControllerRig", root);
        Island = AddIsland(level);
        if (local) Player.RigManager = Rig;
    }

    private PhysHand Hand(string name)
    {
        var body = Build.Component<Rigidbody>(name, Physics.transform);
        var physHand = body.gameObject.AddComponent<PhysHand>();
        physHand.physBody = Physics;
        physHand.rbHand = body;
        physHand.hand = body.gameObject.AddComponent<Hand>();
        physHand.hand.manager = Rig;
        physHand.hand.physHand = physHand;
        physHand.handCol = Build.Component<Collider>("HandCollider", body.transform);
        physHand.fingersCol = Build.Component<Collider>("FingersCollider", body.transform);
        return physHand;
    }

    /// <summary>A CleanupIsland owned by this avatar and physics rig, with every flag ready.</summary>
    public Transform AddIsland(string level)
    {
        var island = Build.Object("CleanupIsland", Rig.controllerRig.transform).transform;
        Build.Record(island, "SelfRef", Build.Reference(Avatar));
        Build.Record(island, "RetainedPhysicsRef",
            JsonSerializer.Serialize(new { m_FileID = Physics.GetInstanceID(), m_PathID = 0 }));
        Build.Record(island, "SelectedLevel", level);
        foreach (var flag in new[] { "OwnerValid", "Ready", "SessionActive", "SessionValid" })
            Build.Flag(island, flag, true);
        foreach (var flag in new[] { "Busy", "DeathPending", "InternalHeightTransition" })
            Build.Flag(island, flag, false);
        return island;
    }

    /// <summary>The stock punch of the empty right fist on a collider.</summary>
    public bool Punch(Collider target, float damage)
    {
        return RightFist.PunchAttack(new CollisionCollector.RelevantCollision
        {
            colliderSelf = RightHandCollider, collider = target, rigidbody = target.attachedRigidbody,
        }, damage, 3f);
    }
}

/// <summary>A living NPC: a puppet whose nav behaviour holds its health, and one limb.</summary>
internal sealed class Npc
{
    public readonly PuppetMaster Puppet;
    public readonly SubBehaviourHealth Health;
    public readonly Rigidbody Limb;
    public readonly Collider LimbCollider;

    public Npc(string name = "Ford")
    {
        Puppet = Build.Component<PuppetMaster>(name);
        var nav = Puppet.gameObject.AddComponent<BehaviourBaseNav>();
        Health = new SubBehaviourHealth { behaviour = nav, muscles = new Muscle[] { new() } };
        nav.puppetMaster = Puppet;
        nav.health = Health;
        Limb = Build.Component<Rigidbody>("Limb", Puppet.transform);
        LimbCollider = Build.Component<Collider>("LimbCollider", Limb.transform);
        var broadcaster = Limb.gameObject.AddComponent<MuscleCollisionBroadcaster>();
        broadcaster.puppetMaster = Puppet;
        broadcaster.muscleIndex = 0;
    }
}
