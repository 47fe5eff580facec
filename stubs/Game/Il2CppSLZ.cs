// Stand-in for the game's other Il2CppSLZ namespaces: the avatar (VRMK) and its audio data,
// Il2CppSLZ.Bonelab's NPC types, UI rig and pop-up menu, and the avatar booth's panel and stats chart.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppTMPro;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        private float unscaledHeight = 1.8f;
        public float massTotal = 80f, agility, speed, vitality, intelligence;
        public float _strengthUpper, _strengthLower;
        public float strengthUpper => _strengthUpper;
        public float strengthLower => _strengthLower;
        public AudioVarianceData highFallOntoFeet;

        /// <summary>Height in metres; it follows the avatar's world scale, so a copy scaled by s
        /// stands s times as tall. Setting it gives the height at the current scale.</summary>
        public float height
        {
            get => unscaledHeight * transform.lossyScale.y;
            set => unscaledHeight = value / transform.lossyScale.y;
        }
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

    /// <summary>The player's UI rig; the host sets Instance when the rig spawns.</summary>
    public class UIRig : MonoBehaviour
    {
        public static UIRig Instance { get; set; }
        public PopUpMenuView popUpMenu;
        public UIControllerInput leftUIController, rightUIController;
    }

    /// <summary>The pop-up menu a controller opens; its avatars page holds the avatar panel.</summary>
    public class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsActivated;
        public AvatarsPanelView avatarsPanelView;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate(Transform head, Transform chest, UIControllerInput input, BaseController controller)
        {
            m_IsActivated = true;
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            m_IsActivated = false;
            if (avatarsPanelView) avatarsPanelView.Deactivate();
            gameObject.SetActive(false);
        }

        /// <summary>The avatars button of the menu: opens the avatar panel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _AddAvatarsMenu_b__71_0() { if (avatarsPanelView) avatarsPanelView.Activate(); }
    }

    public class UIControllerInput : MonoBehaviour
    {
        public bool isLeft;
    }

    /// <summary>The body log: the device a player pulls to open the avatar panel.</summary>
    public class PullCordDevice : MonoBehaviour
    {
        public RigManager rm;
        public AvatarsPanelView apv;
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

    /// <summary>The booth's stats chart. Its update loop runs a step while the chart lives; the
    /// stock numbers in its label are the host's (a test writes them).</summary>
    public class SpiderChart : MonoBehaviour
    {
        public Avatar previewAvatar;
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
        public GameObject canvas, statsPage, bodylogLock;
        public Transform previewTransform;
        public AvatarCrate avatarSelection;
        public Avatar previewAvatar;
        public Il2CppSystem.Collections.Generic.Dictionary<Barcode, Avatar> cachedPreviews = new();
        public PullCordDevice bodyLog;
        public bool includeInternalAvatars, includeExternalAvatars, enabledOnStart;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLevelLoad() { }

        public void DisconnectBodyLog(bool clear) { if (bodyLog && bodyLog.apv == this) bodyLog.apv = null; bodyLog = null; }

        /// <summary>Confirms the selected avatar: the panel's rig takes the selected crate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConfirmSelection() { if (rigManager && avatarSelection) rigManager.AvatarCrate = avatarSelection; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectSlot(int slot) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BodyLogSet() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate() { if (canvas) canvas.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate() { if (canvas) canvas.SetActive(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StatsDetailButton(int index) { if (statsPage) statsPage.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectItem(int index) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BackButton() { if (statsPage) statsPage.SetActive(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }
    }
}
