/*
 * Binds by reflection to a Fusion networking assembly handed in at runtime and decides whether a
 * given PuppetMaster NPC is a network entity that the local player owns and may act on. The outer
 * entry point rebinds only when a different assembly reference arrives, and keeps either the bound
 * API or a failure message. FusionApi resolves every type, member, cache object and enum value
 * once in its constructor, and any missing one throws. Its TryGetOwnedNpc then runs a chain of
 * checks, setting the reason before each one, so a false return carries the text of the check that
 * failed.
 */
using System.Reflection;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Pool;

namespace KratosPunchCompanion;

internal static class KratosFusionNpcPunch
{
    /// <summary>
    /// Compared by reference. It starts null, so a first call with a null assembly skips binding
    /// and reports the default text below.
    /// </summary>
    private static Assembly? cachedAssembly;
    private static FusionApi? api;
    private static string bindingFailure = "Fusion NPC API has not been bound";

    internal static bool TryGetOwnedNpc(Assembly? assembly, PuppetMaster? puppet, out object? entity) =>
        TryGetOwnedNpc(assembly, puppet, out entity, out _);

    internal static bool TryGetOwnedNpc(Assembly? assembly, PuppetMaster? puppet, out object? entity, out string reason)
    {
        entity = null;
        // Binding happens once per distinct assembly reference. Repeat calls reuse the result,
        // whether it succeeded or failed.
        if (!ReferenceEquals(cachedAssembly, assembly))
        {
            cachedAssembly = assembly;
            // Cleared before rebinding so a failed bind never leaves the previous assembly's API
            // in use.
            api = null;
            // A null assembly reaching here throws a NullReferenceException inside the
            // constructor, which is caught and recorded like any other binding error.
            try { api = new FusionApi(assembly!); }
            catch (Exception e) { bindingFailure = "Fusion NPC API binding failed: " + e.GetType().Name; }
        }
        // After a successful bind this older text is replaced by the API's own reason.
        reason = bindingFailure;
        return api is not null && api.TryGetOwnedNpc(puppet, out entity, out reason);
    }

    private sealed class FusionApi
    {
        private readonly Func<bool> isLevelNetworked, isLoading, interactionDisabled;
        private readonly PropertyInfo activeGamemode;
        private readonly Type puppetExtenderType, playerExtenderType, propExtenderType;
        private readonly object puppetCache, pooleeCache;
        private readonly MethodInfo getPuppet, getPoolee;
        private readonly PropertyInfo isRegistered, isQueued, isDestroyed, isOwner, source;
        private readonly object playerSource, sceneSource;
        private readonly MethodInfo getExtender;
        private readonly PropertyInfo puppetComponent, propMarrowEntity;

        public FusionApi(Assembly assembly)
        {
            // With throwOnError set to true, a missing type throws and aborts the whole binding.
            static Type FusionType(string name, Assembly assembly) => assembly.GetType("LabFusion." + name, true)!;
            // The static bool getters are turned into delegates so each per-call check avoids
            // reflection Invoke. CreateDelegate throws if a signature differs.
            isLevelNetworked = StaticBool(Property(FusionType("Scene.NetworkSceneManager", assembly), "IsLevelNetworked").GetMethod!);
            isLoading = StaticBool(Method(FusionType("Scene.FusionSceneManager", assembly), "IsLoading", Type.EmptyTypes));
            interactionDisabled = StaticBool(Property(FusionType("Player.LocalControls", assembly), "DisableInteraction").GetMethod!);
            activeGamemode = Property(FusionType("SDK.Gamemodes.GamemodeManager", assembly), "ActiveGamemode");

            var entityType = FusionType("Entities.NetworkEntity", assembly);
            puppetExtenderType = FusionType("Marrow.Extenders.PuppetMasterExtender", assembly);
            playerExtenderType = FusionType("Entities.NetworkPlayer", assembly);
            propExtenderType = FusionType("Entities.NetworkProp", assembly);
            // Each extender must expose a public static non-null Cache field. Get is then looked
            // up on the cache's runtime type.
            puppetCache = Cache(puppetExtenderType); pooleeCache = Cache(FusionType("Marrow.Extenders.PooleeExtender", assembly));
            getPuppet = Method(puppetCache.GetType(), "Get", new[] { typeof(PuppetMaster) });
            getPoolee = Method(pooleeCache.GetType(), "Get", new[] { typeof(Poolee) });
            isRegistered = Property(entityType, "IsRegistered");
            isQueued = Property(entityType, "IsQueued");
            isDestroyed = Property(entityType, "IsDestroyed");
            isOwner = Property(entityType, "IsOwner");
            source = Property(entityType, "Source");
            // Enum.Parse throws if either name is absent. The boxed values are later compared with
            // object.Equals.
            playerSource = Enum.Parse(source.PropertyType, "Player");
            sceneSource = Enum.Parse(source.PropertyType, "Scene");
            getExtender = Method(entityType, "GetExtender", new[] { typeof(Type) });
            puppetComponent = Property(puppetExtenderType, "Component");
            propMarrowEntity = Property(propExtenderType, "MarrowEntity");
        }

        internal bool TryGetOwnedNpc(PuppetMaster? puppet, out object? entity, out string reason)
        {
            entity = null; reason = "Fusion level is loading or not networked";
            if (!isLevelNetworked() || isLoading()) return false;
            reason = "Fusion interactions are disabled";
            if (interactionDisabled()) return false;
            reason = "Fusion NPC boost requires sandbox with no active game mode";
            // Any non-null active game mode rejects the NPC.
            if (activeGamemode.GetValue(null) is not null) return false;

            var networkEntity = getPuppet.Invoke(puppetCache, new object?[] { puppet });
            reason = "NPC network entity is missing, queued, or unavailable";
            // Pattern tests like "is not true" also treat null or non-bool property values as
            // failure.
            if (networkEntity is null || isRegistered.GetValue(networkEntity) is not true ||
                isQueued.GetValue(networkEntity) is not false || isDestroyed.GetValue(networkEntity) is not false) return false;
            reason = "NPC is owned by another Fusion player";
            if (isOwner.GetValue(networkEntity) is not true) return false;
            reason = "NPC was not spawned as a tracked player or scene prop";
            var source = this.source.GetValue(networkEntity);
            if (!object.Equals(source, playerSource) && !object.Equals(source, sceneSource)) return false;
            reason = "Target network entity is a player";
            // A player extender on the entity disqualifies it, even if its source checks passed.
            if (getExtender.Invoke(networkEntity, new object?[] { playerExtenderType }) is not null) return false;

            var puppetEntity = getExtender.Invoke(networkEntity, new object?[] { puppetExtenderType });
            var prop = getExtender.Invoke(networkEntity, new object?[] { propExtenderType });
            reason = "NPC puppet and network prop do not match";
            // The puppet extender must point back to this exact PuppetMaster, and the prop's
            // MarrowEntity must pass Unity's bool check for a live object.
            if (puppetEntity is null ||
                puppetComponent.GetValue(puppetEntity) is not PuppetMaster networkPuppet || networkPuppet != puppet ||
                prop is null ||
                propMarrowEntity.GetValue(prop) is not MarrowEntity marrow || !marrow) return false;
            var poolee = marrow.GetComponentInParent<Poolee>();
            reason = "NPC pool and network entity do not match";
            // The != operator here compares object references, so the pool cache must return this
            // same entity instance.
            if (!poolee || getPoolee.Invoke(pooleeCache, new object?[] { poolee }) != networkEntity) return false;
            entity = networkEntity; reason = "Fusion-owned NPC verified";
            return true;
        }

        private static Func<bool> StaticBool(MethodInfo method) => method.CreateDelegate<Func<bool>>();
        /// <summary>
        /// These helpers throw Missing* exceptions instead of returning null, so one absent member
        /// fails the whole constructor.
        /// </summary>
        private static object Cache(Type extender) => extender.GetField("Cache", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ??
            throw new MissingFieldException(extender.FullName, "Cache");
        private static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        private static MethodInfo Method(Type type, string name, Type[] parameters) => type.GetMethod(name, parameters) ?? throw new MissingMethodException(type.FullName, name);
    }
}
