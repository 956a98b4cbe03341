// Stand-in for the bow-animation plug-in: its plug-in class and the bow driver with only the members the class plug-in patches and reads.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace QuickMod.BowString
{
    [BepInPlugin("windstride.bowanimations", "Bow Animations", "1.0.0")]
    public class BowAnimationsPlugin : BaseUnityPlugin
    {
        /// <summary>Every local player gets a bow driver.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.GetComponent<BowDrawDriver>() == null)
                player.gameObject.AddComponent<BowDrawDriver>();
        }
    }

    /// <summary>
    /// Poses the upper body while a bow is held: the pose weight rises to 1, and the head is kept
    /// at the rotation it had against the aim when the follow was captured.
    /// </summary>
    public class BowDrawDriver : MonoBehaviour
    {
        /// <summary>The rig's bones the pose drives, by name; the head is the last.</summary>
        private static readonly string[] BoneNames =
        {
            "Hips", "Spine", "Spine1", "Spine2", "LeftShoulder", "LeftArm", "LeftForeArm",
            "RightShoulder", "RightArm", "RightForeArm", "LeftHand", "RightHand", "Head"
        };

        private Humanoid owner;
        private Transform[] bones;
        private Quaternion[] applied;
        private float aimYaw;
        private float poseWeight;
        private bool headFollowCaptured;
        private Quaternion headRelativeToAim;

        private void Awake()
        {
            owner = GetComponent<Humanoid>();
            bones = new Transform[BoneNames.Length];
            applied = new Quaternion[BoneNames.Length];
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < BoneNames.Length; i++)
                foreach (Transform t in all)
                    if (t.name == BoneNames[i]) { bones[i] = t; break; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
            bool bow = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            poseWeight = Mathf.MoveTowards(poseWeight, bow ? 1f : 0f, Time.deltaTime * 4f);
            aimYaw = owner.GetLookYaw().eulerAngles.y;
            if (poseWeight > 0f) AlignBow();
            else headFollowCaptured = false;
        }

        /// <summary>Captures the head against the aim once, then holds it there while the aim moves.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AlignBow()
        {
            Transform head = bones[bones.Length - 1];
            if (head == null) return;
            Quaternion aim = Quaternion.Euler(0f, aimYaw, 0f);
            if (!headFollowCaptured)
            {
                headRelativeToAim = Quaternion.Inverse(aim) * head.rotation;
                headFollowCaptured = true;
            }
            else head.rotation = aim * headRelativeToAim;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) applied[i] = bones[i].localRotation;
        }
    }
}
