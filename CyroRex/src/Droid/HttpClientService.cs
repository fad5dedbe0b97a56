using System;
using System.Collections.Generic;

// Local
using CyroRex.Interfaces;
using CyroRex.Models;

// System
using System.Net.Http;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Droid.HttpClientService))]
namespace CyroRex.Droid
{
    /// <summary>
    /// Caches up to MAX_CLIENT HttpClient instances keyed by HttpConfig, so calls with an equal
    /// config reuse one client and its handler instead of opening new connections.
    /// </summary>
    public class HttpClientService : IHttpClientService
    {
        /// <summary>
        /// Store instance of HttpClient instances used
        /// </summary>
        Dictionary<HttpConfig, HttpClient> _httpClients = new Dictionary<HttpConfig, HttpClient>();

        /// <summary>
        /// Keep track of the sequence of HttpClient instance used
        /// </summary>
        Queue<HttpConfig> _clientSequence = new Queue<HttpConfig>();

        /// <summary>
        /// Maximum number of HttpClient instances that can be stored
        /// </summary>
        static readonly int MAX_CLIENT = 5;

        /// <summary>
        /// A cached client keeps the headers and timeout it was built with, so lookups depend on
        /// HttpConfig equality covering every setting applied below.
        /// </summary>
        public HttpClient GetHttpClient(HttpConfig httpConfig)
        {
            // Check if the HttpClient instance exist in the queue
            HttpClient httpClientResult;
            // On a hit the queue order is left unchanged, so eviction is by first insertion, not
            // by last use.
            if (_httpClients.ContainsKey(httpConfig))
            {
                // Set the HttpClient instance to be returned to the caller
                httpClientResult = _httpClients[httpConfig];
            }
            else
            {
                // Initialize the native handler
                HttpClientHandler httpClientHandler = new HttpClientHandler();

                // Check if username and password is needed for native authentication
                if (httpConfig.Credentials != null)
                {
                    // Set the username and password credential
                    httpClientHandler.Credentials = httpConfig.Credentials;
                    httpClientResult = new HttpClient(httpClientHandler);
                }
                else
                {
                    httpClientResult = new HttpClient(httpClientHandler);
                }

                // Check if time out value is set
                if (httpConfig.Timeout != default(TimeSpan))
                {
                    // A zero TimeSpan means "not set" and keeps the HttpClient default timeout.
                    httpClientResult.Timeout = httpConfig.Timeout;
                }

                // Check if a range header is needed
                if (httpConfig.RangeHeaderValue != null)
                {
                    // Set the range header for download
                    httpClientResult.DefaultRequestHeaders.Range = httpConfig.RangeHeaderValue;
                }

                // Check if an authentication header is needed
                if (httpConfig.AuthenticationHeaderValue != null)
                {
                    // Set the authentication header
                    httpClientResult.DefaultRequestHeaders.Authorization = httpConfig.AuthenticationHeaderValue;
                }

                // Check the queue count if it reaches maximum
                if (_clientSequence.Count >= MAX_CLIENT)
                {
                    // Remove the oldest HttpClient instance
                    var httpClientDequeue = _clientSequence.Dequeue();
                    // The evicted client is only dropped from the dictionary; a caller still
                    // holding it can keep using it.
                    _httpClients.Remove(httpClientDequeue);
                }

                //Add the HttpClient instance to the container
                _httpClients[httpConfig] = httpClientResult;
                // The dictionary and the queue grow together, so the queue count always matches
                // the cached client count.
                _clientSequence.Enqueue(httpConfig);
            }

            // Done, return the value
            return httpClientResult;
        }
    }
}
