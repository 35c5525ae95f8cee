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
        var second = Registry.All<Il2Cpp.GunController>().Last();
        string id = Ids.Of(second);
        Assert.Equal("Master Turret Scene:Turret/Guns/Gun#1", id);
        Assert.True(Ids.ResolveTransform(id) == second.transform);
        Assert.Null(Ids.ResolveTransform("Master Turret Scene:Turret/Guns/Gun#2"));
        Assert.Null(Ids.ResolveTransform("Nowhere:Turret"));
    }
}
