using HarmonyLib;

namespace SoapBox
{
    /// <summary>While the console holds the keys, the avatar doesn't walk with them.</summary>
    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    internal static class HoldWalking
    {
        static bool Prefix() => !ConsoleWindow.HoldsKeys;
    }

    /// <summary>While the mouse is over the console, the wheel doesn't zoom the camera.</summary>
    [HarmonyPatch(typeof(CameraZoom), "Update")]
    internal static class HoldZoom
    {
        static bool Prefix() => !ConsoleWindow.IsMouseOver;
    }
}
