/*
 * Finds the machine's manufacturer in one of two ways and maps the resulting string to a
 * Constants.Manufacturer value, with Unknown as the fallback. The first way reads the single WMI
 * computer-system instance directly; the second goes through a resilient service invoker. It also
 * reads setup state from the registry to tell whether the image is in audit mode, whether OOBE is
 * running, and whether the hour after the recorded OOBE completion has passed.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Torritix.Obviria.Logger;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    public static class SystemManufacturer
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(SystemManufacturer));
        private static readonly object _InvokerSync = new object();
        /// <summary>
        /// The module name constant can be used before its declaration because const fields are
        /// compile-time constants.
        /// </summary>
        private static readonly ServiceShell.Core.ResilientServiceInvoker<WindowsManagement.IComputerSystem> _ComputerSystemInvoker = new ServiceShell.Core.ResilientServiceInvoker<WindowsManagement.IComputerSystem>(WindowsManagementPrincipalServiceModule, _InvokerSync);

        private const string WindowsManagementPrincipalServiceModule = "WindowsManagement.Principal";

        public static Constants.Manufacturer GetSystemManufacturer()
        {
            try
            {
                // Single() throws when there are zero instances or more than one, so the catch
                // logs the error and the method returns Unknown.
                FrameworkCore.WMI.ComputerSystem comp = FrameworkCore.WMI.ComputerSystem.GetInstances().Cast<FrameworkCore.WMI.ComputerSystem>().Single();
                String manufacturer = WindowsManagement.ComputerSystemHelper.MapToManufacturer(comp.Manufacturer, comp.OEMStringArray);
                return ManufacturerFromString(manufacturer);
            }
            catch (Exception e)
            {
                _Logger.Error(e.Message, e);
            }

            return Constants.Manufacturer.Unknown;
        }
        public static Constants.Manufacturer GetSystemManufacturerViaService()
        {
            return _ComputerSystemInvoker.Invoke<Constants.Manufacturer>(computerSystem =>
            {
                var manufacturerString = computerSystem.GetManufacturer();
                return ManufacturerFromString(manufacturerString);
            }, true);
        }

        private static Constants.Manufacturer ManufacturerFromString(string manufacturerString)
        {
            // The service reports a failure as a string containing "Exception:" instead of
            // throwing, so that case is logged and mapped to Unknown. A null string skips this
            // check and also ends as Unknown.
            if (manufacturerString != null && manufacturerString.IndexOf("Exception:") >= 0)
            {
                _Logger.Error("Service " + manufacturerString);
                return Constants.Manufacturer.Unknown;
            }

            _Logger.Info("The computer manufacturer is '" + manufacturerString + "'");
            // Matching is exact and case-sensitive, so "torritix" or "Torritix Inc." both give
            // Unknown.
            if ("Alienware".Equals(manufacturerString))
            {
                return Constants.Manufacturer.Alienware;
            }
            if ("Torritix".Equals(manufacturerString))
            {
                return Constants.Manufacturer.Torritix;
            }
            return Constants.Manufacturer.Unknown;
        }
    }

    public static class SystemStartMode
    {
        private const string IMAGE_STATE = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State\ImageState";
        /// <summary>
        /// Any ImageState other than IMAGE_STATE_COMPLETE (compared case-insensitively) counts as
        /// audit mode, including the reseal-to-OOBE states. A missing value throws
        /// ArgumentException.
        /// </summary>
        public static bool AuditMode
        {
            get
            {
                string state = (string)Storage.Registry.GetValue(IMAGE_STATE, null);
                if (state == null)
                {

                    throw new ArgumentException("Cannot get AuditMode state.");
                }
                // IMAGE_STATE_COMPLETE
                // IMAGE_STATE_UNDEPLOYABLE
                // IMAGE_STATE_GENERALIZE_RESEAL_TO_OOBE
                // IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE
                // IMAGE_STATE_SPECIALIZE_RESEAL_TO_AUDIT
                // IMAGE_STATE_GENERALIZE_RESEAL_TO_AUDIT
                // IMAGE_STATE_RESEAL_TO_OOBE
                // IMAGE_STATE_RESEAL_TO_AUDIT
                // IMAGE_STATE_INVALID
                return !state.Equals("IMAGE_STATE_COMPLETE", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private const string OOBE_REGISTRY = @"HKEY_LOCAL_MACHINE\SYSTEM\Setup\OOBEInProgress";
        public static bool OOBEInProgress
        {
            get 
            {
                // The default of -1 marks a missing value. Unboxing with (int) throws
                // InvalidCastException if the stored value is not an int.
                int val = (int)Storage.Registry.GetValue(OOBE_REGISTRY, -1);
                if (val == -1)
                {
                    throw new ArgumentException("Cannot get OOBE state.");
                }
                // Any stored value other than 1, for example 0, means OOBE is not in progress.
                return val == 1;
            }
        }

        private const int POST_OOBE_QUIET_PERIOD_SECS = 3600;

        public static bool QuietPeriodPostOOBE
        {
            get
            {
                // With no completion timestamp stored this reads DateTime.MinValue, which gives
                // false.
                DateTime oobeCompleteTimestamp = ServiceCfg.UpdateScheduler.OOBECompleteTimestamp;
                TimeSpan elapsed = DateTime.Now - oobeCompleteTimestamp;
                // For example, a completion 20 minutes ago gives 1200 < 3600, which is true. A
                // timestamp in the future gives a negative elapsed time, which is also true.
                return elapsed.TotalSeconds < POST_OOBE_QUIET_PERIOD_SECS;
            }
        }
    }
}
