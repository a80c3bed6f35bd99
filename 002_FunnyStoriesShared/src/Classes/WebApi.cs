/*
 * Sends GET and POST requests to routes under a base address through one HttpClient. It turns JSON
 * responses into a caller-chosen type and reports each outcome through the Completed and Failed
 * events, passing the route so handlers can tell calls apart. All request methods are async void,
 * so callers cannot await them and learn results only from those events. The methods share
 * hasPendingRequest and lastRequest, and each new request first cancels whatever the client still
 * has in flight. The encrypted variants wrap the JSON body in a DtoEncrypted built by Encryption,
 * and the generic one also decrypts the reply the same way.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using FunnyStories.Shared.Dto;

namespace FunnyStories.Shared.Classes
{
    public class WebApi
    {
        #region Private

        /// <summary>
        /// One client per instance. Calling CancelPendingRequests on it aborts every request still
        /// in flight on this instance, not only the latest one.
        /// </summary>
        private HttpClient m_HttpClient;
        private String m_baseAddress;
        /// <summary>
        /// Built from the constructor's password and salt. The server must use the same pair to
        /// read encrypted bodies and to produce replies that Decrypt accepts.
        /// </summary>
        private Encryption m_Enc;
        /// <summary>
        /// A single flag shared by every request. It is set back to false when a response
        /// arrives or a call throws.
        /// </summary>
        private bool hasPendingRequest;

        /// <summary>
        /// Local time at which the most recent request was sent; it stays MinValue until the first
        /// request.
        /// </summary>
        private DateTime lastRequest = DateTime.MinValue;



        #endregion Private

        #region Properties
        /// <summary>
        /// When not null, this is filled into the Authentication of any outgoing DtoBase whose
        /// Authentication is still null. Setting it to null turns that off.
        /// </summary>
        public DtoWebApiAuth WebApiAuth { get; set; }
        #endregion

        #region Events





        /// <summary>
        /// Raised with the deserialized response as the sender argument and the route as the event
        /// argument, so handlers must cast sender to the type they asked for.
        /// </summary>
        public event EventHandler<string> Completed;
        /// <summary>
        /// Raised with the HTTP reason phrase or the exception message as the sender argument and
        /// the route as the event argument.
        /// </summary>
        public event EventHandler<string> Failed;

        #endregion Events

        #region Constructor

        /// <summary>
        /// Leaves WebApiAuth null, so requests go out without credentials unless the property is
        /// set later.
        /// </summary>
        public WebApi(string baseAddress, string password, byte[] salt)
        {
            this.m_baseAddress = baseAddress;
            this.WebApiAuth = null;
            this.m_HttpClient = new HttpClient();
            m_Enc = new Encryption(password, salt);

        }

        public WebApi(string baseAddress, string password, byte[] salt, DtoWebApiAuth webApiAuth)
        {
            this.m_baseAddress = baseAddress;
            this.WebApiAuth = webApiAuth;
            this.m_HttpClient = new HttpClient();
            m_Enc = new Encryption(password, salt);

        }

        #endregion Constructor


        #region Methods
        public bool IsRunning
        {
            get
            {
                return this.hasPendingRequest;
            }
        }
        public DateTime LastRequest
        {
            get
            {
                return this.lastRequest;

            }

        }

        /// <summary>
        /// Does nothing when no request is flagged, and any exception from the client is swallowed.
        /// Each cancelled call then ends in its own catch block and raises Failed for its route.
        /// </summary>
        public void CancelPendingRequests()
        {
            try
            {
                if (this.IsRunning)
                    this.m_HttpClient.CancelPendingRequests();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Joins base and route with exactly one slash. A base ending in "api/" with route
        /// "GetLanguages", or a base ending in "api" with "/GetLanguages", both give
        /// ".../api/GetLanguages". A base that is not an absolute URI makes new Uri throw, and the
        /// callers report that through Failed.
        /// </summary>
        internal virtual String GetUrl(String route)
        {
            String url = this.m_baseAddress;
            if (url.EndsWith("/"))
                url = url.Remove(url.Length - 1);

            if (!route.StartsWith("/"))

                url += "/";

            url += route;

            // Escapes characters that are not valid in a URI; characters already escaped stay
            // as they are.
            url = new Uri(url).AbsoluteUri;

            return url;



        }



        /// <summary>
        /// Because the method is async void, the outcome arrives only through Completed or Failed.
        /// A call made while another is flagged cancels it, and the earlier call then raises Failed
        /// with its own route.
        /// </summary>
        public async void GetData<T>(String route)
        {
            try
            {

                if (this.hasPendingRequest)
                {
                    try
                    {
                        this.m_HttpClient.CancelPendingRequests();
                    }
                    catch
                    {

                    }


                }
                this.hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                var response = await this.m_HttpClient.GetAsync(this.GetUrl(route));

                if (response.IsSuccessStatusCode)
                {
                    // The flag is cleared before the body is read and deserialized, so IsRunning
                    // is already false during that work. A JSON error still lands in the catch and
                    // raises Failed.
                    this.hasPendingRequest = false;
                    var responseAsString = await response.Content.ReadAsStringAsync();
                    JsonSerializerSettings settings = new JsonSerializerSettings();
                    settings.Converters.Add(new IsoDateTimeConverter());
                    T data = JsonConvert.DeserializeObject<T>(responseAsString, settings);


                    if (this.Completed != null)
                        this.Completed(data, route);
                }
                else
                {
                    this.hasPendingRequest = false;
                    if (this.Failed != null)
                        this.Failed(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                this.hasPendingRequest = false;
                if (this.Failed != null)
                    this.Failed(ex.Message, route);
            }
        }

        /// <summary>
        /// Follows the same flow as GetData but posts obj as indented JSON. When WebApiAuth is set
        /// and obj is a DtoBase, the caller's own object is changed by having its credentials
        /// filled in.
        /// </summary>
        public async void PostData<T>(String route, object obj)
        {
            try
            {
                if (this.WebApiAuth != null)
                {
                    // A null obj throws here, and the catch reports it through Failed. An
                    // Authentication the caller has already set is kept.
                    if(obj.GetType().Equals(typeof(DtoBase)) ||obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        var objWithAuth = (DtoBase)obj;
                        if(objWithAuth != null)
                        {
                            if(objWithAuth.Authentication == null)
                            {
                                objWithAuth.Authentication = this.WebApiAuth;
                            }
                        }
                    }
                }
                // IsoDateTimeConverter writes dates in ISO 8601 form, matching the converter used
                // to read responses.
                StringContent content = new StringContent(
            Newtonsoft.Json.JsonConvert.SerializeObject(obj, Formatting.Indented, new IsoDateTimeConverter()), Encoding.UTF8,
            "application/json");
                if (this.hasPendingRequest)
                {
                    try
                    {
                        this.m_HttpClient.CancelPendingRequests();
                    }
                    catch
                    {

                    }


                }
                this.hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                var response = await this.m_HttpClient.PostAsync(this.GetUrl(route), content);

                if (response.IsSuccessStatusCode)
                {
                    this.hasPendingRequest = false;
                    var responseAsString = await response.Content.ReadAsStringAsync();
                    JsonSerializerSettings settings = new JsonSerializerSettings();
                    settings.Converters.Add(new IsoDateTimeConverter());
                    T data = JsonConvert.DeserializeObject<T>(responseAsString, settings);


                    if (this.Completed != null)
                        this.Completed(data, route);
                }
                else
                {
                    this.hasPendingRequest = false;
                    if (this.Failed != null)
                        this.Failed(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                this.hasPendingRequest = false;
                if (this.Failed != null)
                    this.Failed(ex.Message, route);
            }
        }
        /// <summary>
        /// Like PostData, but the JSON is compressed, encrypted and sent as a DtoEncrypted whose
        /// Data Json.NET writes as a base64 string. The reply must also be a DtoEncrypted, which is
        /// decrypted, decoded as UTF-8 and then deserialized into T.
        /// </summary>
        public async void PostDataEncrypted<T>(String route, object obj)
        {
            try
            {
                if (this.WebApiAuth != null)
                {
                    if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        var objWithAuth = (DtoBase)obj;
                        if (objWithAuth != null)
                        {
                            if (objWithAuth.Authentication == null)
                            {
                                objWithAuth.Authentication = this.WebApiAuth;
                            }
                        }
                    }
                }
                // These settings are used only for reading the response; the request is serialized
                // with its own converter argument.
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.Converters.Add(new IsoDateTimeConverter());
                var jsonString = JsonConvert.SerializeObject(obj, Formatting.Indented, new IsoDateTimeConverter());
                

                StringContent content = new StringContent(
               Newtonsoft.Json.JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(jsonString)), Formatting.Indented, new IsoDateTimeConverter()), Encoding.UTF8,
               "application/json");
                if (this.hasPendingRequest)
                {
                    try
                    {
                        this.m_HttpClient.CancelPendingRequests();
                    }
                    catch
                    {

                    }


                }
                this.hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                var response = await this.m_HttpClient.PostAsync(this.GetUrl(route), content);

                if (response.IsSuccessStatusCode)
                {
                    this.hasPendingRequest = false;
                    var responseAsBytes = await response.Content.ReadAsByteArrayAsync();

                    var responseAsString = System.Text.Encoding.UTF8.GetString(responseAsBytes);

                    // An empty body yields null here, and reading Data on the next line then
                    // throws, which ends in Failed.
                    var dtoEncrypted = JsonConvert.DeserializeObject<DtoEncrypted>(responseAsString, settings);

                    // Expects the length-prefixed IV layout that Encryption.Encrypt produces,
                    // under the same password and salt.
                    var decryptedBytes = m_Enc.Decrypt(dtoEncrypted.Data);

                    string decrypted = System.Text.Encoding.UTF8.GetString(decryptedBytes);

                    T data = JsonConvert.DeserializeObject<T>(decrypted, settings);


                    if (this.Completed != null)
                        this.Completed(data, route);
                }
                else
                {
                    this.hasPendingRequest = false;
                    if (this.Failed != null)
                        this.Failed(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                this.hasPendingRequest = false;
                if (this.Failed != null)
                    this.Failed(ex.Message, route);
            }
        }
        /// <summary>
        /// Fire-and-forget variant: the response is neither read nor checked, Completed is never
        /// raised, and a non-success status raises nothing. Failed fires only when an exception is
        /// thrown.
        /// </summary>
        public async void PostDataEncrypted(String route, object obj)
        {

            try
            {
                if (this.WebApiAuth != null)
                {
                    if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        var objWithAuth = (DtoBase)obj;
                        if (objWithAuth != null)
                        {
                            if (objWithAuth.Authentication == null)
                            {
                                objWithAuth.Authentication = this.WebApiAuth;
                            }
                        }
                    }
                }
                var jsonString = JsonConvert.SerializeObject(obj, Formatting.Indented, new IsoDateTimeConverter());


                StringContent content = new StringContent(
               Newtonsoft.Json.JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(jsonString)), Formatting.Indented, new IsoDateTimeConverter()), Encoding.UTF8,
               "application/json");
                if (this.hasPendingRequest)
                {
                    try
                    {
                        this.m_HttpClient.CancelPendingRequests();
                    }
                    catch
                    {

                    }


                }
                this.hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                var response = await this.m_HttpClient.PostAsync(this.GetUrl(route), content);
                this.hasPendingRequest = false;
            }
            catch (Exception ex)
            {
                this.hasPendingRequest = false;
                if (this.Failed != null)
                    this.Failed(ex.Message, route);
            }
        }

        #endregion Methods
    }
}
