using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NestCoop;

// ---------------------------------------------------------------------------
// Other players as simple figures, recolored per player. Deliberately crude -
// the point is to see where the other driver is, not to animate.
//
// Poses travel as PlayerPose. The host relays the sender's id.
// ---------------------------------------------------------------------------

internal static class Avatars
{
    /// <summary>
    /// Clients send -1 as their id, and the host replaces it with the sender's connection id.
    /// </summary>
    const int HostPlayerId = 0;

    // The head is drawn 25% larger than the model.
    const float HeadScale = 1.25f;

    static float nextSend;

    /// <summary>What we know about another player.</summary>
    sealed class Avatar
    {
        public GameObject Root;
        public GameObject Body;       // crouches; only without the head model
        public GameObject Head;       // the head model, or a sphere
        public GameObject Shadow;     // a disc on the ground under the feet
        public Il2CppTMPro.TextMeshPro Label;
        public Color Color;

        public Vector3 TargetFeet;
        public Quaternion TargetHead = Quaternion.identity;
        public bool Crouched;
        public float LastSeen;
    }

    static readonly System.Collections.Generic.Dictionary<int, Avatar> avatars = new();

    /// <summary>How high above the feet the eyes are, measured from the
    /// character's own camera for each pose state.</summary>
    static float standEye = 1.65f, crouchEye = 1.15f;

    // -----------------------------------------------------------------------
    // Update
    // -----------------------------------------------------------------------

    public static void Update()
    {
        if (Net.Active) SendOwnPose();
        Smooth();
    }

    static Il2Cpp.FirstPersonController Player()
        => Registry.All<Il2Cpp.FirstPersonController>().FirstOrDefault();

    // -----------------------------------------------------------------------
    // Sending
    // -----------------------------------------------------------------------

    static void SendOwnPose()
    {
        // Unscaled time keeps poses flowing while timeScale is zero. Max(1, …) stops a zero or
        // negative rate from dividing by zero. For example, 20 Hz gives one send every 0.05 s at
        // most.
        if (!Net.CanSend || Time.unscaledTime < nextSend) return;
        nextSend = Time.unscaledTime + 1f / Mathf.Max(1, Mod.PoseHz.Value);

        var p = Player();
        if (p == null || p.cameraRoot == null) return;

        var feet = p.transform.position;
        var head = p.cameraRoot.rotation;
        bool crouch = p.isCrouched;
        Net.SendToSession(WritePose(Net.Role == Role.Host ? HostPlayerId : -1, feet, head, crouch), false);
    }

    /// <summary>
    /// The field order must match Handle: the id, three floats for the feet, four floats for the
    /// head (x, y, z, w), then the crouch flag.
    /// </summary>
    static byte[] WritePose(int id, Vector3 feet, Quaternion head, bool crouch)
        => Net.Write(MsgType.PlayerPose, w =>
        {
            w.Write(id);
            w.Write(feet.x); w.Write(feet.y); w.Write(feet.z);
            w.Write(head.x); w.Write(head.y); w.Write(head.z); w.Write(head.w);
            w.Write(crouch);
        });

    // -----------------------------------------------------------------------
    // Receiving
    // -----------------------------------------------------------------------

    public static void Handle(int from, BinaryReader r)
    {
        int id = r.ReadInt32();
        var feet = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var head = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        bool crouch = r.ReadBoolean();

        // The host is the relay, so it substitutes the sender's id: otherwise a
        // client could fake someone else's avatar.
        if (Net.Role == Role.Host)
        {
            id = from;
            // The relayed copy carries the substituted id and skips the sender, who has no avatar
            // of itself.
            Net.Broadcast(WritePose(id, feet, head, crouch), false, exceptPeer: from);
        }

        var a = GetOrCreate(id);
        // Creation failed, so this pose is dropped. A later pose tries again.
        if (a == null) return;

        // LastSeen is zero only before the first pose. That pose snaps the figure into place
        // instead of sliding it from the origin, and t = 1 does the same for the head.
        bool firstPose = a.LastSeen == 0f;
        a.TargetFeet = feet;
        a.TargetHead = head;
        a.Crouched = crouch;
        a.LastSeen = Time.unscaledTime;

        if (firstPose)
        {
            a.Root.transform.position = feet;
            ApplyHead(a, 1f);
        }
        if (!loggedFirstPose)
        {
            loggedFirstPose = true;
            Mod.Log.Msg($"Avatars: first pose from player {id} at {feet} (my position {Player()?.transform.position})");
        }
    }

    static bool loggedFirstPose;

    // -----------------------------------------------------------------------
    // Creating an avatar
    // -----------------------------------------------------------------------

    static Avatar GetOrCreate(int id)
    {
        // A Root destroyed outside Remove compares equal to null here, so the avatar is rebuilt.
        if (avatars.TryGetValue(id, out var existing) && existing.Root != null) return existing;

        GameObject root = null;
        try
        {
            root = new GameObject($"NestCoop Avatar {id}");
            // The avatar survives scene loads and is removed only through Remove.
            Object.DontDestroyOnLoad(root);

            var color = ColorFor(id);
            GameObject body = null;

            // The head model when we have it; otherwise, a capsule body and a
            // sphere head that are about the right size.
            var head = new GameObject("Head");
            head.transform.SetParent(root.transform, false);
            // This is only the starting height. ApplyHead moves the head to the measured eye
            // height.
            head.transform.localPosition = new Vector3(0f, 1.65f, 0f);
            head.transform.localScale = Vector3.one * HeadScale;

            GameObject shadow = null;
            // With the model, a dark disc on the ground shows where the avatar stands.
            if (AvatarModel.Build(head.transform, color, MakeMaterial))
                shadow = Part(PrimitiveType.Cylinder, root.transform, Vector3.zero,
                              new Vector3(0.45f, 0.004f, 0.45f), new Color(0.04f, 0.04f, 0.04f));
            else
            {
                // Destroy is deferred to the end of the frame, and head is reassigned to the
                // sphere below.
                Object.Destroy(head);
                body = Part(PrimitiveType.Capsule, root.transform, new Vector3(0f, 0.9f, 0f),
                            new Vector3(0.5f, 0.9f, 0.5f), color);
                head = Part(PrimitiveType.Sphere, root.transform, new Vector3(0f, 1.65f, 0f),
                            new Vector3(0.3f, 0.3f, 0.3f), color);
                // A dark visor shows which way the head faces.
                Part(PrimitiveType.Cube, head.transform, new Vector3(0f, 0.05f, 0.42f),
                     new Vector3(0.8f, 0.3f, 0.3f), Color.black);
            }

            var a = new Avatar { Root = root, Body = body, Head = head, Shadow = shadow, Color = color };
            ApplyName(a, id);
            avatars[id] = a;
            Mod.Log.Msg($"Avatars: created avatar for player {id}");
            Overlay.Toast($"Player {id} avatar spawned", 4f);
            return a;
        }
        catch (System.Exception ex)
        {
            // A half-built root would outlive scene loads, and the next pose builds another.
            if (root != null) Object.Destroy(root);
            Mod.Log.Error($"Avatars: could not create avatar: {ex}");
            return null;
        }
    }

    static GameObject Part(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 scale, Color color)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = type.ToString();

        // Without a collider, the part can't push the local player or catch PlaceShadow's ray.
        var col = go.GetComponent<Collider>();
        if (col != null) Object.Destroy(col);

        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = scale;
        Tint(go, color);
        return go;
    }

    static Shader litShader;
    static bool shaderLookedUp;
    static Shader LitShader()
    {
        // The lookup happens once. A null result is cached too, so a missing shader isn't searched
        // for again.
        if (!shaderLookedUp)
        {
            shaderLookedUp = true;
            // The game may render through URP or the built-in pipeline.
            litShader = Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Universal Render Pipeline/Unlit")
                     ?? Shader.Find("Standard");
            Mod.Log.Msg("Avatars: shader " + (litShader != null ? litShader.name : "not found"));
        }
        return litShader;
    }

    /// <summary>One avatar material. _BaseColor/_Smoothness are URP; the
    /// _Glossiness plus _Color are the built-in ones, set in case the shader
    /// found is the built-in one instead.</summary>
    static Material MakeMaterial(Color color, float metallic, float smoothness)
    {
        var mat = new Material(LitShader());
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_Color", color);
        mat.SetFloat("_Metallic", metallic);
        mat.SetFloat("_Smoothness", smoothness);
        mat.SetFloat("_Glossiness", smoothness);
        return mat;
    }

    static void Tint(GameObject go, Color color)
    {
        var r = go.GetComponent<Renderer>();
        if (r == null) return;

        // With no shader found, the primitive keeps its default material and only _Color is set.
        if (LitShader() == null) { r.material.SetColor("_Color", color); return; }
        r.material = MakeMaterial(color, 0f, 0.2f);
    }

    /// <summary>Stable per-id colors rather than random ones, so two players
    /// don't swap identity between sessions and you can tell them apart.</summary>
    static Color ColorFor(int id)
    {
        // A negative id gives a negative remainder and lands on purple. Ids 0 and 6 share orange,
        // and 7 is blue.
        switch (id % 6)
        {
            case 0: return new Color(0.95f, 0.55f, 0.10f);   // orange (host)
            case 1: return new Color(0.20f, 0.60f, 1.00f);   // blue
            case 2: return new Color(0.30f, 0.85f, 0.30f);   // green
            case 3: return new Color(0.90f, 0.25f, 0.60f);   // pink
            case 4: return new Color(0.95f, 0.90f, 0.20f);   // yellow
            default: return new Color(0.60f, 0.40f, 1.00f);  // purple
        }
    }

    // -----------------------------------------------------------------------
    // Smoothing: lerp toward the last received pose every frame.
    // -----------------------------------------------------------------------

    static void Smooth()
    {
        if (avatars.Count == 0) return;

        // This is frame-rate independent. At 60 fps, dt is about 0.0167 and t is about 0.18. After
        // one second, about e^-12 of the gap remains.
        float t = 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime);
        var cam = Camera.main;
        System.Collections.Generic.List<int> stale = null;

        foreach (var (id, a) in avatars)
        {
            // Timed-out entries are collected and removed after the loop, because the dictionary
            // can't change while it is being enumerated.
            if (a.Root == null || Time.unscaledTime - a.LastSeen > Mod.AvatarTimeout.Value)
            {
                (stale ??= new()).Add(id);
                continue;
            }

            var tr = a.Root.transform;
            tr.position = Vector3.Lerp(tr.position, a.TargetFeet, t);
            ApplyHead(a, t);

            // Name tag: anchored over the head, turned to face the viewer.
            if (a.Label != null && cam != null)
            {
                var lt = a.Label.transform;
                lt.localPosition = new Vector3(0f, EyeHeight(a.Crouched) + 0.35f, 0f);
                // The tag's forward points from the camera toward it, which keeps the text from
                // reading mirrored.
                lt.rotation = Quaternion.LookRotation(lt.position - cam.transform.position);
            }

            PlaceShadow(a);

            if (a.Body != null)
            {
                // A capsule primitive is 2 units tall. Scale h, centred at h, puts its bottom at
                // the feet: 1.8 m standing, 1.2 m crouched.
                float h = a.Crouched ? 0.6f : 0.9f;
                a.Body.transform.localScale = new Vector3(0.5f, h, 0.5f);
                a.Body.transform.localPosition = new Vector3(0f, h, 0f);
            }
        }

        if (stale != null)
            foreach (int id in stale) Remove(id, "timed out");
    }

    static void ApplyHead(Avatar a, float t)
    {
        // The head turns by the full camera rotation. The body keeps yaw only
        // and stays upright, and the head sits at eye height.
        var yaw = Quaternion.Euler(0f, a.TargetHead.eulerAngles.y, 0f);
        a.Root.transform.rotation = Quaternion.Slerp(a.Root.transform.rotation, yaw, t);
        a.Head.transform.rotation = Quaternion.Slerp(a.Head.transform.rotation, a.TargetHead, t);
        a.Head.transform.localPosition = new Vector3(0f, EyeHeight(a.Crouched), 0f);
    }

    /// <summary>A flat disc on the ground under the feet, so you can tell where
    /// the avatar stands. The ray comes from just above the feet, so it can't
    /// hit an overhead surface first.</summary>
    static void PlaceShadow(Avatar a)
    {
        if (a.Shadow == null) return;

        // The ray starts 0.1 m above the feet and reaches 2.9 m below them. With no ground in that
        // range, the disc is hidden. It sits 0.01 m above the hit point to stay clear of the
        // surface.
        if (Physics.Raycast(a.Root.transform.position + Vector3.up * 0.1f, Vector3.down,
                            out var hit, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (!a.Shadow.activeSelf) a.Shadow.SetActive(true);
            a.Shadow.transform.position = hit.point + Vector3.up * 0.01f;
        }
        else if (a.Shadow.activeSelf)
            a.Shadow.SetActive(false);
    }

    static float EyeHeight(bool crouched)
    {
        var p = Player();
        if (p != null && p.cameraRoot != null)
        {
            float measured = p.cameraRoot.position.y - p.transform.position.y;
            // Measurements outside 0.3 to 2.5 m are ignored and the last good value is kept. The
            // local player's crouch state decides which value is updated, and the avatar's own
            // state decides which one is returned.
            if (measured > 0.3f && measured < 2.5f)
            {
                if (p.isCrouched)
                {
                    crouchEye = measured;
                    if (!loggedCrouch) { loggedCrouch = true; Mod.Log.Msg($"Avatars: crouched eye height {measured:0.00} m"); }
                }
                else
                {
                    standEye = measured;
                    if (!loggedStand) { loggedStand = true; Mod.Log.Msg($"Avatars: standing eye height {measured:0.00} m"); }
                }
            }
        }
        return crouched ? crouchEye : standEye;
    }

    static bool loggedStand, loggedCrouch;

    // -----------------------------------------------------------------------
    // Names travel in their own message, once per player, rather than in every
    // pose: names don't change, and poses do.
    //
    // The host relays names with the sender's id, as it does poses.
    // -----------------------------------------------------------------------

    static readonly System.Collections.Generic.Dictionary<int, string> names = new();

    /// <summary>What we put in our own name card. The name set in the
    /// preferences; otherwise the Steam name; otherwise "Player".</summary>
    public static string MyName
    {
        get
        {
            var n = Mod.PlayerName.Value?.Trim();
            // Steam is only consulted when the preference is empty or whitespace.
            if (string.IsNullOrEmpty(n) && NestCoop.Transport.SteamApi.Init(out _))
                n = NestCoop.Transport.SteamApi.MyName;
            if (string.IsNullOrEmpty(n)) n = "Player";
            // 24 characters is the limit; HandleInfo clamps incoming names to the same length.
            return n.Length > 24 ? n.Substring(0, 24) : n;
        }
    }

    static byte[] WriteInfo(int id, string name)
        => Net.Write(MsgType.PlayerInfo, w => { w.Write(id); w.Write(name); });

    /// <summary>Client: tell the host what we're called.</summary>
    public static void SendMyName()
        => Net.SendToSession(WriteInfo(-1, MyName), reliable: true);

    /// <summary>Host: everyone already known, when a guest connects.</summary>
    public static void SendNamesTo(int peer)
    {
        // The host's own name always goes first, under id 0. The peer's own entry is skipped.
        Net.SendTo(peer, WriteInfo(HostPlayerId, MyName), true);
        foreach (var (pid, pname) in names)
            if (pid != peer) Net.SendTo(peer, WriteInfo(pid, pname), true);
    }

    public static void HandleInfo(int from, BinaryReader r)
    {
        int id = r.ReadInt32();
        string name = r.ReadString();
        // Whatever arrived, clamp to the same length as our own name.
        if (name.Length > 24) name = name.Substring(0, 24);

        if (Net.Role == Role.Host)
        {
            // Whatever id the sender wrote is replaced, as for poses.
            id = from;
            Net.Broadcast(WriteInfo(id, name), true, exceptPeer: from);
        }

        names[id] = name;
        Mod.Log.Msg($"Avatars: player {id} is '{name}'");
        // If no avatar exists yet, GetOrCreate picks the name up through NameOf when it creates
        // one.
        if (avatars.TryGetValue(id, out var a)) ApplyName(a, id);
    }

    public static string NameOf(int id)
        => names.TryGetValue(id, out var n) ? n : $"Player {id}";

    /// <summary>Add the name tag to an avatar, or update it once we know their name.</summary>
    static void ApplyName(Avatar a, int id)
    {
        if (a.Root == null) return;
        string name = NameOf(id);

        if (a.Label == null)
        {
            a.Label = Text3D.Create(a.Root.transform, name, 0.03f,
                                    Color.Lerp(a.Color, Color.white, 0.35f));
            // Label stays null, so the next ApplyName tries again.
            if (a.Label == null)
                Mod.Log.Warning("Avatars: name tag template not found; no name tags");
        }
        else
            a.Label.text = name;
    }

    public static void OnPeerLeft(int peer)
    {
        // On clients, a departed player's avatar goes only through timeout, RemovePlayer or Reset.
        if (Net.Role == Role.Host) Remove(peer, "left");
    }

    public static void Reset()
    {
        names.Clear();
        // Keys are copied first because Remove modifies the dictionary.
        foreach (int id in avatars.Keys.ToList()) Remove(id, "session ended");
    }

    public static void RemovePlayer(int id, string why) => Remove(id, why);

    static void Remove(int id, string why)
    {
        // A timeout isn't a departure: the player may still be connected, so
        // keep the name they chose rather than reverting to the fallback.
        if (why != "timed out") names.Remove(id);
        // The name is dropped even if there was no avatar to remove.
        if (!avatars.Remove(id, out var a)) return;
        if (a.Root != null) Object.Destroy(a.Root);
        Mod.Log.Msg($"Avatars: removed player {id} ({why})");
    }
}
