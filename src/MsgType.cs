namespace NestCoop
{
    /// <summary>
    /// The first byte of every message (Net.Write). Net.OnReceived routes each one to the module
    /// that reads the rest, so both ends must be the same NestCoop version.
    /// </summary>
    internal enum MsgType : byte
    {
        ButtonPress = 1, ReloadState, ControlValue, ControlGrab, TurretState,
        MissionState, MissionEvent, MissionCheckpoint, ResyncRequest,
        ShellFired, EntityState, TurretMove, ValveDamage,
        PlayerInfo, PlayerPose, PlayerLeft, ItemState,
    }
}
