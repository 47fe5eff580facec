// Stand-in for MelonLoader: the melon base class whose lifecycle the host calls, its logger
// (which writes to the console as the host's log does) and the assembly attributes that name the
// melon and the game.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        private HarmonyLib.Harmony harmony;
        private MelonLogger.Instance logger;

        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttributes(typeof(MelonInfoAttribute), false)
            .OfType<MelonInfoAttribute>().FirstOrDefault();
        public HarmonyLib.Harmony HarmonyInstance => harmony ??= new HarmonyLib.Harmony(GetType().Assembly.FullName);
        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string message) { Console.WriteLine($"[{name}] {message}"); }
            public void Error(string message) { Console.WriteLine($"[{name}] [ERROR] {message}"); }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here. MelonLoader's attribute keeps them as Developer and
        /// Name and uses them to match the running game.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }
}
