/*
 * Collects shared helpers for creating folders, writing standalone error files, converting between
 * objects and XML strings, and making HTTP calls. The two XML pairs differ on failure:
 * Get_ModelFromString and Get_StringFromModel rethrow, while Convert_ClassToXml and
 * Convert_XmlToClass return "" or null. The HTTP helpers send a request and place the body in an
 * APIResult's Response, or error text in its ErrorMessage. The Send_RequestAsync overloads make up
 * to five attempts and log each request, response and error through Error.WriteProtocol. They also
 * set the process-wide TLS protocol, and PostToApi takes its media type and Accept value from
 * static fields of the class.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Galbelix.Utilities.KeyService.Shared.Models
{
    public class Functions
    {
        /// <summary>
        /// Creates the Token and Log subfolders of the current working directory. The bool results
        /// are ignored, so a failure here does not stop construction.
        /// </summary>
        public Functions()
        {
            CreateDirectory(Directory.GetCurrentDirectory() + @"\Token");
            CreateDirectory(Directory.GetCurrentDirectory() + "\\Log");
        }            

        /// <summary>
        /// Returns true when the folder already exists or was created. Any exception, such as an
        /// invalid path or missing permission, gives false instead of being thrown.
        /// Directory.CreateDirectory also creates missing parent folders.
        /// </summary>
        public static bool CreateDirectory(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the error to a new file at
        /// D:\Logs\Fehler\&lt;system&gt;\&lt;yyyy-MM-dd&gt;\&lt;type&gt;_&lt;HH-mm-ss-fff&gt;.txt.
        /// For example, type "Api" at 14:03:07.042 gives the file Api_14-03-07-042.txt. Every
        /// exception is swallowed, so a failed write leaves no trace.
        /// </summary>
        public static void WriteErrorProtokoll(string error, string type, string system)
        {           
            try
            {      
                string path = "D:\\Logs\\Fehler\\" + system + "\\";
                string date = DateTime.Now.ToString("yyyy-MM-dd");
                string file = type + "_" + DateTime.Now.ToString("HH-mm-ss-fff");

                // CreateDirectory also creates D:\Logs\Fehler itself if it is missing, but only
                // the system folder gets the access rule.
                if (!Directory.Exists(path))
                {                    
                    Directory.CreateDirectory(path);

                    // ACCESS RIGHTS

                    DirectoryInfo pathInfo = new DirectoryInfo(path);
                    // Each newly created folder gets a rule that lets Everyone list it and add files
                    // and folders to it, but not delete them or change its rules; folders that
                    // already exist are left as they are.
                    DirectorySecurity pathAccessControl = pathInfo.GetAccessControl();
                    pathAccessControl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute | FileSystemRights.Write, AccessControlType.Allow));
                    pathInfo.SetAccessControl(pathAccessControl);
                }
                // A new date folder is created on the first error of each day for each system, so
                // the rule is added once per day per system.
                if (!Directory.Exists(path + date))
                {
                    Directory.CreateDirectory(path + date);
                
                    // ACCESS RIGHTS

                    DirectoryInfo pathInfo = new DirectoryInfo(path + date);
                    DirectorySecurity pathAccessControl = pathInfo.GetAccessControl();
                    pathAccessControl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.ReadAndExecute | FileSystemRights.Write, AccessControlType.Allow));
                    pathInfo.SetAccessControl(pathAccessControl);
                }

                // If the same type already wrote a file in the same millisecond, this error is
                // dropped rather than appended to that file.
                if (!File.Exists(path + date + "\\" + file + ".txt"))
                {                    
                    using StreamWriter sw = File.AppendText(path + date + "\\" + file + ".txt");
                    sw.WriteLine(error);
                    sw.WriteLine("");
                }
            }
            catch(Exception)
            { 
                
            }

        }

        /// <summary>
        /// Deserializes XML into an instance of the given type and returns it as object, so the
        /// caller must cast it. XmlSerializer reports bad XML or a type mismatch with an
        /// InvalidOperationException, which reaches the caller unchanged.
        /// </summary>
        public static object? Get_ModelFromString(Type type, string data)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (StringReader reader = new StringReader(data))
                {
                    return serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the XML through an XmlWriter as UTF-8 without a byte order mark, so the string
        /// starts with the XML declaration and can be read back by Get_ModelFromString.
        /// </summary>
        public static string Get_StringFromModel(Type type, object? data)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (var stream = new MemoryStream())
                {
                    using (var xmlWriter = System.Xml.XmlWriter.Create(stream, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    {
                        serializer.Serialize(xmlWriter, data);
                        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Serializes obj by its runtime type rather than T, so a derived object is written with
        /// its own element content. A null obj or any serialization failure returns "", which
        /// callers cannot tell apart from an empty result.
        /// </summary>
        public static string Convert_ClassToXml<T>(T obj) where T : class
        {
            try
            {
                // Serialize the object to XML using MemoryStream & StreamWriter
                var stream = new System.IO.MemoryStream(); // We dont need to use a using here! Disposing the StreamWriter should take care of this!
                using (var sw = new System.IO.StreamWriter(stream, new UTF8Encoding(false))) // Disposing of sw should also close the underlying stream
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType());
                    serializer.Serialize(sw, obj);
                }
                // Get an UTF8 encoded string representation
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Turns the string into UTF-8 bytes and reads them back through a StreamReader. Any
        /// failure, including malformed XML, XML of another type or a null string, returns null.
        /// </summary>
        public static T? Convert_XmlToClass<T>(string sXMLDaten) where T : class
        {
            try
            {
                using (StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(sXMLDaten))))
                {
                    System.Xml.Serialization.XmlSerializer formatter = new System.Xml.Serialization.XmlSerializer(typeof(T));
                    return (T)formatter.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a GET that carries a body, using HttpClient, and returns as soon as any response
        /// arrives, whatever its status code. StatusCode is never set here. A WebException leads to
        /// another attempt, up to five in all; any other exception is rethrown at once.
        /// </summary>
        public async Task<APIResult> Send_GetRequestWithBodyAsync(string url, string data, string contentType = "application/json")
        {
            APIResult result = new APIResult();
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // A new client is created and disposed on every attempt.
                    using var client = new HttpClient();
                    using var request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(url),
                        Content = new StringContent(data, Encoding.UTF8, contentType) // contentType type parameter
                    };
                    using var response = await client.SendAsync(request);
                    result.Response = await response.Content.ReadAsStringAsync();
                    return result;
                }

                catch (WebException webException)
                {
                    // For this one exact message text, ErrorMessage is left as it was before the
                    // next attempt.
                    if (webException.Message == "Die Anfrage wurde abgebrochen: Es konnte kein geschützter SSL/TLS-Kanal erstellt werden..")
                    {

                    }
                    else
                    {
                        result.ErrorMessage = webException.Message;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends one request per attempt, up to five times. It returns on the first response that
        /// HttpWebRequest accepts, which needs a 2xx status. A 4xx or 5xx status raises a
        /// WebException, so that request is sent again on every remaining attempt, and the last
        /// error text is what the caller gets.
        /// </summary>
        public async Task<APIResult> Send_RequestAsync(string url, byte[]? data = null, string method = "POST", string contentType = "application/json", string username = "", string password = "", NameValueCollection? nameValueCollection = null)
        {
            APIResult result = new APIResult();
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    WebRequest webRequest = WebRequest.Create(url);
                    webRequest.Method = method;
                    webRequest.ContentType = contentType;

                    // This setting is process-wide: it limits every later WebRequest in the
                    // process to TLS 1.2, not only this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // When both values are non-empty, Basic authentication is used with
                    // "user:password" Base64-encoded from ISO-8859-1; for example, "a" and "b"
                    // give "YTpi". A username alone is sent as a Bearer token.
                    if (username != "" && password != "")
                    {
                        string credentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                        webRequest.Headers.Add("Authorization", "Basic " + credentials);
                    }
                    else if (username != "")
                    {
                        webRequest.Headers.Add("Authorization", "Bearer " + username);
                    }

                    if (nameValueCollection != null)
                    {
                        webRequest.Headers.Add(nameValueCollection);
                    }

                    if (data != null)
                    {
                        // The whole body is logged as UTF-8 text on every attempt, before it is
                        // sent.
                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name,
                                            "Request: " + Encoding.UTF8.GetString(data)
                                           );

                        // ContentLength has to be set before GetRequestStream is called;
                        // HttpWebRequest does not allow changing it once the stream has been
                        // obtained.
                        webRequest.ContentLength = data.Length;
                        //Get a stream that we can write the bytes to.
                        var dataStream = webRequest.GetRequestStream();

                        dataStream.Write(data, 0, data.Length);
                        // Closing the stream completes the body before the response is requested.
                        dataStream.Close();
                    }

                    var response = (HttpWebResponse)await webRequest.GetResponseAsync();
                    // StatusCode is set only on this success path; error paths leave it unchanged.
                    result.StatusCode = response.StatusCode;
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        result.Response = reader.ReadToEnd();

                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, "Response: " + result.Response);

                        return result;
                    }
                }
                catch (WebException webException)
                {
                    // This exact message text is only logged; ErrorMessage is left as it was, and
                    // the loop tries again.
                    if (webException.Message == "Die Anfrage wurde abgebrochen: Es konnte kein geschützter SSL/TLS-Kanal erstellt werden..")
                    {
                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, webException.Message);
                    }
                    else
                    {
                        using (var errorResponse = webException.Response)
                        {
                            // webException.Response is null for transport failures such as DNS errors,
                            // so only then does the message fall back to webException.Message.
                            var httpResponse = (HttpWebResponse?)errorResponse;

                            if (httpResponse != null)
                            {
                                using (var errorStream = httpResponse.GetResponseStream())
                                using (var reader = new StreamReader(errorStream))
                                {
                                    result.ErrorMessage = reader.ReadToEnd();
                                }
                            }

                            // An empty error body leaves ErrorMessage empty, so the exception's
                            // own message is used instead.
                            if (result.ErrorMessage == "")
                            {
                                result.ErrorMessage = webException.Message;
                            }

                            Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, result.ErrorMessage);

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike Send_GetRequestWithBodyAsync, this method records and retries any
                    // other exception, such as a malformed URL, rather than rethrowing it.
                    result.ErrorMessage = ex.Message;

                    Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, result.ErrorMessage);
                }
            }

            // Reached only after five failed attempts. Response is then unset, and ErrorMessage
            // holds whatever the attempts left there.
            return result;
        }

        /// <summary>
        /// Inserts clientId and userPoolId into the query string as they are, without URL-encoding.
        /// It returns the body on a 2xx status; a non-success status or an HttpRequestException is
        /// written to the console and gives string.Empty. Other exceptions, such as an invalid URL,
        /// reach the caller.
        /// </summary>
        public async Task<string> CallApi(string apiUrl, string clientId, string userPoolId)
        {
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                try
                {
                    // URL mit Query-Parametern zusammenstellen
                    var url = $"{apiUrl}?clientId={clientId}&userPoolId={userPoolId}";

                    // GET-Anfrage ausführen
                    var response = await httpClient.GetAsync(url);

                    // Antwort prüfen
                    response.EnsureSuccessStatusCode();

                    // Body als String zurückgeben
                    return await response.Content.ReadAsStringAsync();
                }
                catch (System.Net.Http.HttpRequestException e)
                {
                    Console.WriteLine("Fehler beim GET-Aufruf der API: " + e.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Makes a single attempt with no catch, so the WebException raised for a 4xx or 5xx
        /// status, or for a transport failure, reaches the caller. A non-empty token is sent as a
        /// Bearer header.
        /// </summary>
        public async Task<APIResult> PostToApi(string apiUrl, string data, string username, string passwort, string methode, string? token = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiUrl);
            UTF8Encoding encoding = new UTF8Encoding();
            APIResult result = new APIResult();

            if (!string.IsNullOrEmpty(token))
            {
                req.Headers.Add("Authorization", "Bearer " + token);
            }

            // With no parameter of this name, mediaType here is the static field, and so is accept
            // two lines below.
            req.MediaType = mediaType;

            req.Method = methode;
            req.Accept = accept;

            // The body is always written, even when data is empty; ContentLength is then 0.
            byte[] requestBytes = encoding.GetBytes(data);
            req.ContentLength = requestBytes.Length;
            using (Stream requestStream = req.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            HttpWebResponse resp = (HttpWebResponse)await req.GetResponseAsync();
            result.StatusCode = resp.StatusCode;

            using (System.IO.Stream stream = resp.GetResponseStream())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                result.Response = reader.ReadToEnd();

                return result;                
            }
        }

        /// <summary>
        /// Uses the same retry, logging and error handling as the byte-array overload. The target
        /// is url + endpoint joined without a separator, so "base/" and "keys" give "base/keys",
        /// while "base" and "keys" give "basekeys". Accept and MediaType are set only when
        /// non-empty.
        /// </summary>
        public async Task<APIResult> Send_RequestAsync(string url, string endpoint, string data = "", string method = "POST", string contentType = "application/json; charset=utf-8", string username = "", string password = "", string mediaType = "", string accept = "")
        {
            APIResult result = new APIResult();
            UTF8Encoding encoding = new UTF8Encoding();
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url + endpoint);
                    webRequest.Method = method;
                    webRequest.ContentType = contentType;

                    if (accept != null && accept != "")
                    {
                        webRequest.Accept = accept;
                    }

                    if (mediaType != null && mediaType != "")
                    {
                        webRequest.MediaType = mediaType;
                    }

                    // As in the other overload, this changes the TLS setting for the whole
                    // process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    if (username != "" && password != "")
                    {
                        string credentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                        webRequest.Headers.Add("Authorization", "Basic " + credentials);
                    }
                    else if (username != "")
                    {
                        webRequest.Headers.Add("Authorization", "Bearer " + username);
                    }

                    // A null or empty data sends no body and sets no ContentLength, even for a
                    // POST.
                    if (data != null && data != "")
                    {
                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name,
                                            "Request: " + data
                                           );

                        // The body is encoded as UTF-8; GetBytes adds no byte order mark.
                        byte[] requestBytes = encoding.GetBytes(data);
                        webRequest.ContentLength = requestBytes.Length;

                        using (var stream = webRequest.GetRequestStream())
                        {
                            stream.Write(requestBytes, 0, requestBytes.Length);
                        }
                    }

                    // A 4xx or 5xx status throws here as a WebException, so a rejected request is
                    // retried up to five times in all.
                    var response = (HttpWebResponse)await webRequest.GetResponseAsync();
                    result.StatusCode = response.StatusCode;
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        result.Response = reader.ReadToEnd();

                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, "Response: " + result.Response);

                        return result;
                    }
                }
                catch (WebException webException)
                {
                    // This exact message text is only logged; ErrorMessage is left as it was, and
                    // the next attempt follows.
                    if (webException.Message == "Die Anfrage wurde abgebrochen: Es konnte kein geschützter SSL/TLS-Kanal erstellt werden..")
                    {
                        Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, webException.Message);
                    }
                    else
                    {
                        // When the exception has no response, as in a transport failure,
                        // ErrorMessage keeps its previous value and falls back to the exception
                        // message only if that value is "".
                        using (var errorResponse = webException.Response)
                        {
                            var httpResponse = (HttpWebResponse?)errorResponse;

                            if (httpResponse != null)
                            {
                                using (var errorStream = httpResponse.GetResponseStream())
                                using (var reader = new StreamReader(errorStream))
                                {
                                    result.ErrorMessage = reader.ReadToEnd();
                                }
                            }

                            if (result.ErrorMessage == "")
                            {
                                result.ErrorMessage = webException.Message;
                            }

                            Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, result.ErrorMessage);

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, such as an invalid URL, is recorded and retried rather
                    // than rethrown.
                    result.ErrorMessage = ex.Message;

                    Error.WriteProtocol(MethodBase.GetCurrentMethod()!.DeclaringType!.Assembly.GetName().Name!, MethodBase.GetCurrentMethod()!.DeclaringType!.Name, MethodBase.GetCurrentMethod()!.Name, result.ErrorMessage);
                }
            }

            // Reached only after five failed attempts. Response is then unset, and StatusCode is
            // set only if an earlier attempt succeeded, which cannot happen because success
            // returns at once.
            return result;
        }
        /// <summary>
        /// The Send_RequestAsync overloads have parameters with these names, and inside them the
        /// parameters hide the fields. PostToApi reads mediaType and accept from these fields.
        /// </summary>
        private static string contentType = "application/json";
        private static string mediaType = "application/json";
        private static string accept = "application/vnd.assaabloy.vostio.guest-7.0+json";
    }
}
