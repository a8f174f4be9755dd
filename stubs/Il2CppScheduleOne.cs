// Stand-in for the game's own types, which are never served: the typing flag of its input, the
// player singleton, and the phone that holds the flashlight. The host builds the phone and sets
// it as the singleton.
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        /// <summary>
        /// While true the game takes key presses as typing, not as game actions.
        /// </summary>
        public static bool IsTyping { get; set; }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : Component where T : Component
    {
        public static T? Instance { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : DevUtilities.PlayerSingleton<Phone>
    {
        public GameObject? PhoneFlashlight { get; set; }
    }
}
