using MelonLoader;

namespace NestCoop.Tests;

/// <summary>
/// The mod and the stand-in world in this test process, for tests of the rules the jobs rest on.
/// They share static state, so every such test is in this one collection, run one at a time.
/// </summary>
[CollectionDefinition("InProcess", DisableParallelization = true)]
public class InProcess
{
    static bool ready;

    /// <summary>Loads the mod's preferences and log, and the stand-in's scenes, once per test run.</summary>
    public static void Init()
    {
        if (ready) return;
        ready = true;
        var mod = new Mod { LoggerInstance = new MelonLogger.Instance("NestCoop") };
        mod.OnInitializeMelon();
        IronNest.World.BuildMainMenu();
        IronNest.World.BuildTurretScene();
    }
}
