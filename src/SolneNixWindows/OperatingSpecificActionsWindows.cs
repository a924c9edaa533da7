/*
 * Turns starting at user logon on and off through a value in the current user's Run registry key,
 * which holds the quoted executable path. The add and remove methods log failures instead of
 * throwing.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;


namespace SolneNix
{
    public class WindowsSpecificActions : IOSSpecificActions
    {
        private const string APPLICATION_REGISTRY_NAME = "SolneNix";

        public void AddApplicationToStartup()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    // The surrounding quotes keep an executable path that contains spaces together
                    // as one command.
                    rk.SetValue(APPLICATION_REGISTRY_NAME, "\"" + Application.ExecutablePath + "\"");
                }
            }
            catch (Exception e)
            {
                Logger.error("Unable to set Run registry value" + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException?.ToString());
            }

        }

        public void RemoveApplicationFromStartup()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    // Passing false means removing a value that is already absent is not an error.
                    rk.DeleteValue(APPLICATION_REGISTRY_NAME, false);
                }
            }
            catch (Exception e)
            {
                Logger.error("Unable to delete Run registry value" + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException?.ToString());
            }
        }

        public bool ApplicationAutoStartupEnabled()
        {
            // Unlike the two methods above, nothing is caught here, so a registry error reaches
            // the caller.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                if (rk.GetValue(APPLICATION_REGISTRY_NAME, null) != null)
                {
                    return true;

                }
            }
            return false;
        }

        public bool ApplicationAutoStartupSupported()
        {
            return true;
        }
    }
}
