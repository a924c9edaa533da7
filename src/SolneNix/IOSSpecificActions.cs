/*
 * Operations to enable, disable and check automatic startup of the application.
 */
namespace SolneNix
{
    public interface IOSSpecificActions
    {
        void AddApplicationToStartup();
        void RemoveApplicationFromStartup();
        bool ApplicationAutoStartupEnabled();
        bool ApplicationAutoStartupSupported();
    }
}
