using System;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// An instrument is reached through the instrument command service (ICS) when its address is
    /// the web address of that service (http or https) instead of a host name or IP address of
    /// its own.
    /// </summary>
    public static class IcsHelper
    {
        public static bool IsUsingIcs(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The service's base address, ending in a slash, to which a hub name is added.
        /// </summary>
        public static string GetServer(string address)
        {
            return address.EndsWith("/") ? address : address + "/";
        }
    }
}
