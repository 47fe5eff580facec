// Stand-in for the game's other Il2CppSLZ namespaces: the avatar (VRMK) and its audio data,
// Bonelab's NPC types and the avatar booth's panel and stats chart.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height = 1.8f, massTotal = 80f, agility, speed, vitality, intelligence;
        public float _strengthUpper, _strengthLower;
        public float strengthUpper => _strengthUpper;
        public float strengthLower => _strengthLower;
        public AudioVarianceData highFallOntoFeet;
    }
}

namespace Il2CppSLZ.VRMK.AI
{
    // The mod imports this namespace and names no type in it.
    internal static class NamespaceAnchor { }
}

namespace Il2CppSLZ.Data
{
    public class AudioVarianceData : UnityEngine.Object { }
}

namespace Il2CppSLZ.Bonelab
{
    public class Enemy_Health : MonoBehaviour
    {
        public bool invulnerable;
    }

    /// <summary>An NPC that leaps onto a player's face.</summary>
    public class BehaviourCrablet : MonoBehaviour
    {
        public Rigidbody attachedHead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AttachToFace(Rigidbody head, TriggerRefProxy proxy, bool isPlayer, bool fromJump)
        {
            attachedHead = head;
            return true;
        }
    }

    /// <summary>The booth's stats chart; each step of its update loop repaints the label.</summary>
    public class SpiderChart : MonoBehaviour
    {
        public TextMeshProUGUI statText { get; set; }

        public class _UpdateLoop_d__41 : Il2CppSystem.Object
        {
            public SpiderChart __4__this;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext() { return __4__this; }
        }
    }
}

namespace Il2CppSLZ.UI
{
    using Il2CppSLZ.Bonelab;

    /// <summary>The avatar booth's panel.</summary>
    public class AvatarsPanelView : MonoBehaviour
    {
        public bool isBodyMall;
        public RigManager rigManager;
        public SpiderChart spiderChart;
        public GameObject canvas, statsPage;
        public AvatarCrate avatarSelection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() { if (canvas) canvas.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() { if (canvas) canvas.SetActive(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StatsDetailButton(int index) { if (statsPage) statsPage.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectItem(int index) { }
    }
}
