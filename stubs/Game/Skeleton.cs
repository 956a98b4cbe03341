// Stand-in skeleton: type declarations of the game the plug-in uses (members live in the other files).
public partial class Character : UnityEngine.MonoBehaviour, IDestructible, Hoverable { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class ItemDrop : UnityEngine.MonoBehaviour, Hoverable, Interactable { }
public partial class Projectile : UnityEngine.MonoBehaviour, IProjectile { }
public partial interface IProjectile { }
public partial interface IDestructible { }
public partial interface Hoverable { }
public partial interface Interactable { }
public partial class HitData { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class Attack { }
public partial class ZNetView : UnityEngine.MonoBehaviour { }
public partial class Ragdoll : UnityEngine.MonoBehaviour { }
public partial class ZNetScene : UnityEngine.MonoBehaviour { }
public partial class EffectList { }
public partial class BaseAI : UnityEngine.MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class AnimalAI : BaseAI { }
public partial class StatusEffect : UnityEngine.ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SE_Burning : StatusEffect { }
public partial class SE_Poison : StatusEffect { }
public partial class SE_Frost : StatusEffect { }
public partial class CharacterAnimEvent : UnityEngine.MonoBehaviour { }
public partial class Game : UnityEngine.MonoBehaviour { }
public partial class ZRoutedRpc { }
public partial class ZPackage { }
public partial class ZNet : UnityEngine.MonoBehaviour { }
public partial class ZRpc { }
public partial class ZNetPeer { }
public partial class VisEquipment : UnityEngine.MonoBehaviour { }
public partial class Destructible : UnityEngine.MonoBehaviour, IDestructible, Hoverable { }
public partial class WearNTear : UnityEngine.MonoBehaviour, IDestructible { }
public partial class TreeLog : UnityEngine.MonoBehaviour, IDestructible { }
public partial class TreeBase : UnityEngine.MonoBehaviour, IDestructible { }
public partial class SpawnAbility : UnityEngine.MonoBehaviour, IProjectile { }
public partial class Skills : UnityEngine.MonoBehaviour { }
public partial class SEMan { }
public partial class ObjectDB : UnityEngine.MonoBehaviour { }
public partial class Localization { }
public partial class Inventory { }
public partial class Piece : UnityEngine.MonoBehaviour { }
public partial class MessageHud : UnityEngine.MonoBehaviour { }
public partial class Chat : UnityEngine.MonoBehaviour { }
public partial class Hud : UnityEngine.MonoBehaviour { }
public partial class Recipe : UnityEngine.ScriptableObject { }
public partial class Tameable : UnityEngine.MonoBehaviour { }
public partial class CharacterDrop : UnityEngine.MonoBehaviour { }
public partial class Terminal : UnityEngine.MonoBehaviour { }
public partial class Console : Terminal { }
namespace Valheim.UI { }
