namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// What a configuration round did to one plug-in.
    /// </summary>
    internal enum PluginConfigurationState
    {
        NoChange,
        NeedRestart,
        NeedForcedRestartOnNextLogin,
        PostponedAwaitingConfigEngineUpdate,
        PostponedAwaitingPluginUpdate
    }
}
