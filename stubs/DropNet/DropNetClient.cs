// Stand-in for the DropNet library's client: sign-in, folder listing and file download over RestSharp, from stubs/Sites.
using System;
using System.Linq;
using System.Threading.Tasks;
using DropNet.Models;
using RestSharp;

namespace DropNet
{
    public class DropNetClient
    {
        private const string ApiBaseUrl = "http://api.dropbox.com/0/";
        private const string ApiContentBaseUrl = "http://api-content.dropbox.com/0/";

        private string apiKey;
        private string userToken;

        public DropNetClient(string apiKey, string appSecret)
            : this(apiKey, appSecret, null, null)
        {
        }

        /// <summary>
        /// appSecret and userSecret are ignored here, and key and token go out as plain query
        /// parameters; DropNet signs its requests with OAuth using both secrets.
        /// </summary>
        public DropNetClient(string apiKey, string appSecret, string userToken, string userSecret)
        {
            this.apiKey = apiKey;
            this.userToken = userToken;
        }

        public void LoginAsync(string email, string password, Action<RestResponse<UserLogin>> callback)
        {
            RestRequest request = CreateRequest("token");
            request.AddQueryParameter("email", email);
            request.AddQueryParameter("password", password);
            RestClient client = CreateClient(ApiBaseUrl);
            Deliver(client, client.ExecuteAsync<UserLogin>(request), new RestResponse<UserLogin>(request), callback);
        }

        public void GetMetaDataAsync(string path, Action<RestResponse<MetaData>> callback)
        {
            RestRequest request = CreateRequest("metadata/dropbox" + EscapePath(path));
            RestClient client = CreateClient(ApiBaseUrl);
            Deliver(client, client.ExecuteAsync<MetaData>(request), new RestResponse<MetaData>(request), callback);
        }

        public void GetFile(string path, Action<RestResponse> callback)
        {
            RestRequest request = CreateRequest("files/dropbox" + EscapePath(path));
            RestClient client = CreateClient(ApiContentBaseUrl);
            Deliver(client, client.ExecuteAsync(request), new RestResponse(request), response =>
            {
                // RestSharp cuts ContentType down to the media type; the callers read its charset too.
                foreach (HeaderParameter header in response.ContentHeaders ?? new HeaderParameter[0])
                {
                    if (header.Name == "Content-Type")
                    {
                        response.ContentType = (string)header.Value;
                    }
                }
                callback(response);
            });
        }

        private RestRequest CreateRequest(string resource)
        {
            RestRequest request = new RestRequest(resource);
            request.AddQueryParameter("oauth_consumer_key", apiKey);
            if (userToken != null)
            {
                request.AddQueryParameter("oauth_token", userToken);
            }
            return request;
        }

        private static RestClient CreateClient(string baseUrl)
        {
            RestClientOptions options = new RestClientOptions(baseUrl);
            // as in the RestSharp DropNet used: any answer from the server completes the request, an error status too
            options.CalculateResponseStatus = response => ResponseStatus.Completed;
            return new RestClient(options);
        }

        private static string EscapePath(string path)
        {
            return string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        }

        // Hands the response (or, if the request could not run at all, the failed one) to the UI thread.
        private static void Deliver<T>(RestClient client, Task<T> execution, T failed, Action<T> callback) where T : RestResponse
        {
            execution.ContinueWith(task =>
            {
                failed.ResponseStatus = ResponseStatus.Error;
                T response = task.IsCompletedSuccessfully ? task.Result : failed;
                client.Dispose();
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => callback(response));
            });
        }
    }
}
