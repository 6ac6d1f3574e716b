using System.Text.Json.Serialization;

namespace Launcher.Boot
{
    [JsonSerializable(typeof(LauncherLatest))]
    internal sealed partial class BootJson : JsonSerializerContext
    {
    }
}
