// Plain stand-in for the host (the game's small services, and FishNet's NetworkObject and DespawnType), written from the
// mod's call sites; not the game's or FishNet's code.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne
{
    // Reads the stand-in's input: the motion axis (x steer, y throttle) and Jump (handbrake).
    public class GameInput
    {
        public enum ButtonCode { Jump }
        public static bool IsTyping { get; set; }
        public static Vector2 MotionAxis => StandIn.Input.MotionAxis;
        public static bool GetButton(ButtonCode button) => button == ButtonCode.Jump && StandIn.Input.Jump;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // Instance = the live instance in the scene (cached; found again once destroyed).
    internal static class SingletonLookup
    {
        public static T Find<T>() where T : Component
        {
            T fallback = null;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate == null) continue;
                if (candidate.gameObject.activeInHierarchy) return candidate;
                fallback ??= candidate;
            }
            return fallback;
        }
    }

    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;
        public static T Instance => instance != null ? instance : instance = SingletonLookup.Find<T>();
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        private static T instance;
        public static T Instance => instance != null ? instance : instance = SingletonLookup.Find<T>();
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T instance;
        public static T Instance => instance != null ? instance : instance = SingletonLookup.Find<T>();
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsGameLoaded { get; set; }
        public bool IsLoading { get; set; }
    }

    // One saved vehicle (a line of the plain save file).
    public class VehicleData
    {
        public string VehicleCode;
        public string GUID;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Il2CppScheduleOne.Vehicles.Modification.EVehicleColor Color;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused { get; set; }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => StandIn.Output.Print($"[Notification] {title}: {subtitle}");
    }
}

namespace Il2CppScheduleOne.UI.Huds
{
    // The HUD on the scene's overlay canvas.
    public class HUD : Singleton<HUD>
    {
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    // Base of an item the player holds (Player.Equipped).
    public class Equippable : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid }

        public EInteractableState interactionState;
        public bool RequiresUniqueClick;
        public bool LimitInteractionAngle;
        public float MaxInteractionRange = 5f;
        public Collider displayLocationCollider;
        public Transform displayLocationPoint;
        public System.Action onHovered;
        public System.Action onInteractStart;

        public void SetMessage(string text) { }
        public void SetInteractableState(EInteractableState state) => interactionState = state;

        // The player looks at it: the prompt is reset, then its owner updates it.
        public void Hovered()
        {
            interactionState = EInteractableState.Default;
            onHovered?.Invoke();
        }

        public void StartInteract()
        {
            if (interactionState == EInteractableState.Default) onInteractStart?.Invoke();
        }

        // Hoverable: enabled, active, and (when it has colliders) one of them enabled.
        public bool CanBeHovered
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                bool any = false;
                foreach (var collider in GetComponents<Collider>())
                {
                    if (collider == null) continue;
                    if (collider.enabled) return true;
                    any = true;
                }
                return !any;
            }
        }
    }

    public class InteractionManager : Singleton<InteractionManager>
    {
        public bool BlockingInteraction;
        public InteractableObject HoveredObject { get; private set; }

        public bool IsAnythingBlockingInteraction() => BlockingInteraction;

        // The nearest hoverable interactable within its range of the player (none while seated).
        public InteractableObject FindNearest(Player player)
        {
            if (player == null || player.IsInVehicle) return null;
            InteractableObject best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<InteractableObject>())
            {
                if (candidate == null || !candidate.CanBeHovered) continue;
                float distance = (candidate.transform.position - player.transform.position).magnitude;
                if (distance <= candidate.MaxInteractionRange && distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            return best;
        }

        // Hover the nearest interactable (its prompt updates); null when none is in range.
        public InteractableObject Hover(Player player)
        {
            HoveredObject = FindNearest(player);
            if (HoveredObject != null) HoveredObject.Hovered();
            return HoveredObject;
        }

        // Hover, then press the interact key on it. True when it accepted the interaction.
        public bool Interact(Player player)
        {
            var target = Hover(player);
            if (target == null || IsAnythingBlockingInteraction() ||
                target.interactionState != InteractableObject.EInteractableState.Default) return false;
            target.StartInteract();
            return true;
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public class Dealership : MonoBehaviour
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> SpawnPoints;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;
        public float cashBalance;

        public void CreateOnlineTransaction(string transaction_Name, float unit_Amount, float quantity, string transaction_Note)
            => onlineBalance += unit_Amount * quantity;

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
            => cashBalance += change;

        public void PlayCashSound() { }
    }
}

namespace Il2CppScheduleOne.Graffiti
{
    public class SpraySurface : MonoBehaviour
    {
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>
    /// Only Destroy is defined here, where FishNet's DespawnType also has Pool. NetworkObject below
    /// is an empty component, unlike FishNet's, which carries the object's network identity,
    /// ownership and spawn state.
    /// </summary>
    public enum DespawnType : byte { Destroy }

    // The vehicle's network identity (Player.CurrentVehicle points at it).
    public class NetworkObject : MonoBehaviour
    {
    }
}
