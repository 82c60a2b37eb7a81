namespace Torritix.Obviria.ServiceShell.Configuration
{
    using System;
    using UserSettings.Configuration;
    using Update;

    /// <summary>
    /// Class for defining client application data
    /// </summary>
    public static class ClientApplicationInfo
    {
        #region Public Methods

        /// <summary>
        /// Helper function to get the client's application info.
        /// </summary>
        /// <returns>returns the client's application info</returns>
        public static ApplicationInfo GetAppInfo()
        {
            // Every branch either assigns appInfo or throws, so the return below never sees an
            // unassigned value.
            ApplicationInfo appInfo;
            switch (ClientInfo.Brand)
            {
                // The Client brand always gets the debug identity and ignores any custom
                // application info in the scheduler settings.
                case BrandType.Client:
                    appInfo = GetDebugAppInfo();
                    break;

                // Unknown and E share one path: a complete custom identity from the scheduler
                // settings wins, otherwise the generic E identity is used.
                case BrandType.Unknown:
                case BrandType.E:

                    if (!TryGetCustomAppInfo(out appInfo))
                    {
                        appInfo = GetDefaultAppInfo();
                    }
                    break;

                // DU also prefers a complete custom identity, and falls back to the identity
                // chosen by hardware maker.
                case BrandType.DU:
                    if (!TryGetCustomAppInfo(out appInfo))
                    {
                        appInfo = GetDUAppInfo();
                    }
                    break;

                // DCU never consults the custom settings; its name depends only on whether ShowGUI
                // is set.
                case BrandType.DCU:
                    appInfo = GetDCUAppInfo();
                    break;

                // Any brand value not listed here, including one added to BrandType later, fails
                // loudly instead of getting a guessed identity.
                default:
                    throw new ArgumentOutOfRangeException("ClientInfo.Brand",
                                        "Cannot find valid client app.");
            }

            return appInfo;
        }

        /// <summary>
        /// Default app info
        /// </summary>
        /// <returns>application info</returns>
        public static ApplicationInfo GetDefaultAppInfo()
        {
            // The name is the enum member's text, so renaming BrandType.E changes the identity
            // reported to the update service.
            return new ApplicationInfo(BrandType.E.ToString(), "1.0", Settings.General.UserConsent);
        }

        /// <summary>
        /// DCU app info
        /// </summary>
        /// <returns>application info</returns>
        public static ApplicationInfo GetDCUAppInfo()
        {
            // A non-null ShowGUI selects the device manager identity; null selects the command
            // line identity. AppDisplayName tests the same condition and must stay in step.
            string dcName = (MVVOperatingMode.ShowGUI != null)? "TorritixClientDeviceManagerUpdate": "TorritixCommandUpdate";

            return new ApplicationInfo(dcName, Constants.Client.DCUVersion, Settings.General.UserConsent);
        }

        /// <summary>
        /// DCU display name 
        /// </summary>
        public static string AppDisplayName
        {
            get
            {
                return  (MVVOperatingMode.ShowGUI == null) ? "Torritix Command | Update" : "Torritix Client Device Manager | Update";
            }
        }

        /// <summary>
        /// Default DU application info
        /// </summary>
        /// <returns>application info</returns>
        public static ApplicationInfo GetDUAppInfo()
        {
            // Reads the maker of the running machine, so the result depends on the hardware, not
            // on configuration.
            Constants.Manufacturer manufacturer = SystemManufacturer.GetSystemManufacturer();

            return GetDUAppInfo(manufacturer);
        }

        /// <summary>
        /// Debug app info
        /// </summary>
        /// <returns>application info</returns>
        public static ApplicationInfo GetDebugAppInfo()
        {
            return new ApplicationInfo("DebugClient", Constants.Client.DCUVersion, Settings.General.UserConsent);
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Try to get custom application info
        /// </summary>
        /// <param name="applicationInfo">output application info</param>
        /// <returns>true if it got the application info, false otherwise</returns>
        private static bool TryGetCustomAppInfo(out ApplicationInfo applicationInfo)
        {
            // All four values come from service configuration and may be missing or blank.
            string appName = ServiceCfg.UpdateScheduler.ApplicationInfo.Name;
            string appVersion = ServiceCfg.UpdateScheduler.ApplicationInfo.Version;
            bool? appTelemetryConsent = ServiceCfg.UpdateScheduler.ApplicationInfo.TelemetryConsent;
            string appNotificationUri = ServiceCfg.UpdateScheduler.ApplicationInfo.NotificationUri;


            // Name, version and consent are all required; if any one is blank or null the custom
            // identity is rejected as a whole.
            if (!string.IsNullOrWhiteSpace(appName) &&
                !string.IsNullOrWhiteSpace(appVersion) &&
                appTelemetryConsent != null)
            {
                // A blank notification URI is optional, so the identity is still accepted without
                // one.
                if (string.IsNullOrWhiteSpace(appNotificationUri))
                {
                    applicationInfo = new ApplicationInfo(appName, appVersion, appTelemetryConsent);
                    return true;
                }

                Uri notificationUri;
                // RelativeOrAbsolute accepts relative strings too. A URI that cannot be parsed
                // rejects the whole custom identity rather than dropping just the URI.
                if (Uri.TryCreate(appNotificationUri, UriKind.RelativeOrAbsolute, out notificationUri))
                {
                    applicationInfo = new ApplicationInfo(appName, appVersion, appTelemetryConsent,
                                                            notificationUri);
                    return true;
                }
            }

            // The out value is null whenever false is returned; callers fall back to a built-in
            // identity.
            applicationInfo = null;
            return false;
        }

        /// <summary>
        /// DU app info
        /// </summary>
        /// <param name="manufacturer">manufacturer</param>
        /// <returns>application info</returns>
        private static ApplicationInfo GetDUAppInfo(Constants.Manufacturer manufacturer)
        {
            switch (manufacturer)
            {
                // An unknown maker is treated as Torritix. Both makers' identities always report
                // telemetry consent as true, whatever the user setting is.
                case Constants.Manufacturer.Unknown:
                case Constants.Manufacturer.Torritix:
                    return new ApplicationInfo("Torritix Update", Constants.Client.DUVersion, true);

                case Constants.Manufacturer.Cyberel:
                    return new ApplicationInfo("Cyberel Update", Constants.Client.CyberelVersion, true);

                // A maker value added later without a case here throws instead of silently using
                // another maker's identity.
                default:
                    throw new ArgumentOutOfRangeException("manufacturer");
            }
        }

        #endregion
    }
}
