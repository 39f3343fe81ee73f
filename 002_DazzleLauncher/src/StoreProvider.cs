/*
 * Fetches a resource's .rad text from a store over HTTP. A transport failure comes back as
 * CommsError, which keeps the WebException as its inner exception and flags a cancelled request or
 * a trust or secure-channel failure.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Text;

namespace Dazzle.Model
{
    public interface IProvider
    {
    }

    public interface IRADProvider
    {
        string GetRadFile(string internalResourceId, bool bypassCache);
    }

    /// <summary>
    /// A failed exchange with the store; a cancelled request and a certificate failure are told
    /// apart.
    /// </summary>
    public class CommsError : Exception
    {
        public CommsError(WebException inner) : base(inner.Message, inner)
        {
            WasCancelled = inner.Status == WebExceptionStatus.RequestCanceled;
            WasCertificateError = inner.Status == WebExceptionStatus.TrustFailure ||
                                  inner.Status == WebExceptionStatus.SecureChannelFailure;
        }

        public bool WasCancelled { get; }
        public bool WasCertificateError { get; }
    }
}

namespace Dazzle.ResourceProvider
{
    using Dazzle.Model;

    /// <summary>
    /// The store at an address: a resource's .rad text is &lt;storeAddress&gt;/&lt;internalResourceId&gt;.rad.
    /// </summary>
    public class StoreProvider : IProvider, IRADProvider
    {
        private readonly Uri store;

        public StoreProvider(string storeAddress)
        {
            store = new Uri(storeAddress.TrimEnd('/') + "/");
        }

        public string GetRadFile(string internalResourceId, bool bypassCache)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (bypassCache)
                {
                    // NoCacheNoStore skips the cache both for reading and for storing the
                    // response.
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                }
                try
                {
                    // Escaping keeps the id inside one path segment, so "a b" becomes "a%20b.rad".
                    return client.DownloadString(new Uri(store, Uri.EscapeDataString(internalResourceId) + ".rad"));
                }
                catch (WebException e)
                {
                    throw new CommsError(e);
                }
            }
        }
    }
}
