// Stand-in for the game's Il2Cpp build of Newtonsoft.Json: hands on to the Newtonsoft.Json package.
using NJ = Newtonsoft.Json;

namespace Il2CppNewtonsoft.Json
{
    public class JsonSerializerSettings : Il2CppSystem.Object
    {
        internal readonly NJ.JsonSerializerSettings Settings = new();
    }

    public static class JsonConvert
    {
        public static string SerializeObject(Il2CppSystem.Object value, JsonSerializerSettings settings) =>
            NJ.JsonConvert.SerializeObject(value, settings?.Settings);

        public static Il2CppSystem.Object DeserializeObject(string json, Il2CppSystem.Type type, JsonSerializerSettings settings) =>
            NJ.JsonConvert.DeserializeObject(json, type.Sys, settings?.Settings) as Il2CppSystem.Object;
    }
}
