// Stand-in for BoneLib: the local player's rig, which the host sets when the player spawns (the
// example and tests set it here), the level load and unload hooks the host raises (the example
// and tests raise them here), and BoneMenu's pages with their toggle and button elements, which
// the player presses through Invoke.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
    }

    public struct LevelInfo { }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static void LevelLoaded(LevelInfo level) { OnLevelLoaded?.Invoke(level); }
        public static void LevelUnloaded() { OnLevelUnloaded?.Invoke(); }
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>A menu page; BoneLib creates the Root page when its menu starts.</summary>
    public class Page
    {
        public Page(string name, Color color) { Name = name; Color = color; }
        public static Page Root { get; set; }
        public string Name { get; }
        public Color Color { get; }
        public List<Page> Pages { get; } = new();
        public List<Element> Elements { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            Pages.Add(page);
            return page;
        }

        public void RemovePage(Page page) { Pages.Remove(page); }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, startValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }

    public abstract class Element
    {
        protected Element(string name) { ElementName = name; }
        public string ElementName { get; }
        /// <summary>The tooltip shows only in the menu's display.</summary>
        public void SetTooltip(string tooltip) { }
        /// <summary>The player presses the element.</summary>
        public abstract void Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;
        public BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; this.callback = callback; }
        /// <summary>Setting the value does not run the callback; a press does.</summary>
        public bool Value { get; set; }
        public override void Invoke() { Value = !Value; callback?.Invoke(Value); }
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;
        public FunctionElement(string name, Action callback) : base(name) { this.callback = callback; }
        public override void Invoke() { callback?.Invoke(); }
    }
}
