/*
 * Fetches a URL with an asynchronous HTTP GET and hands the whole response body as bytes, with the
 * request URL, to the handler given at construction. Get starts the request and
 * GetResponseCallback reads the reply; a null byte array means failure, whether from an empty URL,
 * a status other than 200 or a WebException.
 */
using System;
using System.Net;
using Microsoft.Phone.Controls;
using System.Runtime.Serialization.Json;
using System.IO;
using DropNet;

namespace TXTReader.Reader
{
    public sealed class WebClient
    {
        #region Private Fields
        private static string METHOD_GET = "GET";
        #endregion

        #region Public Methods

        public delegate void ReponseBinaryHandler(byte[] _content, string _url);
        private ReponseBinaryHandler responseBinaryHandler;

        public WebClient(ReponseBinaryHandler _responseBinaryHandler)
        {
            responseBinaryHandler = _responseBinaryHandler;
        }
        
        public void Get(string _url)
        {
            // Without a handler there is nothing to report to, so no request is made.
            if (responseBinaryHandler == null)
            {
                return;
            }

            // An empty URL is reported as failure at once, on the caller's thread, with the URL
            // passed back unchanged.
            if (string.IsNullOrEmpty(_url))
            {
                responseBinaryHandler(null, _url);
                return;
            }
            
            HttpWebRequest httpWebRequest = WebRequest.Create(_url) as HttpWebRequest;
            // Buffering the whole response lets the callback size its array from stream.Length.
            httpWebRequest.AllowReadStreamBuffering = true;
            httpWebRequest.Method = METHOD_GET;
            httpWebRequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), httpWebRequest);
        }

        private void GetResponseCallback(IAsyncResult _asynchronousResult)
        {
            if (responseBinaryHandler == null)
            {
                return;
            }

            // The request was passed as the async state in Get, so it is recovered here for
            // EndGetResponse and its RequestUri.
            HttpWebRequest httpWebRequest = (HttpWebRequest)_asynchronousResult.AsyncState;
            try
            {
                using (HttpWebResponse response = httpWebRequest.EndGetResponse(_asynchronousResult) as HttpWebResponse)
                {
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                byte[] bytes = new byte[stream.Length];
                                bytes = reader.ReadBytes(bytes.Length);

                                // The handler runs on the thread that completed the request, which
                                // need not be the UI thread, so it must marshal any UI updates
                                // itself.
                                responseBinaryHandler(bytes, httpWebRequest.RequestUri.AbsoluteUri);
                            }
                        }
                    }
                    else
                    {
                        responseBinaryHandler(null, httpWebRequest.RequestUri.AbsoluteUri);
                    }
                }
            }
            catch (WebException)
            {
                // EndGetResponse throws WebException for failed requests and error statuses, so
                // these also reach the handler as null; other exceptions are not caught.
                responseBinaryHandler(null, httpWebRequest.RequestUri.AbsoluteUri);
            }
        }
        #endregion
    }

}
