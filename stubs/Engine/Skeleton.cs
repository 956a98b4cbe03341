// Stand-in skeleton: type declarations of the engine the plug-in uses (members live in the other files).
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class GameObject : Object { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class MeshFilter : Component { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class CapsuleCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public partial class Rigidbody : Component { }
    public partial class Joint : Component { }
    public partial class CharacterJoint : Joint { }
    public partial class ConfigurableJoint : Joint { }
    public partial class FixedJoint : Joint { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Mesh : Object { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Light : Behaviour { }
    public partial class ParticleSystem : Component { }
    public partial class Animator : Behaviour { }
    public partial class RuntimeAnimatorController : Object { }
    public partial class AssetBundle : Object { }
    public partial class LODGroup : Component { }
    public partial class ScriptableObject : Object { }
    public partial class Camera : Behaviour { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { }
    public partial class AnimationCurve { }
    public partial class Gradient { }
    public partial class MaterialPropertyBlock { }
    public partial class Coroutine { }
    public partial class YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { }
    public partial class WaitForEndOfFrame : YieldInstruction { }
    public partial class WaitForFixedUpdate : YieldInstruction { }
    public partial class SerializeField : System.Attribute { }
    public partial class RequireComponent : System.Attribute { }
    public static partial class Mathf { }
    public static partial class Time { }
    public static partial class Random { }
    public static partial class Debug { }
    public static partial class Physics { }
    public static partial class JsonUtility { }
    public static partial class Application { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Vector2Int { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Bounds { }
    public partial struct Rect { }
    public partial struct RaycastHit { }
    public partial struct BoneWeight { }
    public partial struct Keyframe { }
    public partial struct GradientColorKey { }
    public partial struct GradientAlphaKey { }
    public partial struct LayerMask { }
    public partial struct Ray { }
    /// <summary>
    /// Declared with no values here, unlike Unity's enum of None, Interpolate and Extrapolate.
    /// Enums cannot be partial, so no other file can add them.
    /// </summary>
    public enum RigidbodyInterpolation { }
    /// <summary>
    /// Also declared with no values, unlike Unity's Random, Loop, PingPong and BurstSpread.
    /// </summary>
    public enum ParticleSystemShapeMultiModeValue { }
    public partial class Font : Object { }
}
namespace UnityEngine.Rendering
{
}
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.MonoBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class RawImage : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Selectable : UnityEngine.MonoBehaviour { }
    public partial class Button : Selectable { }
    public partial class VertexHelper { }
    public partial class Shadow : UnityEngine.MonoBehaviour { }
    public partial class ContentSizeFitter : UnityEngine.MonoBehaviour { }
}
namespace UnityEngine.EventSystems
{
    public partial class PointerEventData { }
    public partial interface IPointerEnterHandler { }
    public partial interface IPointerExitHandler { }
}
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.Object { }
}
namespace UnityEngine.Playables
{
    public partial struct PlayableGraph { }
}
namespace UnityEngine.Animations
{
    public partial struct AnimationScriptPlayable { }
    public partial struct AnimationPlayableOutput { }
    public partial struct AnimationStream { }
    public partial struct TransformStreamHandle { }
}
namespace UnityEngine.Experimental.Animations
{
    public partial interface IAnimationJob { }
}
namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public partial struct Burst { }
        public partial struct EmissionModule { }
        public partial struct EmitParams { }
        public partial struct LightsModule { }
        public partial struct MainModule { }
        public partial struct MinMaxCurve { }
        public partial struct MinMaxGradient { }
        public partial struct Particle { }
        public partial struct ShapeModule { }
    }
}
