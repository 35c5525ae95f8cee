// Stand-in for IRON NEST's missions: operations and missions as assets, the mission manager's
// phases, the fire mission laid out from its seed, checkpoints (MissionSaveData) and the
// leaderboard.
using System;
using System.Collections.Generic;
using System.Linq;
using IronNest;
using UnityEngine;

namespace Il2CppSleepyNodes
{
    public class OperationGraph : UnityEngine.Object
    {
        public string OperationID;
        public List<MissionGraph> Missions = new();
    }

    public class MissionGraph : UnityEngine.Object
    {
        public string MissionID;
        public int EntityCount = 4;
    }
}

namespace Il2Cpp
{
    using Il2CppSleepyNodes;

    public enum MapEntityStates { Hidden, Spotted, Targeted, Destroyed }

    public class MapEntity : Il2CppSystem.Object
    {
        public string ID;
        public string Kind;
        public float X, Z;
        public MapEntityStates State;
        public int Health, Armour;
        public MapEntity Copy() => (MapEntity)MemberwiseClone();
        public override string ToString() => $"{ID} {Kind} at ({X:0},{Z:0}) {State} hp={Health} armour={Armour}";
    }

    /// <summary>The mission's map: its entities, laid out from the seed (or the designer's fixed seed).</summary>
    public class FireMission : MonoBehaviour
    {
        public static FireMission Instance { get; private set; }
        public bool useFixedSeed;
        public int fixedSeed;
        public int seed;
        public Il2CppSystem.Collections.Generic.Dictionary<string, MapEntity> Entities = new();
        static readonly string[] Kinds = { "Artillery", "Tank", "Bunker", "Convoy", "Radar" };
        void Awake() => Instance = this;

        public void GenerateMission()
        {
            seed = useFixedSeed ? fixedSeed : Environment.TickCount ^ Guid.NewGuid().GetHashCode();
            var rng = new System.Random(seed);
            Entities.Clear();
            int n = MissionManager.Instance?.CurrentMission?.EntityCount ?? 4;
            for (int i = 1; i <= n; i++)
            {
                var e = new MapEntity { ID = "E" + i, Kind = Kinds[rng.Next(Kinds.Length)], X = rng.Next(0, 1000), Z = rng.Next(0, 1000) };
                e.Health = e.Kind == "Bunker" ? 200 : 100;
                e.Armour = rng.Next(0, 50);
                Entities[e.ID] = e;
            }
            Console.WriteLine($"[game] mission generated with seed {seed}: {Entities.Count} entities");
        }

        public bool TryGetMapEntity(string id, ref MapEntity entity) => Entities.TryGetValue(id, out entity);
        public void SetEntityState(MapEntity entity, MapEntityStates state) => entity.State = state;
    }

    /// <summary>A checkpoint: the mission's entities and where its items lie.</summary>
    public class MissionSaveData : Il2CppSystem.Object
    {
        public string OperationID, MissionID, Hash;
        public int Seed;
        public List<MapEntity> Entities = new();
        public Dictionary<string, MissionSaveManager.DraggableSurfaceSaveState> Items = new();
    }

    public class MissionCheckpointFingerprint
    {
        public static bool TryGetCurrentHash(MissionGraph mission, ref string hash)
        {
            if (mission == null) return false;
            hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(mission.MissionID)))[..12];
            return true;
        }
    }

    public static class ProgressionSaveUtility
    {
        public static Il2CppNewtonsoft.Json.JsonSerializerSettings JsonSettings { get; } = new();
    }

    public class MissionSaveManager : MonoBehaviour
    {
        public static MissionSaveManager Instance { get; private set; }
        /// <summary>The last checkpoint saved, which Resume loads.</summary>
        public MissionSaveData Saved;
        void Awake() => Instance = this;

        /// <summary>Where an item lies on a drag surface: the surface's name and the local position.</summary>
        public class DraggableSurfaceSaveState : Il2CppSystem.Object
        {
            public string Surface;
            public float X, Y, Z;
        }

        public MissionSaveData Capture(MissionManager mm, string hash)
        {
            var fm = FireMission.Instance;
            var data = new MissionSaveData { OperationID = mm.CurrentOperation?.OperationID, MissionID = mm.CurrentMission?.MissionID, Hash = hash, Seed = fm?.seed ?? 0 };
            if (fm != null) data.Entities = fm.Entities.items.Values.Select(e => e.Copy()).ToList();
            foreach (var item in UnityEngine.Object.FindObjectsByType<DraggableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (item.GetComponent<MissionSaveIdentity>() is { } id && CaptureDraggableSurfaceState(item) is { } st) data.Items[id.Id] = st;
            return data;
        }

        internal void Restore(MissionSaveData data)
        {
            var fm = FireMission.Instance;
            if (fm != null)
            {
                fm.seed = data.Seed;
                fm.Entities.Clear();
                foreach (var e in data.Entities) fm.Entities[e.ID] = e.Copy();
            }
            var surfaces = UnityEngine.Object.FindObjectsByType<DragSurface>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var item in UnityEngine.Object.FindObjectsByType<DraggableItem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (item.GetComponent<MissionSaveIdentity>() is { } id && data.Items.TryGetValue(id.Id, out var st)) RestoreDraggableSurfaceState(item, st, surfaces);
            Console.WriteLine($"[game] checkpoint restored: {data.MissionID}, {data.Entities.Count} entities");
        }

        public static DraggableSurfaceSaveState CaptureDraggableSurfaceState(DraggableItem item)
        {
            if (item.CurrentLocation != DraggableItem.ItemLocation.Surface || item.surfaceRef == null) return null;
            var p = item.transform.localPosition;
            return new DraggableSurfaceSaveState { Surface = item.surfaceRef.name, X = p.x, Y = p.y, Z = p.z };
        }

        public static void RestoreDraggableSurfaceState(DraggableItem item, DraggableSurfaceSaveState state,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<DragSurface> surfaces)
        {
            var surface = surfaces.FirstOrDefault(s => s != null && s.name == state.Surface);
            if (surface == null) return;
            item.PlaceOn(surface, new Vector3(state.X, state.Y, state.Z));
        }
    }

    /// <summary>Walks MainMenu → OperationMap → MissionActive and back.</summary>
    public class MissionManager : MonoBehaviour
    {
        public enum GamePhase : byte { MainMenu, OperationMap, MissionActive }
        public enum Verdict { None, Complete, Failed }

        public static MissionManager Instance { get; private set; }
        public GamePhase CurrentPhase { get; private set; }
        public OperationGraph CurrentOperation { get; private set; }
        public MissionGraph CurrentMission { get; private set; }
        public bool Finished { get; private set; }
        public Verdict Result { get; private set; }
        void Awake() => Instance = this;

        public void StartOperation(OperationGraph operation, MissionGraph mission)
        {
            CurrentOperation = operation;
            LoadMission(mission);
        }

        public void StartOperation(OperationGraph operation, MissionGraph mission, MissionSaveData checkpoint)
        {
            CurrentOperation = operation;
            LoadMission(mission, checkpoint != null, checkpoint);
        }

        public void LoadMission(MissionGraph mission, bool fromCheckpoint = false, MissionSaveData checkpoint = null)
        {
            CurrentMission = mission;
            Finished = false;
            Result = Verdict.None;
            Console.WriteLine($"[game] loading mission {mission?.MissionID}{(fromCheckpoint ? " from a checkpoint" : "")}");
            FireMission.Instance?.GenerateMission();
            if (checkpoint != null) MissionSaveManager.Instance?.Restore(checkpoint);
            SetPhase(GamePhase.MissionActive);
            StartMissionRuntime();
        }

        public void StartMissionRuntime() => Console.WriteLine($"[game] mission {CurrentMission?.MissionID} running");

        public void ResumeOperation()
        {
            var saved = MissionSaveManager.Instance?.Saved;
            if (saved == null) { Console.WriteLine("[game] no checkpoint to resume"); return; }
            var op = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<OperationGraph>()).OfType<OperationGraph>().FirstOrDefault(o => o.OperationID == saved.OperationID);
            var mission = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<MissionGraph>()).OfType<MissionGraph>().FirstOrDefault(m => m.MissionID == saved.MissionID);
            if (mission == null) return;
            CurrentOperation = op;
            LoadMission(mission, true, saved);
        }

        /// <summary>Restarts the current mission, from its saved checkpoint when there is one.</summary>
        public void ReloadCurrentMission()
        {
            if (CurrentMission == null) return;
            var saved = MissionSaveManager.Instance?.Saved;
            if (saved != null && saved.MissionID == CurrentMission.MissionID) LoadMission(CurrentMission, true, saved);
            else LoadMission(CurrentMission);
        }

        public void SetPhase(GamePhase phase) => CurrentPhase = phase;

        public void ReturnToMap() { CurrentMission = null; SetPhase(GamePhase.OperationMap); }
        public void EnterBrowsingMap() => SetPhase(GamePhase.OperationMap);
        public void EndOperationAndReturnToMenu() { CurrentMission = null; CurrentOperation = null; SetPhase(GamePhase.MainMenu); }

        /// <summary>Ends the mission and submits the score, unless the player opted out of leaderboards.</summary>
        public void FinishMission()
        {
            Finished = true;
            int score = FireMission.Instance?.Entities.items.Values.Count(e => e.State == MapEntityStates.Destroyed) * 100 ?? 0;
            Console.WriteLine($"[game] mission {CurrentMission?.MissionID} finished, score {score}");
            if (LeaderboardManager.Instance != null && !LeaderboardManager.Instance.get_OptOut())
                SteamLeaderboardScoreController.Instance?.SubmitScoreInternal(score);
        }

        public void MarkMissionComplete(bool forceSetState) => Mark(Verdict.Complete, forceSetState);
        public void MarkMissionFailed(bool forceSetState) => Mark(Verdict.Failed, forceSetState);

        void Mark(Verdict v, bool force)
        {
            if (Result != Verdict.None && !force) return;
            Result = v;
            Console.WriteLine($"[game] mission {CurrentMission?.MissionID} marked {v}");
        }
    }

    public class LeaderboardManager : MonoBehaviour
    {
        public static LeaderboardManager Instance { get; private set; }
        /// <summary>The player's own leaderboard opt-out setting.</summary>
        public bool optOut;
        void Awake() => Instance = this;
        public bool get_OptOut() => optOut;
    }

    public class SteamLeaderboardScoreController : MonoBehaviour
    {
        public static SteamLeaderboardScoreController Instance { get; private set; }
        public int Submits;
        void Awake() => Instance = this;
        public void SubmitScoreInternal(int score) { Submits++; Console.WriteLine($"[game] leaderboard score {score} submitted"); }
    }
}
