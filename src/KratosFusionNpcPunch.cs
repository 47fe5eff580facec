/*
 * Decides, through reflection over a supplied LabFusion assembly, whether a PuppetMaster NPC is a
 * network entity that the local player owns. All types and members are bound once per distinct
 * assembly, in the FusionApi constructor. A missing member throws there, which leaves api null and
 * stores a failure reason. Each check sets reason before it tests, so a false return carries the
 * reason of the first check that failed. On success, the entity comes back as an untyped object.
 */
using System;
using System.Reflection;

namespace KratosPunchCompanion;

internal static class KratosFusionNpcPunch
{
    /// <summary>
    /// Binding is cached by assembly reference. A different assembly triggers a rebind, but the
    /// same assembly is never retried after its binding failed.
    /// </summary>
    private static Assembly? cachedAssembly;
    private static FusionApi? api;
    private static string bindingFailure = "Fusion NPC API has not been bound";

    internal static bool TryGetOwnedNpc(Assembly assembly, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet, out object? entity) =>
        TryGetOwnedNpc(assembly, puppet, out entity, out _);

    internal static bool TryGetOwnedNpc(Assembly assembly, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet, out object? entity, out string reason)
    {
        entity = null;
        if (cachedAssembly != assembly)
        {
            cachedAssembly = assembly;
            api = null;
            try { api = new FusionApi(assembly); }
            catch (Exception exception) { bindingFailure = "Fusion NPC API binding failed: " + exception.GetType().Name; }
        }
        // This preset reason survives only when api is null. Otherwise the api call overwrites it.
        reason = bindingFailure;
        return api != null && api.TryGetOwnedNpc(puppet, out entity, out reason);
    }

    private sealed class FusionApi
    {
        private readonly Func<bool> isLevelNetworked, isLoading, interactionDisabled;
        private readonly PropertyInfo activeGamemode;
        private readonly Type puppetExtenderType, playerExtenderType, propExtenderType;
        private readonly object puppetCache, pooleeCache;
        private readonly MethodInfo getPuppet, getPoolee;
        private readonly PropertyInfo isRegistered, isQueued, isDestroyed, isOwner, source, puppetComponent, propMarrowEntity;
        private readonly object playerSource, sceneSource;
        private readonly MethodInfo getExtender;
        public FusionApi(Assembly assembly)
        {
            // Passing throwOnError true makes a missing type throw, and the constructor lets that
            // exception escape.
            Type Type(string name) => assembly.GetType("LabFusion." + name, true)!;
            // CreateDelegate throws unless the getter is static, takes no parameters and returns
            // bool.
            isLevelNetworked = StaticBool(Property(Type("Scene.NetworkSceneManager"), "IsLevelNetworked").GetMethod!);
            isLoading = StaticBool(Method(Type("Scene.FusionSceneManager"), "IsLoading", Array.Empty<Type>()));
            interactionDisabled = StaticBool(Property(Type("Player.LocalControls"), "DisableInteraction").GetMethod!);
            activeGamemode = Property(Type("SDK.Gamemodes.GamemodeManager"), "ActiveGamemode");
            Type entityType = Type("Entities.NetworkEntity");
            puppetExtenderType = Type("Marrow.Extenders.PuppetMasterExtender");
            playerExtenderType = Type("Entities.NetworkPlayer");
            propExtenderType = Type("Entities.NetworkProp");
            puppetCache = Cache(puppetExtenderType);
            pooleeCache = Cache(Type("Marrow.Extenders.PooleeExtender"));
            // Get is looked up on the runtime type of each Cache object, with the exact parameter
            // type that will be passed.
            getPuppet = Method(puppetCache.GetType(), "Get", new[] { typeof(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster) });
            getPoolee = Method(pooleeCache.GetType(), "Get", new[] { typeof(Il2CppSLZ.Marrow.Pool.Poolee) });
            isRegistered = Property(entityType, "IsRegistered");
            isQueued = Property(entityType, "IsQueued");
            isDestroyed = Property(entityType, "IsDestroyed");
            isOwner = Property(entityType, "IsOwner");
            source = Property(entityType, "Source");
            // Enum.Parse throws if either member name is absent from the Source enum.
            playerSource = Enum.Parse(source.PropertyType, "Player");
            sceneSource = Enum.Parse(source.PropertyType, "Scene");
            getExtender = Method(entityType, "GetExtender", new[] { typeof(Type) });
            puppetComponent = Property(puppetExtenderType, "Component");
            propMarrowEntity = Property(propExtenderType, "MarrowEntity");
        }
        internal bool TryGetOwnedNpc(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet, out object? entity, out string reason)
        {
            entity = null;
            reason = "Fusion level is loading or not networked";
            if (!isLevelNetworked() || isLoading()) return false;
            reason = "Fusion interactions are disabled";
            if (interactionDisabled()) return false;
            reason = "Fusion NPC boost requires sandbox with no active game mode";
            // Any non-null active game mode rejects the NPC.
            if (activeGamemode.GetValue(null) != null) return false;
            object? tracked = getPuppet.Invoke(puppetCache, new object[] { puppet });
            reason = "NPC network entity is missing, queued, or unavailable";
            // The `is not true` and `is not false` patterns also reject null or non-bool values,
            // so an unexpected property type counts as a failure.
            if (tracked is not { } || isRegistered.GetValue(tracked) is not true || isQueued.GetValue(tracked) is not false || isDestroyed.GetValue(tracked) is not false) return false;
            reason = "NPC is owned by another Fusion player";
            if (!(isOwner.GetValue(tracked) is true)) return false;
            reason = "NPC was not spawned as a tracked player or scene prop";
            object value = source.GetValue(tracked)!;
            // Equals compares the boxed enum values, so only entities whose source is Player or
            // Scene pass.
            if (!Equals(value, playerSource) && !Equals(value, sceneSource)) return false;
            reason = "Target network entity is a player";
            // An entity with a NetworkPlayer extender is a player rig, not an NPC.
            if (getExtender.Invoke(tracked, new object?[] { playerExtenderType }) != null) return false;
            object? puppetExtender = getExtender.Invoke(tracked, new object?[] { puppetExtenderType });
            object? prop = getExtender.Invoke(tracked, new object?[] { propExtenderType });
            reason = "NPC puppet and network prop do not match";
            // The links are checked in both directions. The puppet extender must wrap this exact
            // puppet, and the prop's MarrowEntity must exist and not be destroyed.
            if (puppetExtender is not { } || puppetComponent.GetValue(puppetExtender) as Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster != puppet
                || prop is not { } || propMarrowEntity.GetValue(prop) is not Il2CppSLZ.Marrow.Interaction.MarrowEntity marrow || !marrow) return false;
            Il2CppSLZ.Marrow.Pool.Poolee? poolee = marrow.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            reason = "NPC pool and network entity do not match";
            // The reverse lookup from the Poolee found above the MarrowEntity must return the very
            // same entity object, compared by reference.
            if (!poolee || getPoolee.Invoke(pooleeCache, new object[] { poolee }) != tracked) return false;
            entity = tracked;
            reason = "Fusion-owned NPC verified";
            return true;
        }
        private static Func<bool> StaticBool(MethodInfo method) => method.CreateDelegate<Func<bool>>();
        /// <summary>
        /// A Cache field that is missing or null throws, so binding fails.
        /// </summary>
        private static object Cache(Type extender) => extender.GetField("Cache", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) ?? throw new MissingFieldException(extender.FullName, "Cache");
        /// <summary>
        /// Only public members are found, matched by name alone, so an ambiguous overload makes the
        /// call throw.
        /// </summary>
        private static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        private static MethodInfo Method(Type type, string name, Type[] parameters) => type.GetMethod(name, parameters) ?? throw new MissingMethodException(type.FullName, name);
    }
}
