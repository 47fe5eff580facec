// Stand-in for UltEvents as the game ships it: events whose persistent calls (a method name on a
// target object, with stored arguments) can be read, edited and invoked by reflection, and whose
// dynamic callbacks run after them; a lifecycle component raises its enable and disable events.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppUltEvents
{
    public class UltEvent : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<PersistentCall> _PersistentCalls { get; set; } = new();
        public Il2CppSystem.Action _DynamicCalls;
        public Il2CppSystem.Action DynamicCalls { get => _DynamicCalls; set => _DynamicCalls = value; }

        public void Invoke()
        {
            foreach (var call in _PersistentCalls?.ToArray() ?? []) call.Invoke();
            _DynamicCalls?.Invoke();
        }

        /// <summary>The copy Instantiate saves: the persistent calls, with targets inside the copied
        /// hierarchy pointing at their copies; dynamic calls are not saved.</summary>
        internal UltEvent CopyFor(IReadOnlyDictionary<UnityEngine.Object, UnityEngine.Object> copies)
        {
            UnityEngine.Object Map(UnityEngine.Object target) => target is not null && copies.TryGetValue(target, out var copy) ? copy : target;
            return new UltEvent
            {
                _PersistentCalls = _PersistentCalls is null ? null : new(_PersistentCalls.Select(call => new PersistentCall
                {
                    Target = Map(call.Target), MethodName = call.MethodName,
                    PersistentArguments = call.PersistentArguments is null ? null : new(call.PersistentArguments
                        .Select(argument => new PersistentArgument { Bool = argument.Bool, String = argument.String }).ToArray()),
                })),
            };
        }
    }

    public class PersistentCall : Il2CppSystem.Object
    {
        public UnityEngine.Object Target;
        public string MethodName;
        public Il2CppReferenceArray<PersistentArgument> PersistentArguments = new(0);

        /// <summary>Calls MethodName on Target with the stored arguments; a call without a live
        /// target does nothing.</summary>
        public object Invoke()
        {
            if (!Target) return null;
            var arguments = PersistentArguments ?? new(0);
            var method = Target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == MethodName && candidate.GetParameters().Length == arguments.Length)
                ?? throw new MissingMethodException(Target.GetType().Name, MethodName);
            var values = method.GetParameters().Select((parameter, index) => arguments[index].ValueFor(parameter.ParameterType));
            return method.Invoke(Target, values.ToArray());
        }
    }

    public class PersistentArgument : Il2CppSystem.Object
    {
        public bool Bool;
        public string String;

        internal object ValueFor(Type type) { return type == typeof(bool) ? Bool : String; }
    }

    public class UltEventHolder : MonoBehaviour
    {
        public UltEvent Event { get; set; } = new();
        public void Invoke() { Event?.Invoke(); }
    }

    /// <summary>Invokes its event after a delay; _Wait is the running wait, null when none.</summary>
    public class DelayedUltEventHolder : MonoBehaviour
    {
        public Il2CppSystem.Object _Wait;
    }

    public class UpdateEvents : MonoBehaviour
    {
        public UltEvent UpdateEvent = new(), LateUpdateEvent = new();
    }

    /// <summary>Raises its enable and disable events as it is enabled and disabled.</summary>
    public class LifeCycleEvents : MonoBehaviour
    {
        public UltEvent _AwakeEvent = new(), _StartEvent = new(), _EnableEvent = new(), _DisableEvent = new(), _DestroyEvent = new();

        private protected override void EnabledChanged() { (enabled ? _EnableEvent : _DisableEvent)?.Invoke(); }
    }
}
