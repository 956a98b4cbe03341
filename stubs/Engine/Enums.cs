// Stand-in for the engine's small enums (only the members the plug-in names, plus the defaults the stand-ins use).
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum Space { World, Self }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 2, DontUnloadUnusedAsset = 4, HideAndDontSave = HideInHierarchy | DontSave | DontUnloadUnusedAsset }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotationX = 1, FreezeRotationY = 2, FreezeRotationZ = 4 }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public enum FontStyle { Normal, Italic }
}
