/*
 * Declares notifications for application configuration changes, one method per setting: throttle
 * type and rate, CPU usage, email, log level, thin backups, file-list saving, license,
 * auto-update, and network-interface or wireless restrictions. AppConfigLicenseInfoChanged passes
 * no value.
 */
namespace Selrinor {
    public interface AppConfigListener {
        void AppConfigSelectedThrottleTypeChanged(HTTPThrottleType theThrottleType);
        void AppConfigThrottleKBPSChanged(int theThrottleKBPS);
        void AppConfigCpuUsageChanged(int theCpuUsage);
        void AppConfigEmailConfigChanged(EmailConfig theEmailConfig);
        void AppConfigLogLevelChanged(int theLogLevel);
        void AppConfigThinBackupsChanged(bool theThinBackups);
        void AppConfigSaveUploadFileListsChanged(bool theSaveFileLists);
        void AppConfigLicenseInfoChanged();
        void AppConfigAutoUpdateChanged(bool autoUpdate);
        void AppConfigUseSpecificNetworkInterfacesChanged(bool useSpecificNetworkInterfaces);
        void AppConfigUseSpecificWirelessNetworksChanged(bool useSpecificWifiNetwork);
    }
}
