/*
 * WCF service contract through which a client queries and controls the connector. It reads the
 * event log, config and links, authenticates and lists sites, and links the connector. It also
 * tests and saves proxy settings, restarts monitors and shuts the connector down. Some operations
 * are asynchronous and return Tasks.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PELDERIX.LocalConnector.Models.Interfaces
{
    [ServiceContract(Namespace = "http://api.renravik.com/")]
    public interface IGSSApiService
    {
        [OperationContract]
        List<EventMessage> EventLog();

        [OperationContract]
        Task<AuthResponse> Authenticate(string username, string password);

        [OperationContract]
        Task<List<UserSite>> Sites();

        [OperationContract]
        bool Connect();

        [OperationContract]
        bool IsLinked();

        [OperationContract]
        AppConfig Config();

        [OperationContract]
        List<IntegrationLink> Links();

        [OperationContract]
        void Shutdown();

        /// <summary>
        /// Takes the same proxy fields as SaveProxySettings but returns a string rather than a
        /// bool.
        /// </summary>
        [OperationContract]
        Task<string> TestConnection(bool proxyNone, bool hasProxyAutoDetect, bool hasProxyManual, string server, string port, string username, string password, string domain);

        [OperationContract]
        bool SaveProxySettings(bool ProxyNone, bool HasProxyAutoDetect, bool HasProxyManual, string Server, string Port, string Username, string Password, string Domain);

        [OperationContract]
        bool RestartMonitors();
    }
}
