/*
 * Checks three rules against the loaded scene, in-process: how scene objects get ids and resolve
 * back, how the version key is built and every mismatch explained, and which object ids count as
 * shared between players. The class is in the "InProcess" collection, so its tests never run in
 * parallel with the others that rely on the same initialised state.
 */
using UnityEngine;

namespace NestCoop.Tests;

/// <summary>The rules the session jobs rest on: the version key, the shared-object policy and ids.</summary>
[Collection("InProcess")]
public class RuleTests
{
    public RuleTests() => InProcess.Init();

    [Fact]
    public void IdsRoundTripThroughTheSceneEvenForSameNamedSiblings()
    {
        // Last() takes the second of two sibling objects both named Gun, so its id carries the
        // index suffix #1. Asking for #2 must give nothing, and a trailing ~1 still resolves to
        // the same transform.
        var second = Registry.All<Il2Cpp.GunController>().Last();
        string id = Ids.Of(second);
        Assert.Equal("Master Turret Scene:Turret/Guns/Gun#1", id);
        Assert.True(Ids.ResolveTransform(id) == second.transform);
        Assert.True(Ids.ResolveTransform(id + "~1") == second.transform);
        Assert.Null(Ids.ResolveTransform("Master Turret Scene:Turret/Guns/Gun#2"));
        Assert.Null(Ids.ResolveTransform("Nowhere:Turret"));
    }

    [Fact]
    public void VersionKeyNamesTheModAndGameBuildAndExplainsEveryMismatch()
    {
        // The third part pairs the application version with the first eight characters of the
        // build GUID, so two builds with the same version string still differ.
        string build = Application.version + "/" + Application.buildGUID[..8];
        Assert.Equal("NestCoop|0.9.10|" + build, VersionCheck.Key);
        Assert.Equal("Version mismatch — NestCoop: host has 0.9.9, you have 0.9.10. Both players need the same versions.",
            VersionCheck.Explain("NestCoop|0.9.9|" + build));
        Assert.Contains("game build: host has 2.0, you have " + build, VersionCheck.Explain("NestCoop|0.9.10|2.0"));
        // An old dash-form key still yields its mod version, and its game build is reported as
        // unknown.
        Assert.Contains("NestCoop: host has 0.8, you have 0.9.10; game build: host has unknown (older NestCoop)", VersionCheck.Explain("NestCoop-0.8"));
        Assert.Contains("host key 'NestCoop|0.9.10|" + build + "|x'", VersionCheck.Explain("NestCoop|0.9.10|" + build + "|x"));
        Assert.Equal("The session is full (host's MaxPlayers).", VersionCheck.ExplainReject(VersionCheck.Full));
        Assert.Equal("The host removed you from the session.", VersionCheck.ExplainReject(VersionCheck.Kicked));
        Assert.StartsWith("Version mismatch", VersionCheck.ExplainReject("NestCoop|1.0|" + build));
        Assert.True(VersionCheck.LooksLikeNestCoop("NestCoop-0.8"));
        Assert.False(VersionCheck.LooksLikeNestCoop("SomethingElse|1"));
        Assert.False(VersionCheck.LooksLikeNestCoop(null));
    }

    [Fact]
    public void OnlyObjectsOutsideThePlayersOwnPlacesAreShared()
    {
        Assert.True(SyncPolicy.IsShared("Master Turret Scene:Turret/Panel/Fire Button"));
        Assert.False(SyncPolicy.IsShared("Main Menu:Main Camera/Options Menu Parent/x"));
        // Barbet/Cam is private but Barbet/MyCam is shared, so matching is on whole path segments
        // rather than prefixes. An id with no scene prefix, as on the last line, is not shared.
        Assert.False(SyncPolicy.IsShared("S:Barbet/Cam/x"));
        Assert.True(SyncPolicy.IsShared("S:Barbet/MyCam/x"));
        Assert.False(SyncPolicy.IsShared("S:Desk/Operating Manual Page 2"));
        Assert.False(SyncPolicy.IsShared("S:Turret/Colliders/.Collider.008/NestCoop Terminal/NestCoop Terminal"));
        Assert.False(SyncPolicy.IsShared("Record Player/Play Button"));
    }
}
