// Stand-in skeleton: type declarations of the modding library the plug-in uses (members live in the other files).
namespace Jotunn
{
    public static partial class Logger { }
}
namespace Jotunn.Managers
{
    public partial class PrefabManager { }
    public partial class PieceManager { }
    public partial class SynchronizationManager { }
    public partial class GUIManager { }
    public partial class CommandManager { }
}
namespace Jotunn.Entities
{
    public partial class CustomPiece { }
    public abstract partial class ConsoleCommand { }
}
namespace Jotunn.Configs
{
    public partial class PieceConfig { }
    public partial class RequirementConfig { }
}
namespace Jotunn.Utils
{
    // The plug-in names this namespace in using lines only; nothing in it is called.
    public static partial class AssetUtils { }
}
namespace Jotunn.Extensions
{
    // The plug-in names this namespace in using lines only; nothing in it is called.
    public static partial class GameObjectExtensions { }
}
namespace Jotunn.GUI
{
    // The plug-in names this namespace in using lines only; this type just keeps the namespace.
    public static class GuiNamespace { }
}
