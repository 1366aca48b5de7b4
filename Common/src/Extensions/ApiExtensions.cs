/*
 * Wraps calls to the application's API in extension methods on a URL string. Each request helper
 * catches its exceptions and returns a tuple of data, ApiStatus, message and exception.
 * ConfigureProxy installs Flurl's global client factory and JSON serializer, and every Flurl-based
 * helper here goes through that global setup, so it should run before they are used; GetProxy
 * builds the WebProxy it takes from saved settings. The non-Raw helpers insert
 * SharedObjects.ApiUrlPath and an endpoint after the base address, while the Raw helpers use the
 * address as given. All helpers except Ping clear the shared SharedObjects.StatusCode first and
 * may refill it, and the post helpers skip the network entirely in Investigate mode, while
 * CheckResponse builds its own HttpClient instead of using Flurl's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Factory;
using Common.Models;
using Common.Settings;
using Common.Shared;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Flurl.Http.Content;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using ApiStatus = Common.Shared.SharedEnums.ApiStatus;
using LogLevel = Common.Shared.SharedEnums.LogLevel;
using NullValueHandling = Newtonsoft.Json.NullValueHandling;

namespace Common.Extensions
{
    /// <summary>
    /// Holds no state of its own beyond Flurl's global settings and the SharedObjects fields it
    /// reads and writes, so concurrent calls share one StatusCode and the last write wins.
    /// </summary>
    public static class ApiExtensions
    {
        /// <summary>
        /// This replaces Flurl's global configuration, so it affects every request made afterwards.
        /// Call it before any request and again whenever the proxy setting changes. Both client
        /// factories send the hosts in the settings' host addresses to their address.
        /// </summary>
        public static void ConfigureProxy(this WebProxy proxy,bool isIgnoreNulValue=true)
        {
            // This is a process-wide ServicePointManager setting that leaves the choice of TLS
            // version to the operating system.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            // The host address list is read once here and handed to the factory, so later changes
            // to it take effect only after ConfigureProxy runs again.
            var hostAddresses = SimsAppSettings.Instance.HostAddresses;
            // Flurl keeps one client per host, made by the factory in force at its first call;
            // dropping them makes the hosts already called use the new factory as well.
            FlurlHttp.GlobalSettings.FlurlClientFactory.Dispose();
            if (proxy == null)
            {
                // With no proxy, Flurl's default handler connects directly. The serializer
                // settings are the same in both branches, so outgoing JSON looks the same with or
                // without a proxy.
                FlurlHttp.Configure(settings =>
                {
                    // The direct factory receives only the host addresses, with no proxy.
                    settings.HttpClientFactory = new HostAddressHttpClientFactory(hostAddresses);
                    // Null members are left out of outgoing JSON when isIgnoreNulValue is true
                    // (the default) and written as null otherwise; dates are written day first as
                    // two-digit day, two-digit month and four-digit year separated by slashes, in
                    // local time. Responses are read below with their own yyyy-MM-dd converter, so
                    // the two directions use different date formats.
                    settings.JsonSerializer = new NewtonsoftJsonSerializer(new JsonSerializerSettings
                    {
                        NullValueHandling = isIgnoreNulValue ? NullValueHandling.Ignore : NullValueHandling.Include,
                        DateFormatString = "dd/MM/yyyy",
                        DateTimeZoneHandling = DateTimeZoneHandling.Local
                    });
                });

                // Returning here keeps the proxy branch below from overwriting the direct
                // configuration.
                return;
            }

            FlurlHttp.Configure(settings =>
            {
                // Same serializer as the direct branch; only the client factory differs, carrying
                // the proxy along with the host addresses.
                settings.HttpClientFactory = new ProxyHttpClientFactory(proxy, hostAddresses);
                settings.JsonSerializer = new NewtonsoftJsonSerializer(new JsonSerializerSettings
                {
                    NullValueHandling = isIgnoreNulValue ? NullValueHandling.Ignore : NullValueHandling.Include,
                    DateFormatString = "dd/MM/yyyy",
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });
            });
        }

        /// <summary>
        /// Builds a WebProxy from the saved proxy setting, or returns null when none is saved and
        /// isHosted is false. When hosted, a missing setting is replaced by a fixed default host
        /// and port without credentials and saved, so later runs find it already set. A non-numeric
        /// Port makes int.Parse throw, and that exception is not caught here.
        /// </summary>
        public static WebProxy GetProxy(this SimsAppSettings appSettings,bool isHosted=false)
        {
            if (appSettings.Proxy == null)
            {
                Log.Event("Proxy is nothing");
                // Null means a direct connection, which ConfigureProxy accepts.
                if (!isHosted)
                    return null;
                
                appSettings.Proxy = new SimsAppSettings.ProxySetting
                {
                    Host = "proxy.internal.example",
                    Port = "3128",
                    Username = null,
                    Password = null
                };
                // The default is saved before the proxy is built from it, so the stored settings
                // now carry it too.
                appSettings.Save();
            }
            var settingProxy = appSettings.Proxy;
            // A blank port uses the single-argument constructor, which takes Host as the whole
            // proxy address; otherwise Host and the parsed port are combined, e.g. Host proxy and
            // Port 8080 give proxy:8080.
            var proxy = settingProxy.Port.IsNullOrWhiteSpace() ? new WebProxy(settingProxy.Host) : new WebProxy(settingProxy.Host, int.Parse(settingProxy.Port));
            // Credentials are attached only when a username is set; the stored password is passed
            // through Decrypt first, so the setting must hold it in the form Decrypt expects.
            if (settingProxy.Username.IsNotNullOrWhiteSpace())
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new NetworkCredential(userName: settingProxy.Username, password: settingProxy.Password.Decrypt());
            }
            // The username is logged as empty text when none is configured, since concatenating
            // null adds nothing.
            Log.Event("The application using Proxy with name " + settingProxy.Username);
            return proxy;
        }
        
        /// <summary>
        /// Same construction as the SimsAppSettings overload but with no hosted fallback: a missing
        /// setting always yields null.
        /// </summary>
        public static WebProxy GetProxy(this EnrolmentAppSettings appSettings)
        {
            if (appSettings.Proxy == null)
            {
                Log.Event("Proxy is nothing");
                return null;
            }
            var settingProxy = appSettings.Proxy;
            // Blank-port handling, int.Parse failure and the credential rule are the same as in
            // the other overload.
            var proxy = settingProxy.Port.IsNullOrWhiteSpace() ? new WebProxy(settingProxy.Host) : new WebProxy(settingProxy.Host, int.Parse(settingProxy.Port));
            if (settingProxy.Username.IsNotNullOrWhiteSpace())
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new NetworkCredential(userName: settingProxy.Username, password: settingProxy.Password.Decrypt());
            }
            Log.Event("The application using Proxy with name " + settingProxy.Username);
            return proxy;
        }

        /// <summary>
        /// GET {apiUrl}/{ApiUrlPath}/{endpoint}/{pathSegments} with the query object's properties
        /// as the query string.
        /// </summary>
        public static async Task<(T data, ApiStatus status, string message, Exception exception)> Get<T>(this string apiUrl, string endpoint, object queryParams = null, params object[] pathSegments)
        {
            // Cleared first so a value left by an earlier call is not read as this call's; only
            // the FlurlHttpException branch sets it again.
            SharedObjects.StatusCode = string.Empty;
            try
            {
                // new Uri throws for a relative or malformed apiUrl, and the general catch turns
                // that into an Error result.
                var url = new Url(new Uri(apiUrl));
                // Flurl's Url is changed in place, so the base gains ApiUrlPath and then endpoint,
                // e.g. path api and endpoint users give {base}/api/users.
                url.AppendPathSegments(SharedObjects.ApiUrlPath, endpoint);
                // Extra segments follow the endpoint in order, e.g. pathSegments 5 and items add
                // /5/items.
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments);

                // A null queryParams adds nothing; otherwise each public property becomes a
                // name=value pair. Under Flurl's default settings GetStringAsync throws
                // FlurlHttpException for a non-success status.
                var responseString = await url.SetQueryParams(queryParams).GetStringAsync();
                // Typed as object but filled only with ErrorEventArgs, which the loop below casts
                // back.
                var errors = new List<object>();
                var response =default(T);
                // Deserialization runs on a thread-pool thread; response and errors are captured
                // variables written inside the lambda and read after the await.
                await Task.Run(() =>
                {
                    response = JsonConvert.DeserializeObject<T>(responseString,new JsonSerializerSettings
                    {
                        Error = delegate(object sender, ErrorEventArgs args)
                        {
                            // Marking the error handled makes Json.NET skip the bad value and keep
                            // going, so the caller gets a partly filled object instead of an
                            // exception.
                            errors.Add(args);
                            args.ErrorContext.Handled = true;
                        },
                        Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                        DateTimeZoneHandling = DateTimeZoneHandling.Local
                    });
                });
                
                if (!errors.Any()) return (response,ApiStatus.Success,"OK",null);
                
                var messageError= string.Empty;
                // Every error is logged, but each one with a path replaces messageError, so the
                // message names only the last such path, e.g. errors at items[0].date and then
                // total give Invalid value for 'total'.
                foreach (ErrorEventArgs errorEvent in errors)
                {
                    if(errorEvent.ErrorContext.Path.IsNotNullOrWhiteSpace())
                        messageError = "Invalid value for '" + errorEvent.ErrorContext.Path + "'."+Environment.NewLine;
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                }

                // The heading and closing line are added only when some path was recorded.
                if (messageError.IsNotNullOrWhiteSpace())
                {
                    messageError = "Unexpected error with the API: "+ Environment.NewLine + messageError;
                    messageError += "Please contact Pelvania Customer Success for more information.";
                }
                
                // Parse problems still report ApiStatus.Success with the partial data; callers
                // tell them apart by the message and the non-null exception, whose message is
                // empty when no error had a path.
                return (response,ApiStatus.Success,"Cannot parse API response",new Exception(messageError));
            }
            catch (FlurlHttpException ex) // API error
            {
                // Records the HTTP status as text, e.g. 500 becomes "500". With no status, as when
                // no response arrived, a 407 in the message is taken as proxy authentication being
                // required; anything else leaves it empty.
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception",ex);
                // Error results always carry default(T).
                return (default,ApiStatus.Error,ex.Message,ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception",e);
                return (default,ApiStatus.Error,e.Message,e);
            }
        }

        /// <summary>
        /// POST to {apiUrl}/{ApiUrlPath}/{endpoint}/{pathSegments}?{queryParams} with bodyData as
        /// the JSON body.
        /// </summary>
        public static async Task<(T data, ApiStatus status, string message, Exception exception)> Post<T>(this string apiUrl, string endpoint, object bodyData = null, object queryParams = null, params object[] pathSegments)
        {
            // Cleared before the Investigate check, so a skipped post leaves StatusCode empty.
            SharedObjects.StatusCode = string.Empty;
            try
            {
                // In Investigate mode no request is sent; the result is an Error with a null
                // exception, so callers that look only at the exception will not see the skip.
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                  
                var url = new Url(new Uri(apiUrl));
                url.AppendPathSegments(SharedObjects.ApiUrlPath, endpoint);
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                // The body is serialised with the global serializer set by ConfigureProxy. A null
                // bodyData is sent as a JSON null.
                var responseString = await url.SetQueryParams(queryParams)
                    .PostJsonAsync(bodyData)
                    .ReceiveString();

                var errors = new List<object>();
                // Unlike Get, deserialization runs inline on the current context.
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });
                
                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                // Parse errors are only logged: the result is Success with the partial data,
                // message Cannot parse API and a null exception, whereas Get returns an exception
                // in that case.
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                // Same status capture as in Get.
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception",ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }

        /// <summary>
        /// Uploads one stream as a multipart form to the same endpoint layout as Post, with
        /// bodyData's properties as extra text fields.
        /// </summary>
        public static async Task<(T data, ApiStatus status, string message, Exception exception)> PostFile<T>(this string apiUrl, PostFile postFile, string endpoint, object bodyData = null, object queryParams = null, params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                var url = new Url(new Uri(apiUrl));
                url.AppendPathSegments(SharedObjects.ApiUrlPath, endpoint);
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                string responseString;
                // Without bodyData, the form contains only the file part.
                if (bodyData == null)
                {
                    // postFile.Key names the form field and Name the file name sent with the part;
                    // the stream is read when the request goes out, from its current position.
                    responseString = await url.SetQueryParams(queryParams)
                        .PostMultipartAsync(p => p.AddFile(postFile.Key, postFile.Stream, postFile.Name))
                        .ReceiveString();
                }
                else
                {
                    // Each public property of bodyData becomes a string form part, placed ahead
                    // of the file part.
                    responseString = await url.SetQueryParams(queryParams)
                      .PostMultipartAsync(p => p.AddStringParts(bodyData).AddFile(postFile.Key, postFile.Stream, postFile.Name))
                      .ReceiveString();
                }

                var errors = new List<object>();
                // Response handling matches Post: errors are logged and the partial result still
                // counts as Success.
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });

                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception", ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }
        /// <summary>
        /// Like PostFile but for a list of streams, each added as its own file part under its own
        /// Key. A null list throws while the form is built and comes back as an Error result.
        /// </summary>
        public static async Task<(T data, ApiStatus status, string message, Exception exception)> PostFiles<T>(this string apiUrl, List<PostFile> postFiles, string endpoint, object bodyData = null, object queryParams = null, params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                var url = new Url(new Uri(apiUrl));
                url.AppendPathSegments(SharedObjects.ApiUrlPath, endpoint);
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                string responseString;
                if (bodyData == null)
                {
                    // With no bodyData the form holds only the file parts, in list order; an empty
                    // list sends a form with no parts.
                    responseString = await url.SetQueryParams(queryParams)
                        .PostMultipartAsync(p => { foreach (var file in postFiles) { p.AddFile(file.Key, file.Stream, file.Name); } })
                        .ReceiveString();
                }
                else
                {
                    // String parts from bodyData come first, followed by the files in list
                    // order.
                    responseString = await url.SetQueryParams(queryParams)
                      .PostMultipartAsync(p => { p.AddStringParts(bodyData); foreach (var file in postFiles) { p.AddFile(file.Key, file.Stream, file.Name); } })
                      .ReceiveString();
                }

                var errors = new List<object>();
                // Response handling matches Post.
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });

                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception", ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }
        
        /// <summary>
        /// Same as Get except that neither ApiUrlPath nor an endpoint is inserted: apiUrl is the
        /// full base and only pathSegments extend it.
        /// </summary>
        public static async Task<(T, ApiStatus, string, Exception)> GetRaw<T>(this string apiUrl,object queryParams=null,params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                var url = new Url(new Uri(apiUrl));
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments);

                var responseString = await url.SetQueryParams(queryParams).GetStringAsync();
                var errors = new List<object>();
                var response =default(T);
                // As in Get, parsing runs on the thread pool and collects errors instead of
                // throwing.
                await Task.Run(() =>
                {
                    response = JsonConvert.DeserializeObject<T>(responseString,new JsonSerializerSettings
                    {
                        Error = delegate(object sender, ErrorEventArgs args)
                        {
                            errors.Add(args);
                            args.ErrorContext.Handled = true;
                        },
                        Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                        DateTimeZoneHandling = DateTimeZoneHandling.Local
                    });
                });
                
                if (!errors.Any()) return (response,ApiStatus.Success,"OK",null);
                
                var messageError= string.Empty;
                foreach (ErrorEventArgs errorEvent in errors)
                {
                    if(errorEvent.ErrorContext.Path.IsNotNullOrWhiteSpace())
                        messageError = "Invalid value for '" + errorEvent.ErrorContext.Path + "'."+Environment.NewLine;
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                }

                if (messageError.IsNotNullOrWhiteSpace())
                {
                    messageError = "Unexpected error with the API: "+ Environment.NewLine + messageError;
                    messageError += "Please contact Pelvania Customer Success for more information.";
                }
                
                // Same result shape as Get on parse errors: Success, partial data and an exception
                // naming the last failing path.
                return (response,ApiStatus.Success,"Cannot parse API response",new Exception(messageError));
            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception",ex);
                return (default,ApiStatus.Error,ex.Message,ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception",e);
                return (default,ApiStatus.Error,e.Message,e);
            }
        }

        /// <summary>
        /// Raw counterpart of Post. Here queryParams comes before bodyParams, the reverse of Post's
        /// order, so positional arguments do not carry over between the two.
        /// </summary>
        public static async Task<(T, ApiStatus, string, Exception)> PostRaw<T>(this string apiUrl, object queryParams = null, object bodyParams = null, params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                var url = new Url(new Uri(apiUrl));
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                // bodyParams goes through the global Flurl serializer, so the null and date rules
                // set in ConfigureProxy apply to it.
                var responseString = await url.SetQueryParams(queryParams)
                    .PostJsonAsync(bodyParams)
                    .ReceiveString();

                var errors = new List<object>();
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });

                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                // Parse errors give Success with the partial data and a null exception, as in
                // Post.
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception",ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }

        /// <summary>
        /// Single-file upload against the raw address with no ApiUrlPath or endpoint; like PostRaw,
        /// queryParams precedes bodyParams.
        /// </summary>
        public static async Task<(T, ApiStatus, string, Exception)> PostFileRaw<T>(this string apiUrl,PostFile postFile, object queryParams = null, object bodyParams = null, params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                var url = new Url(new Uri(apiUrl));
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                string responseString;
                // A null bodyParams sends only the file part; otherwise its properties become text
                // parts placed before the file.
                if (bodyParams == null)
                {
                    responseString = await url.SetQueryParams(queryParams)
                        .PostMultipartAsync(p => p.AddFile(postFile.Key, postFile.Stream, postFile.Name))
                        .ReceiveString();
                }
                else
                {
                    responseString = await url.SetQueryParams(queryParams)
                      .PostMultipartAsync(p => p.AddStringParts(bodyParams).AddFile(postFile.Key, postFile.Stream, postFile.Name))
                      .ReceiveString();
                }

                var errors = new List<object>();
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });

                // Response handling matches Post.
                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception", ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }
        /// <summary>
        /// Multi-file upload against the raw address, with string parts from bodyParams first and
        /// then each file in list order.
        /// </summary>
        public static async Task<(T, ApiStatus, string, Exception)> PostFilesRaw<T>(this string apiUrl, List<PostFile> postFiles, object queryParams = null, object bodyParams = null, params object[] pathSegments)
        {
            SharedObjects.StatusCode = string.Empty;
            try
            {
                if (SharedObjects.AppMode == SharedEnums.AppMode.Investigate)
                    return (default, ApiStatus.Error, "App is in Investigate Mode, skip post request", null);
                var url = new Url(new Uri(apiUrl));
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments.ToList());

                string responseString;
                if (bodyParams == null)
                {
                    responseString = await url.SetQueryParams(queryParams)
                        .PostMultipartAsync(p => { foreach (var file in postFiles) { p.AddFile(file.Key, file.Stream, file.Name); } })
                        .ReceiveString();
                }
                else
                {
                    responseString = await url.SetQueryParams(queryParams)
                      .PostMultipartAsync(p => { p.AddStringParts(bodyParams); foreach (var file in postFiles) { p.AddFile(file.Key, file.Stream, file.Name); } })
                      .ReceiveString();
                }

                var errors = new List<object>();
                var response = JsonConvert.DeserializeObject<T>(responseString, new JsonSerializerSettings
                {
                    Error = delegate (object sender, ErrorEventArgs args)
                    {
                        errors.Add(args);
                        args.ErrorContext.Handled = true;
                    },
                    Converters = { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd" } },
                    DateTimeZoneHandling = DateTimeZoneHandling.Local
                });

                // Response handling matches Post.
                if (!errors.Any()) return (response, ApiStatus.Success, "OK", null);
                foreach (ErrorEventArgs errorEvent in errors)
                    Log.All("Deserialize API: " + errorEvent.ErrorContext.Error.Message);
                return (response, ApiStatus.Success, "Cannot parse API", null);

            }
            catch (FlurlHttpException ex) // API error
            {
                SharedObjects.StatusCode = ex.StatusCode == null ? ex.Message.Contains("407") ? "407" : string.Empty : ex.StatusCode.ToString() ;
                Log.All("Flurl exception", ex);
                return (default, ApiStatus.Error, ex.Message, ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception", e);
                return (default, ApiStatus.Error, e.Message, e);
            }
        }
        /// <summary>
        /// Sends a GET and reports the HTTP status, a text form of the response and any exception,
        /// without reading the body or touching SharedObjects.StatusCode.
        /// </summary>
        public static async Task<(int?,string, Exception)> Ping(this string apiUrl,object queryParams=null,params object[] pathSegments)
        {
            try
            {
                var url = new Url(new Uri(apiUrl));
                if (pathSegments.IsNotEmpty())
                    url = url.AppendPathSegments(pathSegments);

                // Under Flurl's default settings a non-success status throws, so a reply such as
                // 404 comes back through the catch with ex.StatusCode set, while a success returns
                // here with a null exception.
                var response = await url.SetQueryParams(queryParams).GetAsync();
                // ResponseMessage.ToString() gives HttpResponseMessage's text summary of status
                // line and headers, not the response body.
                return (response.StatusCode,response.ResponseMessage.ToString(), null);
            }
            catch (FlurlHttpException ex) // API error
            {
                Log.All("Flurl exception",ex);
                // StatusCode is null when no response arrived, e.g. on a connection failure.
                return (ex.StatusCode,ex.Message,ex);
            }
            catch (Exception e)
            {
                Log.All("Url exception",e);
                // Failures outside Flurl, such as a malformed apiUrl rejected by new Uri, have no
                // status code.
                return (null,e.Message,e);
            }
        }
        /// <summary>
        /// Returns true only when a GET to url completes with a success status within 30 seconds;
        /// every failure is logged as a warning and returns false rather than throwing.
        /// </summary>
        public static async Task<bool> CheckResponse(this string url, WebProxy proxy = null)
        {
            try
            {
                SharedObjects.StatusCode = string.Empty;
                // Despite its name, handler is the HttpClient; HostAddressHandler wraps the inner
                // HttpClientHandler so the same host addresses used by ConfigureProxy apply here.
                HttpClient handler;
                var hostAddresses = SimsAppSettings.Instance.HostAddresses;
                // This bypasses Flurl's global configuration, so the proxy and the host addresses
                // have to be passed in explicitly to be used.
                if (proxy != null)
                    handler = new HttpClient(new HostAddressHandler(hostAddresses, new HttpClientHandler() { Proxy = proxy })) { Timeout = 30.Seconds() };
                else
                    handler = new HttpClient(new HostAddressHandler(hostAddresses, new HttpClientHandler())) { Timeout = 30.Seconds() };

                // A timeout surfaces as an exception and ends in the catch, returning false.
                var response = await handler.GetAsync(url);
                // The numeric status is stored for any response, e.g. NotFound becomes "404"; a
                // thrown request leaves it empty from the reset above.
                SharedObjects.StatusCode = ((int)response.StatusCode).ToString();
                if (!response.IsSuccessStatusCode)
                {
                    // The log shows the enum name, e.g. NotFound, while StatusCode holds the
                    // number.
                    Log.Event($"Server error. Status code: {response.StatusCode}",LogLevel.Warning);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Event("Cannot connect to server: " + url, LogLevel.Warning,e);
                return false;
            }
            return true;
        }
    }
}
