// Stand-in for IRON NEST's scenes: the objects the mod looks up by name, built in code the same
// way on every instance so that ids match. "Main Menu" holds the camera with the clipboard menus,
// the base props and the table lamp; "Master Turret Scene" the turret, the player, the items and
// the managers. Operations and missions are assets.
using System.Linq;
using Il2Cpp;
using Il2CppSleepyNodes;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Il2Cpp
{
    /// <summary>Sets a TextMeshPro's text from the language table when it wakes.</summary>
    public class StaticLocalisedText : MonoBehaviour
    {
        public string key;
        public void OnEnable() { if (GetComponent<TMP_Text>() is { } t) t.text = key; }
    }

    public class SelectionUGUI : MonoBehaviour { }

    /// <summary>The main menu clipboard's own controller script.</summary>
    public class ClipboardMenuController : MonoBehaviour { }
}

namespace IronNest
{
    internal static class World
    {
        internal static InputAction EscAction, ClipboardAction;

        static GameObject Make(string name, Transform parent, bool rect = false)
        {
            var go = new GameObject(name, rect);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        static GameObject At(GameObject go, float x, float y, float z) { go.transform.localPosition = new Vector3(x, y, z); return go; }

        static SceneData Scene(string name, int index)
        {
            var s = new SceneData { Name = name, BuildIndex = index };
            SceneManager.Scenes.Add(s);
            SceneManager.Active = s;
            return s;
        }

        static LookAtTarget Button(string name, Transform parent, bool malfunctions)
        {
            var b = Make(name, parent).AddComponent<LookAtTarget>();
            b.useMalfunctions = malfunctions;
            b.gameObject.AddComponent<Interactable>();
            b.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.05f, 0.1f);
            return b;
        }

        static TextMeshProUGUI UiText(string name, Transform parent, string text)
        {
            var t = Make(name, parent, true).AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        static Button UiButton(string name, Transform parent, string text)
        {
            var b = Make(name, parent, true).AddComponent<Button>();
            b.gameObject.AddComponent<SelectionUGUI>();
            UiText("Text (TMP)", b.transform, text);
            return b;
        }

        internal static void BuildMainMenu()
        {
            var scene = Scene("Main Menu", 0);
            var cam = Make("Main Camera", null);
            cam.AddComponent<Camera>();
            At(cam, 0f, 1.65f, 0f);
            var options = Make("Options Menu Parent", cam.transform);
            var board = Make("Clipboard Main Menu", options.transform);
            var toggler = board.AddComponent<AnimatorBoolToggler>();
            toggler.parameterName = "Open";
            board.AddComponent<ClipboardMenuController>();
            var canvas = Make("Canvas", board.transform, true);
            var cover = Make("Main Menu Cover", canvas.transform, true);
            var tutorial = Make("Play Tutorial Button", cover.transform, true);
            var label = Make("OPTIONS MENU (TMP)", tutorial.transform);
            label.AddComponent<TextMeshPro>().text = "OPTIONS MENU";
            label.AddComponent<StaticLocalisedText>().key = "OPTIONS MENU";
            Make("Settings menu", canvas.transform, true);
            var panel = Make("ESC Menu Buttons", canvas.transform, true);
            UiButton("Return to Game Btn", panel.transform, "Return to Game");
            UiButton("Settings Btn", panel.transform, "Settings");
            UiButton("Quit to Menu Btn", panel.transform, "Quit to Menu");
            UiText("Text (TMP)", panel.transform, "PAUSED");
            UiText("BuildVersion", panel.transform, "v" + Application.version);
            Make("iron nest jumping", panel.transform, true);
            Make("iron nest jumping (1)", panel.transform, true);
            var own = At(Make("Player Clipboard", cam.transform), 0.3f, -0.3f, 0.5f);
            own.AddComponent<DragSurface>();

            var barbet = Make("Barbet", null);
            var menu = Make(" - Main Menu - ", barbet.transform);
            Make("Clipboard Menu", Make("MainMenu Interactable objects", menu.transform).transform);
            Button("Play Button", menu.transform, false);

            var lamp = Make("Table Lamp", Make("Table Lamp", Make("- Lighting ------------------", null).transform).transform);
            var head = Make("Lamp Head", lamp.transform);
            var power = Button("Universal Button", head.transform, false);
            power.animator = power.gameObject.AddComponent<Animator>();
            power.gameObject.AddComponent<AnimatorBoolToggler>().parameterName = "Pressed";
            Make("Button Mesh", power.transform).AddComponent<MeshRenderer>();

            var console = Make("Requisition Console", null);
            var cv = Make(".Cover", Make("Requisition Control Pannel", console.transform).transform).AddComponent<MeshRenderer>();
            cv.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Console Cover" };
            Button("Requisition Button", console.transform, true);
        }

        internal static void BuildTurretScene()
        {
            Scene("Master Turret Scene", 1);
            var floor = Make("Floor", null);
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            At(floor, 0f, -0.5f, 0f);

            var turret = Make("Turret", null).AddComponent<TurretController>();
            turret.rotatingPart = Make("Rotating Base", turret.transform).transform;
            var colliders = Make("Colliders", turret.transform);
            Make(".Collider.007", colliders.transform).AddComponent<BoxCollider>();
            At(Make(".Collider.008", colliders.transform), 0.5f, 1f, -1f).AddComponent<BoxCollider>();
            var wheel = Make("Traverse Wheel", turret.transform).AddComponent<DialInteractable>();
            wheel.dialMode = DialInteractable.DialMode.Continuous;
            wheel.minOutputValue = float.NegativeInfinity; wheel.maxOutputValue = float.PositiveInfinity;
            turret.rotationDial = wheel;
            wheel.OnBeginDialDrag.AddListener(turret.OnBeginRotationDialDrag);
            wheel.OnEndDialDrag.AddListener(turret.OnEndRotationDialDrag);
            var lever = Make("Elevation Lever", turret.transform).AddComponent<LinearSliderInteractable>();
            var guns = Make("Guns", turret.transform);
            for (int i = 0; i < 2; i++)
            {
                var gun = Make("Gun", guns.transform).AddComponent<GunController>();
                gun.elevationLever = lever;
                turret.guns.Add(gun);
            }
            var fuse = Make("Fuse Dial", turret.transform).AddComponent<DialInteractable>();
            fuse.minOutputValue = 0f; fuse.maxOutputValue = 10f;
            Clicks(fuse.OnGrab, fuse.OnRelease, "Fuse Dial");
            Clicks(lever.OnGrab, lever.OnRelease, "Elevation Lever");
            Make("Reload Lever", turret.transform).AddComponent<ArtilleryReloadController>();
            Make("Stove", turret.transform).AddComponent<ArtilleryReloadController>().StateCount = 3;
            var valves = Make("Valves", turret.transform);
            Make("Valve A", valves.transform).AddComponent<ValveController>();
            Make("Valve B", valves.transform).AddComponent<ValveController>();
            var panel = Make("Panel", turret.transform);
            Button("Fire Button", panel.transform, true);
            Button("Light Switch", panel.transform, false);
            Button("Light Switch", panel.transform, false);

            Button("Play Button", Make("Record Player", null).transform, false);
            var computer = Make("Artillery Computer", null);
            computer.AddComponent<ArtilleryComputer>();
            computer.AddComponent<ClickEvent>().m_OnClick.AddPersistent(turret.guns[0], nameof(GunController.FireShell));

            var player = At(Make("Player", null), 0f, 0f, 2f).AddComponent<FirstPersonController>();
            player.cameraRoot = Make("PlayerCameraRoot", player.transform).transform;
            player.Crouch(false);

            var items = Make("Items", null);
            var table = At(Make("Map Table", items.transform), 2f, 0.9f, 0f).AddComponent<DragSurface>();
            var slot = Make("Shell Slot", items.transform).AddComponent<ItemSlot>();
            var deck = Make("Card Deck", items.transform).AddComponent<DraggableItemDeckArea>();
            Item("Range Card", "range-card", deck, null);
            Item("Target Card", "target-card", deck, null);
            Item("Shell", "shell-1", null, slot);
            var record = Item("Record", null, deck, null);
            record.gameObject.AddComponent<RecordItem>();

            var managers = Make("Managers", null);
            managers.AddComponent<MissionManager>();
            managers.AddComponent<FireMission>();
            managers.AddComponent<MissionSaveManager>();
            managers.AddComponent<PauseManager>();
            managers.AddComponent<LeaderboardManager>();
            managers.AddComponent<SteamLeaderboardScoreController>();
            managers.AddComponent<DynamicCursorManager>();
            var esc = managers.AddComponent<EscapeMenuToggleUnityEvent>();
            esc.board = SceneManager.GetSceneByName("Main Menu").GetRootGameObjects().First(g => g.name == "Main Camera")
                .transform.Find("Options Menu Parent/Clipboard Main Menu").GetComponent<AnimatorBoolToggler>();
            esc.action = EscAction = new InputAction("UI", "Pause", "<Keyboard>/escape");
            esc.action.started += esc.HandleActionStarted;
            EscAction.Enable();
            ClipboardAction = new InputAction("Player", "Clipboard", "<Keyboard>/tab");
            ClipboardAction.started += () => System.Console.WriteLine("[game] Player/Clipboard: clipboard raised");
            ClipboardAction.Enable();
            var pause = Make("Pause Overlay", managers.transform);
            pause.SetActive(false);
            pause.AddComponent<TimePause>();

            var op1 = new OperationGraph { name = "Operation Anvil", OperationID = "OP1" };
            op1.Missions.Add(new MissionGraph { name = "Ridge", MissionID = "M1", EntityCount = 4 });
            op1.Missions.Add(new MissionGraph { name = "Crossing", MissionID = "M2", EntityCount = 5 });
            var op2 = new OperationGraph { name = "Operation Hammer", OperationID = "OP2" };
            op2.Missions.Add(new MissionGraph { name = "Harbour", MissionID = "M3", EntityCount = 6 });
        }

        /// <summary>The sound a control makes when a hand takes or leaves it.</summary>
        static void Clicks(UnityEngine.Events.UnityEvent grab, UnityEngine.Events.UnityEvent release, string name)
        {
            grab.AddListener(() => System.Console.WriteLine($"[game] {name}: grab click"));
            release.AddListener(() => System.Console.WriteLine($"[game] {name}: release click"));
        }

        static DraggableItem Item(string name, string id, DraggableItemDeckArea deck, ItemSlot slot)
        {
            var item = Make(name, null).AddComponent<DraggableItem>();
            Make("Mesh", item.transform).AddComponent<MeshRenderer>();
            item.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.01f, 0.15f);
            if (id != null) item.gameObject.AddComponent<MissionSaveIdentity>().Id = id;
            item.Lay(deck != null ? deck : slot);
            return item;
        }
    }
}
