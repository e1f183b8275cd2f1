/*
 * Builds a UTF-8 text part for multipart form data whose Content-Disposition names the field. The
 * name is inserted as is, so "title" gives form-data; name="title".
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DotNetUtils
{
    public static class RestUtils
    {
        public static StringContent AddContentDispositionParam(string value, string name)
        {
            return new StringContent(value, Encoding.UTF8)
            {
                Headers = 
                {
                    { "Content-Disposition", "form-data; name=\"" + name + "\"" }
                }
            };
        }
    }
}
