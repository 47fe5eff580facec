// Stand-in for LabFusion.Marrow: the extenders that tie a networked entity to the game's
// components, each kind with a cache that finds the entity from the component, and entity hashing.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Entities;
using UnityEngine;

namespace LabFusion.Marrow.Extenders
{
    /// <summary>The entities tied to components of one kind, found by the component.</summary>
    public sealed class EntityCache<TComponent> where TComponent : Component
    {
        private readonly Dictionary<TComponent, NetworkEntity> entities = new(ReferenceEqualityComparer.Instance);

        public NetworkEntity Get(TComponent component)
        {
            return component is not null && entities.TryGetValue(component, out var entity) ? entity : null;
        }

        internal void Add(TComponent component, NetworkEntity entity) { entities[component] = entity; }
        internal void Clear() { entities.Clear(); }
    }

    /// <summary>Ties an entity to one component and enters the pair in its kind's cache.</summary>
    public abstract class EntityComponentExtender<TComponent> where TComponent : Component
    {
        private protected EntityComponentExtender(NetworkEntity entity, TComponent component, EntityCache<TComponent> cache)
        {
            Component = component;
            entity.Extenders.Add(this);
            cache.Add(component, entity);
        }

        public TComponent Component { get; }
    }

    public sealed class PuppetMasterExtender : EntityComponentExtender<PuppetMaster>
    {
        public static readonly EntityCache<PuppetMaster> Cache = new();
        internal PuppetMasterExtender(NetworkEntity entity, PuppetMaster puppet) : base(entity, puppet, Cache) { }
    }

    public sealed class PooleeExtender : EntityComponentExtender<Poolee>
    {
        public static readonly EntityCache<Poolee> Cache = new();
        internal PooleeExtender(NetworkEntity entity, Poolee poolee) : base(entity, poolee, Cache) { }
    }

    public sealed class ObjectDestructibleExtender : EntityComponentExtender<ObjectDestructible>
    {
        public static readonly EntityCache<ObjectDestructible> Cache = new();
        internal ObjectDestructibleExtender(NetworkEntity entity, ObjectDestructible destructible) : base(entity, destructible, Cache) { }
    }
}

namespace LabFusion.Marrow
{
    public static class MarrowEntityHelper
    {
        /// <summary>Every live entity has a hash that all clients share.</summary>
        public static bool IsHashed(MarrowEntity entity) { return entity; }
    }
}
