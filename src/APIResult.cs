using System.Net;

namespace Galbelix.Utilities.KeyService.Shared.Models
{
    /// <summary>
    /// What an HTTP call of Functions gives back; ErrorMessage starts empty, as Functions compares
    /// it with "" to tell whether a message is set.
    /// </summary>
    public class APIResult
    {
        public string Response { get; set; }
        public string ErrorMessage { get; set; } = "";
        public HttpStatusCode StatusCode { get; set; }
    }
}
