// The stand-in's console: the commands a player types, one a line, each run at the start of the
// next frame and echoed. They act through the game's own objects, as the player's hands would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Il2Cpp;
using Il2CppSleepyNodes;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IronNest
{
    internal static class Shell
    {
        internal static int WaitFrames;
        internal static Vector2? PendingMouse;
        static readonly Dictionary<string, Action<string[]>> commands = new();
        static Component dragging;
        static int dragFrame;
        static readonly Queue<float> dragValues = new();

        static void Say(string s) { lock (typeof(MelonLogger)) { Console.WriteLine(s); MelonLogger.LatestLog?.WriteLine(s); } }
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static Shell()
        {
            commands["key"] = a => Keyboard.PressedThisFrame.Add(Key(a[0]));
            commands["hold"] = a => Keyboard.Held.Add(Key(a[0]));
            commands["lift"] = a => Keyboard.Held.Remove(Key(a[0]));
            commands["wait"] = a => WaitFrames = int.Parse(a[0]);
            commands["quit"] = _ => Program.Quit = true;
            commands["set"] = a =>
            {
                var e = MelonPreferences.Find(a[0]) ?? throw new ArgumentException("no preference " + a[0]);
                if (!e.Parse(string.Join(" ", a.Skip(1)))) throw new ArgumentException("bad value");
                MelonPreferences.Save();
                Say($"set {e.Identifier} = {e.Format()}");
            };
            commands["screen"] = _ => Screen();
            commands["state"] = _ => State();
            commands["click"] = a => Aim(Find(a, out _).transform);
            commands["drag"] = a =>
            {
                var c = Control(Find(a, out var values));
                Aim(c.transform);
                dragging = c;
                dragFrame = Engine.Frame;
                dragValues.Clear();
                foreach (var v in values) dragValues.Enqueue(F(v));
            };
            commands["let"] = a =>
            {
                var c = Control(Find(a, out _));
                if (c is DialInteractable d && d.IsDragging) d.EndDialDrag();
                if (c is LinearSliderInteractable s && s.IsDragging) s.EndSliderDrag();
                if (dragging == c) { dragging = null; dragValues.Clear(); }
            };
            commands["ui"] = a =>
            {
                string what = string.Join(" ", a);
                var b = FindUiButton(what) ?? throw new ArgumentException("no visible button " + what);
                // The button is clicked straight through OnPointerClick with an empty
                // PointerEventData. This skips the EventSystem raycast that Unity uses to decide
                // which object is under the pointer, so a covered button still gets the click.
                b.OnPointerClick(new UnityEngine.EventSystems.PointerEventData());
            };
            commands["mouse"] = a => PendingMouse = new Vector2(F(a[0]), F(a[1]));
            commands["mission"] = a =>
            {
                var op = Assets<OperationGraph>().First(o => o.OperationID == a[0]);
                var m = op.Missions.First(x => x.MissionID == a[1]);
                if (a.Length > 2 && a[2] == "checkpoint") MissionManager.Instance.StartOperation(op, m, MissionSaveManager.Instance.Saved);
                else MissionManager.Instance.StartOperation(op, m);
            };
            commands["save"] = _ =>
            {
                var mm = MissionManager.Instance;
                string hash = "";
                MissionCheckpointFingerprint.TryGetCurrentHash(mm.CurrentMission, ref hash);
                MissionSaveManager.Instance.Saved = MissionSaveManager.Instance.Capture(mm, hash);
                Say($"[game] checkpoint saved: {mm.CurrentMission?.MissionID}");
            };
            commands["resume"] = _ => MissionManager.Instance.ResumeOperation();
            commands["reload-mission"] = _ => MissionManager.Instance.ReloadCurrentMission();
            commands["map"] = _ => MissionManager.Instance.ReturnToMap();
            commands["browse"] = _ => MissionManager.Instance.EnterBrowsingMap();
            commands["menu"] = _ => MissionManager.Instance.EndOperationAndReturnToMenu();
            commands["finish"] = _ => MissionManager.Instance.FinishMission();
            commands["complete"] = a => MissionManager.Instance.MarkMissionComplete(a.Length > 0 && a[0] == "force");
            commands["fail"] = a => MissionManager.Instance.MarkMissionFailed(a.Length > 0 && a[0] == "force");
            commands["fire"] = a => Turret().guns[int.Parse(a[0])].FireShell();
            commands["entity"] = a =>
            {
                var fm = FireMission.Instance;
                MapEntity e = null;
                if (!fm.TryGetMapEntity(a[0], ref e)) throw new ArgumentException("no entity " + a[0]);
                if (a.Length > 3) { e.Health = int.Parse(a[2]); e.Armour = int.Parse(a[3]); }
                fm.SetEntityState(e, Enum.Parse<MapEntityStates>(a[1], true));
            };
            commands["move"] = a => Turret().MoveTurret(new Vector3(F(a[0]), F(a[1]), F(a[2])), a.Length > 3 && a[3] == "dodge");
            commands["valve"] = a => Find(a, out var r).GetComponent<ValveController>().Damage(F(r[0]));
            commands["reload"] = a => Find(a, out var r).GetComponent<ArtilleryReloadController>().SetState(int.Parse(r[0]), true, true);
            commands["item"] = a =>
            {
                var item = Find(a, out a).GetComponent<DraggableItem>();
                string[] xz = null;
                var target = a.Length > 1 ? Find(a[1..], out xz) : null;
                switch (a[0])
                {
                    case "deck": item.MoveToDeck((target ?? Find("Items/Card Deck")).GetComponent<DraggableItemDeckArea>()); break;
                    case "slot": item.MoveToSlot((target ?? Find("Items/Shell Slot")).GetComponent<ItemSlot>()); break;
                    case "clipboard": item.HandlePickedUpToClipboard(); break;
                    case "surface":
                        item.BeginDrag();
                        var pos = xz?.Length > 1 ? new Vector3(F(xz[0]), 0f, F(xz[1])) : Vector3.zero;
                        item.PlaceOn((target ?? Find("Items/Map Table")).GetComponent<DragSurface>(), pos);
                        item.EndDragFromManager();
                        break;
                    default: throw new ArgumentException("deck, surface, slot or clipboard");
                }
            };
            commands["walk"] = a =>
            {
                var p = Player();
                if (p.Frozen) { Say("[game] the player is frozen"); return; }
                p.transform.position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
            };
            commands["look"] = a =>
            {
                var p = Player();
                p.transform.rotation = Quaternion.Euler(0f, F(a[0]), 0f);
                p.cameraRoot.localRotation = Quaternion.Euler(F(a[1]), 0f, 0f);
            };
            commands["crouch"] = a => Player().Crouch(a[0] == "on");
            commands["pause"] = a =>
            {
                var pm = PauseManager.Instance;
                if (a.Length > 0 && a[0] == "global") pm.RequestGlobalPause();
                else if (a.Length > 0 && a[0] == "toggle") pm.TogglePause();
                else pm.RequestPause();
            };
            commands["unpause"] = a => { if (a.Length > 0 && a[0] == "global") PauseManager.Instance.ReleaseGlobalPause(); else PauseManager.Instance.ReleasePause(); };
            commands["focus"] = a =>
            {
                foreach (var mb in Engine.Live.OfType<MonoBehaviour>().ToList())
                    if (mb.isActiveAndEnabled) Engine.Message(mb, "OnApplicationFocus", a[0] == "on");
            };
            commands["timepause"] = a => Find("Managers/Pause Overlay").SetActive(a[0] == "on");
            commands["steam-join"] = a => Il2CppSteamTools.Events.OnRichPresenceJoinRequested?.Invoke(new Il2CppHeathen.SteamworksIntegration.UserData(), string.Join(" ", a));
        }

        internal static void Run(string line)
        {
            var args = Split(line);
            if (args.Count == 0) return;
            Say("> " + line.Trim());
            if (!commands.TryGetValue(args[0], out var cmd)) { Say("unknown command: " + args[0]); return; }
            try { cmd(args.Skip(1).ToArray()); }
            catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or FormatException or InvalidOperationException or NullReferenceException)
            { Say($"{args[0]}: {e.Message}"); }
        }

        /// <summary>The hand on a dragged control: one value a frame while it is held.</summary>
        internal static void FrameWork()
        {
            if (dragging == null || dragValues.Count == 0 || Engine.Frame == dragFrame) return;
            if (dragging is DialInteractable d && d.IsDragging) d.DragTo(dragValues.Dequeue());
            else if (dragging is LinearSliderInteractable s && s.IsDragging) s.SetSliderValue(dragValues.Dequeue());
            else { Say($"[game] {dragging.name} is not held; drag values dropped"); dragValues.Clear(); dragging = null; }
        }

        static List<string> Split(string line)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted) { if (any) list.Add(sb.ToString()); sb.Clear(); any = false; continue; }
                sb.Append(c); any = true;
            }
            if (any) list.Add(sb.ToString());
            return list;
        }

        static Key Key(string name) => Enum.TryParse<Key>(name, true, out var k) ? k : throw new ArgumentException("no key " + name);

        static IEnumerable<T> Assets<T>() where T : UnityEngine.Object => Engine.Live.OfType<T>().Where(o => !o.destroyed);
        static TurretController Turret() => Assets<TurretController>().First();
        static FirstPersonController Player() => Assets<FirstPersonController>().First();

        /// <summary>The object named by the longest run of leading words that is a path; the words after it are handed back.</summary>
        static GameObject Find(string[] words, out string[] rest)
        {
            for (int k = words.Length; k > 0; k--)
                if (TryFind(string.Join(" ", words[..k])) is { } go) { rest = words[k..]; return go; }
            throw new ArgumentException("nothing at " + string.Join(" ", words));
        }

        internal static GameObject Find(string path) => TryFind(path) ?? throw new ArgumentException("nothing at " + path);

        /// <summary>"Scene:Root/Child" or "Root/Child" searched in every loaded scene.</summary>
        static GameObject TryFind(string path)
        {
            int colon = path.IndexOf(':');
            var scenes = colon > 0 ? SceneManager.Scenes.Where(s => s.Name == path[..colon]) : SceneManager.Scenes.Append(SceneManager.DontDestroy);
            if (colon > 0) path = path[(colon + 1)..];
            var parts = path.Split('/');
            foreach (var s in scenes)
                if (Walk(s.Roots.Where(r => !r.destroyed).Select(r => r.transform), parts, 0) is { } t) return t.gameObject;
            return null;
        }

        /// <summary>The path's rest below one level; "Name#n" is the nth of that name, as `state` shows it.</summary>
        static Transform Walk(IEnumerable<Transform> level, string[] parts, int k)
        {
            string name = parts[k];
            int hash = name.LastIndexOf('#'), n = -1;
            if (hash > 0 && int.TryParse(name[(hash + 1)..], out n)) name = name[..hash]; else n = -1;
            var matches = level.Where(t => t.name == name);
            if (n >= 0) matches = matches.Skip(n).Take(1);
            foreach (var t in matches.ToList())
                if (k == parts.Length - 1) return t;
                else if (Walk(t.children, parts, k + 1) is { } found) return found;
            return null;
        }

        static Component Control(GameObject go) =>
            (Component)go.GetComponent<DialInteractable>() ?? go.GetComponent<LinearSliderInteractable>() ?? throw new ArgumentException(go.name + " is no dial or slider");

        static void Aim(Transform t)
        {
            var cm = Assets<DynamicCursorManager>().First();
            cm.aimedAt = t;
            cm.clickPending = true;
        }

        internal static string PathOf(Transform t)
        {
            var parts = new List<string>();
            for (; t != null; t = t.parent)
            {
                var siblings = t.parent != null ? t.parent.children.Select(c => c.gameObject) : t.gameObject.sceneData?.Roots ?? new List<GameObject>();
                int n = siblings.TakeWhile(g => g != t.gameObject).Count(g => g.name == t.name);
                parts.Insert(0, n == 0 ? t.name : t.name + "#" + n);
            }
            return string.Join("/", parts);
        }

        static IEnumerable<AnimatorBoolToggler> VisibleBoards() =>
            Assets<AnimatorBoolToggler>().Where(b => b.Value && b.gameObject.activeInHierarchy && b.transform.Find("Canvas") != null);

        static Button FindUiButton(string what)
        {
            foreach (var board in VisibleBoards())
                foreach (var b in board.GetComponentsInChildren<Button>(false))
                    if (PathOf(b.transform).EndsWith(what) || b.GetComponentsInChildren<TMP_Text>(false).Any(t => t.text == what)) return b;
            return null;
        }

        static void Screen()
        {
            Say("screen: imgui");
            foreach (var (kind, r, text) in GUI.Drawn)
                if (!string.IsNullOrEmpty(text)) Say($"  {kind} ({r.x:0},{r.y:0} {r.width:0}x{r.height:0}) {text.Replace("\n", " | ")}");
            foreach (var board in VisibleBoards())
            {
                Say($"screen: board {board.name}");
                foreach (var t in board.GetComponentsInChildren<TMP_Text>(false))
                {
                    var b = t.transform.parent?.GetComponent<Button>();
                    Say(b == null ? $"  text {t.text}" : $"  pad {t.text}{(b.interactable ? "" : " (disabled)")}");
                }
            }
        }

        static string V(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

        static void State()
        {
            var sb = new StringBuilder();
            var mm = MissionManager.Instance;
            var fm = FireMission.Instance;
            sb.AppendLine($"state: frame={Time.frameCount} timeScale={V(Time.timeScale)}");
            sb.AppendLine($"  mission: phase={mm.CurrentPhase} op={mm.CurrentOperation?.OperationID ?? "-"} mission={mm.CurrentMission?.MissionID ?? "-"} seed={fm.seed} finished={mm.Finished} result={mm.Result}");
            foreach (var e in fm.Entities.items.Values) sb.AppendLine("  entity " + e);
            var t = Turret();
            sb.AppendLine($"  turret: angle={V(t.CurrentAngle)} desired={V(t.DesiredRotation)} pos={t.transform.position} elevations=[{string.Join(", ", t.guns.Select(g => V(g._CurrentElevation_k__BackingField)))}] shots=[{string.Join(", ", t.guns.Select(g => g.ShotsFired))}]");
            foreach (var d in Assets<DialInteractable>()) sb.AppendLine($"  dial {PathOf(d.transform)} = {V(d.AccumulatedValue)}{(d.IsDragging ? " (held)" : "")}");
            foreach (var s in Assets<LinearSliderInteractable>()) sb.AppendLine($"  slider {PathOf(s.transform)} = {V(s.Value)}{(s.IsDragging ? " (held)" : "")}");
            foreach (var b in Assets<LookAtTarget>()) sb.AppendLine($"  button {PathOf(b.transform)} active={b.isActive} malfunction={b.currentMalfunction}");
            foreach (var r in Assets<ArtilleryReloadController>()) sb.AppendLine($"  reload {PathOf(r.transform)} = {r.CurrentStateIndex}");
            foreach (var v in Assets<ValveController>()) sb.AppendLine($"  valve {PathOf(v.transform)} = {V(v.GetDamage01())}");
            foreach (var i in Assets<DraggableItem>())
            {
                var where = (Component)i.SlotRef ?? (Component)i.deckRef ?? i.surfaceRef;
                bool visible = i.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
                sb.AppendLine($"  item {PathOf(i.transform)} loc={i.CurrentLocation} container={(where != null ? where.name : "-")} pos={i.transform.localPosition} visible={visible}");
            }
            var p = Player();
            sb.AppendLine($"  player: pos={p.transform.position} crouched={p.isCrouched} frozen={p.Frozen}");
            foreach (var a in SceneManager.DontDestroy.Roots.Where(g => !g.destroyed && g.name.StartsWith("NestCoop Avatar")))
            {
                var tag = a.GetComponentsInChildren<TextMeshPro>(true).FirstOrDefault();
                var head = a.transform.Find("Head") ?? a.transform.Find("Sphere");
                var tint = a.GetComponentsInChildren<MeshRenderer>(true).OrderBy(r => r.name != "Head Band").Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.colors.ContainsKey("_BaseColor"));
                sb.AppendLine($"  avatar {a.name} name={tag?.text ?? "-"} color={tint?.GetColor("_BaseColor").ToString() ?? "-"} pos={a.transform.position} head={V(head?.localPosition.y ?? 0)} model={(a.transform.Find("Head")?.childCount > 0 ? "head" : "capsule")}");
            }
            var cm = Assets<DynamicCursorManager>().First();
            var esc = Assets<EscapeMenuToggleUnityEvent>().First();
            sb.AppendLine($"  menu: boards=[{string.Join(", ", VisibleBoards().Select(b => b.name))}] esc={(esc.IsOpen ? "open" : "closed")} cursor={UnityEngine.Cursor.lockState}/{(UnityEngine.Cursor.visible ? "visible" : "hidden")} mode={cm._currentMode}");
            var pm = PauseManager.Instance;
            sb.AppendLine($"  pause: timeScale={V(Time.timeScale)} requests={pm.Requests} global={pm.GlobalRequests} toggled={pm.Toggled} focusLost={pm.FocusLost}");
            sb.AppendLine($"  leaderboard: optOut={LeaderboardManager.Instance.get_OptOut()} submits={SteamLeaderboardScoreController.Instance.Submits}");
            sb.AppendLine($"  actions: {string.Join(", ", InputAction.All.Where(a => a.enabled).Select(a => a.actionMap.name + "/" + a.name))}");
            var term = Assets<GameObject>().FirstOrDefault(g => g.name == "NestCoop Terminal" && g.transform.parent != null && g.transform.parent.name == ".Collider.008");
            sb.AppendLine($"  terminal: {(term == null ? "none" : term.activeInHierarchy ? "shown at " + term.transform.position : "hidden")}{(term == null ? "" : $" parts=[{string.Join(", ", term.transform.children.Select(c => c.name + (c.GetComponent<TMP_Text>() is { } l ? " '" + l.text + "'" : "")))}]")}");
            Say(sb.ToString().TrimEnd());
        }
    }
}
