/*
 * Contract for getting an HttpClient that is set up from an HttpConfig.
 */
using System.Net.Http;
using CyroRex.Models;

namespace CyroRex.Interfaces
{
    public interface IHttpClientService
    {
        HttpClient GetHttpClient(HttpConfig config);
    }
}
