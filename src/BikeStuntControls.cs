using System;
using MelonLoader;
using UnityEngine.InputSystem;

namespace ScheduleIBikePack
{
    // Shared stunt-input policy. The bike pitch code and the rider avatar pose
    // code must agree about which key commands tyre lift, otherwise a stoppie
    // can tilt the model while the avatar remains in its neutral seated pose.
    internal static class BikeStuntControls
    {
        private static MelonPreferences_Entry<string> forwardKey;
        private static MelonPreferences_Entry<string> backwardKey;
        private static Key forward = Key.UpArrow;
        private static Key backward = Key.DownArrow;
        private static string observedForward;
        private static string observedBackward;

        internal static void Initialize()
        {
            var category = MelonPreferences.CreateCategory(
                "MotorcyclePack", "Motorcycle Pack");
            forwardKey = category.CreateEntry(
                "LeanForwardKey", "UpArrow", "Lean forward / stoppie key");
            backwardKey = category.CreateEntry(
                "LeanBackKey", "DownArrow", "Lean back / wheelie key");
        }

        // Re-parse the keys whenever the configured values change, so edits to
        // MelonPreferences.cfg apply while the game is running.
        internal static float Read()
        {
            // Before Initialize both sides are null, so the default keys stay in use.
            if (observedForward != forwardKey?.Value)
            {
                observedForward = forwardKey?.Value;
                forward = Parse(observedForward, Key.UpArrow);
            }
            if (observedBackward != backwardKey?.Value)
            {
                observedBackward = backwardKey?.Value;
                backward = Parse(observedBackward, Key.DownArrow);
            }
            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present.
            if (keyboard == null || forward == backward) return 0f;
            // Yields -1, 0 or 1; holding both keys cancels to 0.
            return (keyboard[forward].isPressed ? 1f : 0f)
                - (keyboard[backward].isPressed ? 1f : 0f);
        }

        private static Key Parse(string value, Key fallback)
        {
            // Enum.TryParse also accepts numeric strings such as "9999", so IsDefined rejects
            // values outside Key, and None is refused; null, empty or unknown text falls back to
            // the default.
            return Enum.TryParse(value, true, out Key key)
                && Enum.IsDefined(typeof(Key), key) && key != Key.None ? key : fallback;
        }
    }
}
