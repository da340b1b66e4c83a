/*
 * Extension helpers send HTTP requests through an HttpClient and check whether a string looks like
 * JSON. The two generic senders let the caller adjust the request through a callback, time only
 * the send, and record the elapsed milliseconds as a header on the response. The two mobile
 * senders pick their path by whether an access token is given: with no token they use the passed
 * client directly, and with one they attach a Bearer header and ask for JSON. Both mobile senders
 * rethrow every failure wrapped in a plain Exception, keeping the original as its inner exception.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Base.Log;

namespace SL.BL.Service
{
    /* 
     * Extend HttpClient to have custom url and header with total running time 
     * This had been done for the client to meassure the total running time
     * When sending the request
    */
    public static class Extensions
    {
        public static bool IsJson(this string input)
        {
            // Trimming first keeps surrounding whitespace from defeating the bracket test; a null
            // input throws here.
            input = input.Trim();
            // Only the first and last characters are tested, not the whole syntax: " [1,2] " gives
            // true, "{abc}" also gives true, and "{]" gives false; && binds tighter than ||, so
            // each pair is checked on its own.
            return input.StartsWith("{") && input.EndsWith("}")
                   || input.StartsWith("[") && input.EndsWith("]");
        }

        public static async Task<HttpResponseMessage> CustomGetAsync(this HttpClient httpClient, string url, Action<HttpRequestMessage> manipulateData)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            // The callback runs before the timer starts, so its header setup is not counted; a
            // null callback throws here.
            manipulateData.Invoke(httpRequestMessage);

            Stopwatch sp = Stopwatch.StartNew();
            try
            {
                HttpResponseMessage response = await httpClient
                    .SendAsync(httpRequestMessage);
                sp.Stop();

                // The round-trip time is added as a response header, for example "250" for a send
                // that took 250 ms.
                response.Headers.Add(LoggingConstants.ServiceCallTotalTimeHeader,
                    sp.ElapsedMilliseconds.ToString());

                return response;
            }
            finally
            {
                // Stopping again in finally also stops the timer when SendAsync throws; a second
                // Stop on a stopped timer has no effect.
                sp.Stop();
            }
        }

        public static async Task<HttpResponseMessage> CustomSendAsync(this HttpClient httpClient, HttpMethod m, string data, string url, Action<HttpRequestMessage> manipulateData)
        {
            var httpRequestMessage = new HttpRequestMessage(m, url);
            // The callback runs before the body is set, so any content it assigns is replaced on
            // the next line.
            manipulateData.Invoke(httpRequestMessage);
            httpRequestMessage.Content = new StringContent(data);
            // StringContent defaults to text/plain with a UTF-8 charset, so only the media type
            // changes and the header becomes application/json; charset=utf-8.
            httpRequestMessage.Content.Headers.ContentType.MediaType = "application/json";
            var sp = Stopwatch.StartNew();
            try
            {
                HttpResponseMessage response = await httpClient
                    .SendAsync(httpRequestMessage);
                sp.Stop();

                response.Headers.Add(LoggingConstants.ServiceCallTotalTimeHeader,
                    sp.ElapsedMilliseconds.ToString());

                return response;
            }
            finally
            {
                sp.Stop();
            }
        }
        /// <summary>
        /// For Mobile apps
        /// </summary>
        /// <param name="httpClient">The HTTP client.</param>
        /// <param name="data">The data.</param>
        /// <param name="url">The URL.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="content">The content.</param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> CustomSendAsyncmobile(this HttpClient httpClient, FormUrlEncodedContent data, string url, string accessToken, string content)
        {
            try
            {
                HttpResponseMessage response;

                // Without a token, the form-encoded data is posted and content is ignored; with a
                // token, content is sent as a JSON body and data is ignored.
                if (string.IsNullOrEmpty(accessToken))
                {
                    response = await httpClient.PostAsync(url, data);
                }
                else
                {
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
                    // The header is set on this request only, so the shared client's default
                    // headers are left unchanged.
                    httpRequestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    httpRequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, "application/json");
                    response = await httpClient.SendAsync(httpRequestMessage);
                }

                return response;
            }
            catch (HttpRequestException httpRequestException)
            {
                // Callers catching this must look at InnerException to tell a network failure from
                // other errors, such as a cancelled request, which falls to the next catch.
                throw new Exception("An error occurred while sending the HTTP request.", httpRequestException);
            }
            catch (Exception ex)
            {
                throw new Exception("An unexpected error occurred.", ex);
            }
        }
        /// <summary>
        /// For Mobile Apps
        /// </summary>
        /// <param name="httpClient">The HTTP client.</param>
        /// <param name="url">The URL.</param>
        /// <param name="accessToken">The access token.</param>
        /// <returns></returns>
        public static async Task<HttpResponseMessage> CustomSendAsyncmobile(this HttpClient httpClient, string url, string accessToken)
        {
            try
            {
                HttpResponseMessage response;

                if (string.IsNullOrEmpty(accessToken))
                {
                    response = await httpClient.GetAsync(url);
                }
                else
                {
                    // The token path sends through a new client created per call, not the passed
                    // httpClient, so none of that client's settings apply here.
                    using (var client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        response = await client.GetAsync(url);
                    }
                }


                return response;
            }
            catch (HttpRequestException httpRequestException)
            {
                throw new Exception("An error occurred while sending the HTTP request.", httpRequestException);
            }
            catch (Exception ex)
            {
                throw new Exception("An unexpected error occurred.", ex);
            }
        }

    }
}
