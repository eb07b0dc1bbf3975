/*
 * Contract to start and stop the embedded HTTP server; no arguments or results.
 */
namespace Plugin.App.Interfaces
{
    public interface INancyServer
    {
        void StartServer();
        void StopServer();
    }
}
