namespace TDCSLib
{
    /// <summary>
    /// TDCSのモジュール（ログファイル名を決める）。
    /// </summary>
    public enum TdCsModule
    {
        TdCsSvc,
        TdCsCommSvc,
        TdCsRegistrationTool,
        CheckSvc,
        TdLockScreen,
        TdCsInform,
        TdCsUserAgent
    }

    /// <summary>
    /// 動作の要因（ActionFactorExt.DisplayNamesと同じ順）。
    /// </summary>
    public enum ActionFactor
    {
        Unknown,
        DefaultGatewayAddress,
        Ssid,
        Location,
        UsbKey,
        RecoveredCondition,
        WrongLogonPassword,
        LostNetworkConnection,
        SdCard,
        OffHour,
        RemoteLock,
        RemoteWipe,
        RemoteUnlock,
        InternalInconsistency,
        LockTimeout,
        UnauthorizedWifi,
        PollingTimeout,
        RemoteCommand,
        TemporaryUnlock,
        Unregistered,
        SuperKey,
        RemovedUnlockKey,
        SimCardRemoved,
        SimCardReplaced,
        WwanAdapterError
    }

    /// <summary>
    /// 動作の種類（TdCsActionsTypeExt.DisplayNamesと同じ順）。
    /// </summary>
    public enum TdCsActionsType
    {
        Unknown,
        HidLock,
        HidUnlock,
        SystemShutdown,
        EraseData,
        RemovedWifiProfile,
        RemovedBitLockerKeyProtectors,
        Other
    }

    /// <summary>
    /// プロキシーの種類（レジストリのProxyType）。
    /// </summary>
    public enum ProxyType
    {
        NoProxy = 0,
        OsSetting = 1,
        UseSpecific = 2
    }
}
