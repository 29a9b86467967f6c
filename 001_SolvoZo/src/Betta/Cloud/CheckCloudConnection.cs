using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.Cloud
{
    /// <summary>
    /// The steps of the cloud connection test (OptimusCloudConnectionTest): a network, the cloud
    /// server's name resolved, the server answering, and its API and instrument channel answering.
    /// Each gives whether it passed and the text to show.
    /// </summary>
    public static class CheckCloudConnection
    {
        public static Tuple<bool, String> NetworkCheck()
        {
            bool up = NetworkInterface.GetIsNetworkAvailable();
            return Result(up);
        }

        /// <summary>The cloud server's host name (from the settings) resolves.</summary>
        public static Tuple<bool, String> InternetCheck()
        {
            try
            {
                Uri server = new Uri(OptimusCloud.ServerAddress);
                if (server.HostNameType != UriHostNameType.Dns)
                {
                    return Result(true);
                }
                return Result(Dns.GetHostAddresses(server.DnsSafeHost).Length > 0);
            }
            catch (Exception)
            {
                return Result(false);
            }
        }

        /// <summary>The cloud server answers at all.</summary>
        public static Tuple<bool, String> IsConnectedAbleToOptimusCloud()
        {
            return Result(Get("") != null);
        }

        /// <summary>The cloud server's API answers without error.</summary>
        public static Tuple<bool, String> CloudCommunicationCheck()
        {
            HttpStatusCode? status = Get("");
            return Result(status.HasValue && (int)status.Value < 500);
        }

        /// <summary>The instruments' channel on the cloud server answers without error.</summary>
        public static Tuple<bool, String> DynamicCommunicationCheck()
        {
            HttpStatusCode? status = Get("dynamic/");
            return Result(status.HasValue && (int)status.Value < 500);
        }

        private static HttpStatusCode? Get(string path)
        {
            try
            {
                using (HttpResponseMessage response = Task.Run(() => OptimusCloud.Send(null, HttpMethod.Get, path, null)).GetAwaiter().GetResult())
                {
                    return response.StatusCode;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Tuple<bool, String> Result(bool passed)
        {
            return new Tuple<bool, String>(passed, passed ? Language.OK : Language.Failed);
        }
    }
}
