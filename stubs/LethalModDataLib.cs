// Stand-in for the LethalModDataLib library: the save and load events (raised by the example, as
// the game would), and data kept per key and save file on disk, under ModData/<save> in the
// working folder.
using System;
using System.IO;
using Newtonsoft.Json;

namespace LethalModDataLib.Enums
{
    public enum SaveLocation { CurrentSave }
}

namespace LethalModDataLib.Events
{
    public static class SaveLoadEvents
    {
        public static event Action<bool, string> PostLoadGameEvent;
        public static event Action<bool, string> PostSaveGameEvent;
#pragma warning disable CS0067 // subscribed by the mod; the example plays no autosave
        public static event Action<bool, string> PostAutoSaveEvent;
#pragma warning restore CS0067
        public static event Action PostResetSavedGameValuesEvent;

        public static void RaiseLoad(bool isChallengeFile, string saveFileName) => PostLoadGameEvent?.Invoke(isChallengeFile, saveFileName);
        public static void RaiseSave(bool isChallengeFile, string saveFileName) => PostSaveGameEvent?.Invoke(isChallengeFile, saveFileName);
        public static void RaiseReset() => PostResetSavedGameValuesEvent?.Invoke();
    }
}

namespace LethalModDataLib.Features
{
    using LethalModDataLib.Enums;

    public static class SaveLoadHandler
    {
        /// <summary>The stored value, or defaultValue when nothing is stored; throws on a file that can't be read.</summary>
        public static T LoadData<T>(string key, SaveLocation saveLocation = SaveLocation.CurrentSave, T defaultValue = default)
        {
            var path = PathOf(key, saveLocation);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaultValue;
        }

        public static bool SaveData<T>(T data, string key, SaveLocation saveLocation = SaveLocation.CurrentSave)
        {
            try
            {
                var path = PathOf(key, saveLocation);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(data));
                return true;
            }
            catch (IOException) { return false; }
        }

        private static string PathOf(string key, SaveLocation saveLocation)
            => Path.Combine(Directory.GetCurrentDirectory(), "ModData", GameNetworkManager.Instance?.currentSaveFileName ?? "NoSave", key + ".json");
    }
}
