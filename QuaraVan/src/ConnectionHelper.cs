/*
 * Adds identifying User-Agent and device headers to the shared Connection.HttpClient once per
 * process. A lock and a flag make repeated or concurrent Init calls add nothing a second time.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;

namespace QuaraVan
{
    public static class ConnectionHelper
    {
        private static bool connectionInitialized;
        private static readonly object syncLock = new object();

        public static void Init()
        {
            lock (syncLock)
            {
                if (connectionInitialized)
                {
                    return;
                }

                var c = Connection.HttpClient;

                // The first product token names the assembly that called Init. Whitespace is
                // removed because a product token can't contain spaces and ProductInfoHeaderValue
                // rejects one that does.
                var name = new AssemblyName(Assembly.GetCallingAssembly().FullName);
                c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(RemoveWhitespaces(name.Name), name.Version.ToString()));

                c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("QuaraVanLibNET", Environment.OSVersion.Version.ToString()));
                c.DefaultRequestHeaders.Add("x-device-os", "pc/" + Environment.OSVersion.Version);
                c.DefaultRequestHeaders.Add("x-device-type", "desktop");

                // The flag covers the client present at this moment; a client assigned to
                // Connection.HttpClient afterwards gets none of these headers.
                connectionInitialized = true;
            }
        }

        private static string RemoveWhitespaces(string str)
        {
            return new string(str.Where(c => !Char.IsWhiteSpace(c)).ToArray());
        }
    }
}
