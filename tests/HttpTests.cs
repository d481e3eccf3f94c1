/*
 * Runs Functions' HTTP methods against a local TestServer. The tests check what arrives at the
 * server (method, path, headers and body) and what comes back in APIResult, both for success and
 * for a 404. Each test gets a fresh server and Functions instance, and the log that requests write
 * is read through LogText.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace Galbelix.Utilities.KeyService.Shared.Models.Tests
{
    public class HttpTests : InTempFolder
    {
        private readonly TestServer server = new TestServer { Reply = "pong" };
        private readonly Functions functions = new Functions();

        /// <summary>
        /// The listener is closed, which ends its loop, before the base restores the folder and
        /// deletes it.
        /// </summary>
        public override void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }

        [Fact]
        public async Task GetRequestWithBody_SendsBodyAndReturnsAnyReply()
        {
            APIResult result = await functions.Send_GetRequestWithBodyAsync(server.Url, "{\"a\":1}");

            // A GET request may still carry a body, sent as UTF-8 JSON.
            Assert.Equal(("GET", "{\"a\":1}", "application/json; charset=utf-8"), (server.Method, server.Body, server.Headers["Content-Type"]));
            Assert.Equal("pong", result.Response);

            // A 404 reply body still comes back as Response here.
            server.Status = 404;
            server.Reply = "missing";
            Assert.Equal("missing", (await functions.Send_GetRequestWithBodyAsync(server.Url, "")).Response);
        }

        [Fact]
        public async Task RequestWithBytes_SendsAuthHeadersAndBody_LogsAndKeepsErrorBody()
        {
            // The byte-array form sends POST when no method is given, and adds the extra headers
            // as they are.
            APIResult result = await functions.Send_RequestAsync(server.Url, Encoding.UTF8.GetBytes("body"), username: "user", password: "pw", nameValueCollection: new NameValueCollection { { "X-Test", "1" } });

            Assert.Equal((HttpStatusCode.OK, "pong"), (result.StatusCode, result.Response));
            Assert.Equal(("POST", "body", "1"), (server.Method, server.Body, server.Headers["X-Test"]));
            // Username and password are sent as Basic credentials, Latin-1 encoded as user:pw.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.Latin1.GetBytes("user:pw")), server.Headers["Authorization"]);
            Assert.Contains("Response: pong", LogText());

            server.Status = 404;
            server.Reply = "gone";
            // A username without a password is sent as a Bearer token.
            result = await functions.Send_RequestAsync(server.Url, username: "token");
            Assert.Equal("Bearer token", server.Headers["Authorization"]);
            // On a failing status, the reply body becomes ErrorMessage.
            Assert.Equal("gone", result.ErrorMessage);
        }

        [Fact]
        public async Task RequestToEndpoint_SendsToUrlPlusEndpoint_EmptyDataSendsNoBody()
        {
            // The endpoint is appended to Url, which ends in a slash, so the server sees
            // /keys?id=1.
            APIResult result = await functions.Send_RequestAsync(server.Url, "keys?id=1", "{}", "PUT", accept: "application/xml");

            Assert.Equal(("PUT", "/keys?id=1", "application/xml", "{}"), (server.Method, server.RawUrl, server.Headers["Accept"], server.Body));
            Assert.Equal("pong", result.Response);

            // A body on a GET would throw before sending, so this only passes when none is written.
            result = await functions.Send_RequestAsync(server.Url, "keys", method: "GET");
            // ErrorMessage stays empty on success.
            Assert.Equal((HttpStatusCode.OK, ""), (result.StatusCode, result.ErrorMessage));

            server.Dispose();
            // Once the server is gone, the failure is reported in ErrorMessage rather than thrown.
            Assert.NotEqual("", (await functions.Send_RequestAsync(server.Url, "keys")).ErrorMessage);
        }

        [Fact]
        public async Task CallApi_SendsQueryAndGivesEmptyOnError()
        {
            Assert.Equal("pong", await functions.CallApi(server.Url + "pool", "c1", "p1"));
            // The two values are passed as clientId and userPoolId query parameters.
            Assert.Equal("/pool?clientId=c1&userPoolId=p1", server.RawUrl);

            server.Status = 404;
            // An error status gives an empty string.
            Assert.Equal("", await functions.CallApi(server.Url + "pool", "c1", "p1"));
        }

        [Fact]
        public async Task PostToApi_SendsTokenOnlyWhenGiven_ThrowsOnError()
        {
            APIResult result = await functions.PostToApi(server.Url, "{}", "", "", "POST", "t1");

            Assert.Equal(("Bearer t1", "{}", "pong"), (server.Headers["Authorization"], server.Body, result.Response));
            // The Accept header carries a vendor media type.
            Assert.StartsWith("application/vnd.", server.Headers["Accept"]);

            await functions.PostToApi(server.Url, "{}", "", "", "POST");
            // Headers hold only the latest request's headers, so null here means the call without
            // a token sent no Authorization header.
            Assert.Null(server.Headers["Authorization"]);

            server.Status = 404;
            // Unlike Send_RequestAsync, an error status here throws a WebException.
            await Assert.ThrowsAsync<WebException>(() => functions.PostToApi(server.Url, "{}", "", "", "POST"));
        }
    }
}
