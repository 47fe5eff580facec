// Does MelonLoader's part and no more: loads the built mod, creates the melon its MelonInfo
// names, runs its lifecycle for a few frames and prints its log. The argument picks the platform
// the host reports: Windows (the default) or Android.
using System.Reflection;
using MelonLoader;
using UnityEngine;

Application.platform = args.FirstOrDefault()?.Equals("Android", StringComparison.OrdinalIgnoreCase) == true
    ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "KratosPunchCompanion.dll"));
var info = mod.GetCustomAttribute<MelonInfoAttribute>()
    ?? throw new InvalidOperationException("The mod names no melon.");
Console.WriteLine($"Loading {info.Name} {info.Version} by {info.Author} on {Application.platform}");
var melon = (MelonMod)Activator.CreateInstance(info.SystemType)!;
melon.OnInitializeMelon();
melon.OnLateInitializeMelon();
for (var frame = 1; frame <= 5; frame++)
{
    Time.frameCount = frame;
    Time.time = Time.unscaledTime = Time.realtimeSinceStartup = frame / 60f;
    melon.OnFixedUpdate();
    melon.OnUpdate();
}
melon.OnDeinitializeMelon();
