/*
 * Sends HTTP requests through RestSharp and turns each outcome into a CallResult, so callers see
 * one shape for success, HTTP errors and thrown exceptions. Every call builds a new RestClient for
 * the given URL and applies the same ten-second timeout to both the client and the request.
 */
using System;
using System.Text;
using RestSharp;
using Addin;

namespace App.Http
{
    /// <summary>
    /// Minimal REST client for POSTing a gzipped JSON payload or GETting a URL. Failures come
    /// back as a result with status 0 and the exception set.
    /// </summary>
    internal class ApiClient : ApiClientBase
    {
        public const int RequestTimeoutMs = 10000;

        public CallResult PostPayload(string url, byte[] gzippedBody)
        {
            try
            {
                RestRequest request = new RestRequest(Method.POST){ Timeout = RequestTimeoutMs };
                // This header tells the receiver the body is gzip-compressed, so the bytes passed
                // in are expected to be compressed already.
                request.AddHeader("Content-Encoding", "gzip");
                // With ParameterType.RequestBody the name is used as the content type, so the raw
                // bytes are sent as application/json.
                request.AddParameter("application/json", gzippedBody, ParameterType.RequestBody);

                RestClient client = new RestClient(url){ Timeout = RequestTimeoutMs };
                return Adapt(client.Execute(request));
            }
            catch (Exception e)
            {
                // Status 0 marks a call that produced no HTTP response, and the exception says
                // why.
                CallResult fail = new CallResult();
                fail.SetStatusCode(0);
                fail.SetErrorException(e);
                return fail;
            }
        }

        public CallResult Fetch(string url)
        {
            try
            {
                RestRequest request = new RestRequest(Method.GET){ Timeout = RequestTimeoutMs };
                return Adapt(new RestClient(url){ Timeout = RequestTimeoutMs }.Execute(request));
            }
            catch (Exception e)
            {
                CallResult fail = new CallResult();
                fail.SetStatusCode(0);
                fail.SetErrorException(e);
                return fail;
            }
        }

        /// <summary>
        /// Copies the status, body and ErrorException exactly as they are. A non-2xx status is not
        /// turned into an exception, so callers check both the status and the exception.
        /// </summary>
        private static CallResult Adapt(IRestResponse response)
        {
            CallResult r = new CallResult();
            r.SetStatusCode((int)response.StatusCode);
            r.SetContent(response.Content);
            r.SetErrorException(response.ErrorException);
            return r;
        }
    }
}

namespace Addin
{
    /// <summary>
    /// Mutable holder for one call's outcome. A new instance has status 0 and null content and
    /// exception.
    /// </summary>
    internal class CallResult
    {
        private int _statusCode;
        private string _content;
        private Exception _errorException;

        public int GetStatusCode()
        {
            return _statusCode;
        }

        public void SetStatusCode(int statusCode)
        {
            _statusCode = statusCode;
        }

        public string GetContent()
        {
            return _content;
        }

        public void SetContent(string content)
        {
            _content = content;
        }

        public Exception GetErrorException()
        {
            return _errorException;
        }

        public void SetErrorException(Exception errorException)
        {
            _errorException = errorException;
        }
    }
}
