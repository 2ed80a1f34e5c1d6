/*
 * Drives one panel over its local HTTP API. Each state change builds a JSON body, wraps it in an
 * ApiRequest and sends it on a Crestron worker thread. GetPanelInfo instead blocks on the caller's
 * thread. StartWatching sets monitoringChanges and opens a long-lived event stream on a worker
 * thread, and each id:/data: line pair becomes calls on the public delegate fields. When the
 * stream throws or the panel ends it, ConnectionChanged(false) is raised and a one-shot timer
 * reopens it after a delay that grows 10 s per failure up to 60 s; a successful open resets that
 * delay to zero.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Zenvatix.SimplSharp.Nanoleaf.Common;
using Zenvatix.SimplSharp.Nanoleaf.LocalApiResponses;

namespace midaLio
{
    /// <summary>
    /// One instance serves one address, port and token. The owner assigns the delegate fields, and
    /// they are called from worker threads, never from the thread that called a setter.
    /// </summary>
    internal sealed class LocalTransport
    {
        /// <summary>
        /// Passed as the module argument of the log callback by SendRequestAsync.
        /// </summary>
        private const string extModuleName = "NanoleafLocalTransport";

        /// <summary>
        /// Stream values are scaled before these are raised: brightness and saturation divided by
        /// 100, hue by 360. Colour temperature is passed through as the raw integer.
        /// </summary>
        public NanoleafDoubleDelegate BrightnessChanged;
        public NanoleafLongDelegate ColorTemperatureChanged;
        public NanoleafDoubleDelegate SaturationChanged;
        public NanoleafDoubleDelegate HueChanged;
        public NanoleafStringDelegate EffectChanged;
        public NanoleafStringArrayDelegate EffectListChanged;
        public NanoleafBoolDelegate PowerChanged;
        public NanoleafIntDelegate GestureReceived;
        public NanoleafDelegate ColorModeReset;
        /// <summary>
        /// Raised with true once the event stream opens, and with false when it fails or
        /// StopWatching runs.
        /// </summary>
        public NanoleafBoolDelegate ConnectionChanged;

        private NanoleafLogDelegate loggingCallback;

        private HttpClient httpClient;

        /// <summary>
        /// Gate read by WatchEventStream and CreateListenerThread; StartWatching sets it and
        /// StopWatching clears it.
        /// </summary>
        private bool monitoringChanges = false;

        private string shapeAddress;
        private int shapePort;
        private Uri shapeUri;

        /// <summary>
        /// Keeps the current event-stream request so StopWatching can abort a read that is blocked
        /// waiting for data.
        /// </summary>
        private HttpWebRequest httpWebRequest;

        private string shapeToken;

        private Timer reconnectTimer;
        /// <summary>
        /// Reconnect delay in milliseconds: 0 after a successful connect, raised by 10000 per
        /// failure and capped at 60000.
        /// </summary>
        private int reconnectTimeout = 0;

        /// <summary>
        /// Create a connection to the panel
        /// </summary>
        public LocalTransport(string address, int port, string apiKey)
        {
            // Address and port are kept only for MatchesEndpoint. The base Uri is built once, and
            // the key becomes the path segment after /api/v1/ in every request.
            shapeAddress = address;
            shapePort = port;
            shapeUri = new Uri(string.Format("http://{0}:{1}", address, port));

            httpClient = new HttpClient();

            shapeToken = apiKey;
        }

        public NanoleafLogDelegate GetLogCallback()
        {
            return loggingCallback;
        }

        public void SetLogCallback(NanoleafLogDelegate loggingCallback)
        {
            this.loggingCallback = loggingCallback;
        }

        /// <summary>
        /// Check to see if the remote IP and Port match
        /// </summary>
        public bool MatchesEndpoint(string ip, int port)
        {
            // The non-short-circuit & evaluates both comparisons but gives the same result as &&;
            // the string match is ordinal and case-sensitive.
            return ((shapeAddress == ip) &
                    (shapePort == port));
        }

        public bool MatchesEndpointAndToken(string ip, int port, string apiKey)
        {
            return MatchesEndpoint(ip, port) & (shapeToken == apiKey);
        }

        /// <summary>
        /// Send a request to Nanoleaf
        /// </summary>
        private HttpResponseMessage SendRequest(string path, string content, HttpMethod action)
        {
            // Paths begin with "/", so they resolve against the host root of the base Uri.
            Uri requestUri = new Uri(shapeUri, path);

            // With null content the request is sent without a body; the Get branch never uses it.
            HttpContent httpContent = content != null ? new StringContent(content, Encoding.UTF8) : null;

            // Each branch blocks on .Result, so the calling thread waits for the full response and
            // transport failures surface as exceptions. An action not listed returns null.
            switch (action)
            {
                case HttpMethod.Post:
                    return httpClient.PostAsync(requestUri, httpContent).Result;
                case HttpMethod.Get:
                    return httpClient.GetAsync(requestUri).Result;
                case HttpMethod.Put:
                    return httpClient.PutAsync(requestUri, httpContent).Result;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Create a background task to perform the request
        /// </summary>
        private void SendRequestAsync(ApiRequest request)
        {
            // Runs the request on a worker thread so setters return at once. Failures are only
            // logged, never thrown back to the caller.
            CrestronInvoke.BeginInvoke(delegate (object obj)
            {
                try
                {
                    HttpResponseMessage responseMessage = SendRequest(request.GetPath(), request.GetContent(), request.GetRequestAction());

                    // A null response comes only from SendRequest's default branch; the request is
                    // logged and dropped.
                    if (responseMessage == null)
                    {
                        GetLogCallback()?.Invoke(extModuleName, "SendRequestAsync", "Shape is unreachable");
                        return;
                    }

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        GetLogCallback()?.Invoke(extModuleName, "SendRequestAsync", "Response Code \"{0}\" for request \"{1}\"", responseMessage.StatusCode, new Uri(this.shapeUri, request.GetPath()));
                        return;
                    }

                    // When the callback is null, ?. skips both the call and its argument, so the
                    // body is never read. All setters in this class pass null.
                    request.GetResponseCallback()?.Invoke(responseMessage.Content.ReadAsStringAsync().Result);
                }
                catch (Exception ex)
                {
                    GetLogCallback()?.Invoke(extModuleName, "SendRequestAsync", "{0} - {1}", ex.Message, ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Pull general stats from the panel
        /// </summary>
        public CloudDevice GetPanelInfo()
        {
            try
            {
                // Runs synchronously on the caller's thread. The status code is not checked, so an
                // error body is handed to the deserialiser like any other. Any exception,
                // including from a null response, ends in the catch block and returns null.
                string resp = SendRequest("/api/v1/" + shapeToken, null, HttpMethod.Get).Content.ReadAsStringAsync().Result;

                CloudDevice info = JsonConvert.DeserializeObject<CloudDevice>(resp);

                // Null here means the body deserialised to nothing, for example an empty body or a
                // JSON null.
                if (info == null)
                    GetLogCallback()?.Invoke("NanoleafLocalTransport", "GetPanelInfo", "Panel Info response could not be deserialised.");

                return info;
            }
            catch (Exception ex)
            {
                GetLogCallback()?.Invoke("NanoleafLocalTransport", "GetPanelInfo", ex.Message);

                return null;
            }
        }

        public void SetBrightness(int value, long? transitionTimeSec)
        {
            // Duration is added only when a transition time is given. For example, value 50 with 2
            // gives {"brightness":{"value":50,"duration":2}}, and value 50 with null gives
            // {"brightness":{"value":50}}.
            var brightnessStr = transitionTimeSec == null ? "{\"brightness\":{\"value\":" + value.ToString() + "}}" : "{\"brightness\":{\"value\":" + value.ToString() + ",\"duration\":" + transitionTimeSec.ToString() + "}}";
            // Fire-and-forget: with no callback, the outcome shows only in the log or later
            // through the event stream.
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            request.SetContent(brightnessStr);
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void AdjustBrightness(int relative)
        {
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            // A relative step, so a negative value lowers brightness: -10 gives
            // {"brightness":{"increment":-10}}.
            request.SetContent("{\"brightness\":{\"increment\":" + relative.ToString() + "}}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void SetColorTemperature(int ctValue)
        {
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            // Absolute colour temperature, passed through unchecked.
            request.SetContent("{\"ct\":{\"value\":" + ctValue.ToString() + "}}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void AdjustColorTemperature(int relative)
        {
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            // Relative colour temperature step; the sign picks the direction.
            request.SetContent("{\"ct\":{\"increment\":" + relative.ToString() + "}}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void SetSaturation(int value)
        {
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            // The raw integer is sent; SaturationChanged later reports it divided by 100.
            request.SetContent("{\"sat\":{\"value\":" + value.ToString() + "}}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void SetHue(int value)
        {
            ApiRequest request = new ApiRequest();
            request.SetPath("/api/v1/" + shapeToken + "/state");
            // The raw integer is sent, while HueChanged reports it divided by 360, so a caller
            // echoing an event back must multiply by 360.
            request.SetContent("{\"hue\":{\"value\":" + value.ToString() + "}}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public void SelectEffect(string effectName)
        {
            ApiRequest request = new ApiRequest();
            // Effects go to the /effects endpoint rather than /state.
            request.SetPath("/api/v1/" + shapeToken + "/effects");
            request.SetContent("{\"select\":" + JsonConvert.ToString(effectName) + "}");
            request.SetResponseCallback(null);
            request.SetRequestAction(HttpMethod.Put);
            SendRequestAsync(request);
        }

        public string GetToken()
        {
            return shapeToken;
        }

        private void WatchEventStream(object ignored)
        {
            Stream stream = null;
            try
            {
                // Does nothing when StopWatching ran first or there is no token; no reconnect
                // timer is armed on this path, since only the catch block arms it.
                if (monitoringChanges && shapeToken != null)
                {
                    // Subscribes to event ids 1 to 4, the same ids DeserializeJsonEvents switches
                    // on.
                    Uri requestUri = new Uri(shapeUri, "/api/v1/" + shapeToken + "/events?id=1,2,3,4");

                    httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
                    httpWebRequest.Method = "GET";
                    httpWebRequest.KeepAlive = true;
                    // An infinite timeout lets the read wait for events indefinitely; only Abort,
                    // a network error or the end of the stream ends it.
                    httpWebRequest.Timeout = -1;

                    stream = httpWebRequest.GetResponse().GetResponseStream();

                    // Raised once the response headers arrive. ResetTimer then zeroes the back-off
                    // so the next failure waits 10 s.
                    ConnectionChanged(true);

                    ResetTimer();

                    StreamReader streamReader = new StreamReader(stream);
                    string line;
                    // The id persists across lines: an "id:" line sets the type for the data lines
                    // that follow, and data lines seen before any id are skipped. For example,
                    // "id: 1" then "data: {...}" calls DeserializeJsonEvents(json, 1).
                    int id = -1;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.StartsWith("id:"))
                        {
                            // A non-numeric id throws, which ends the whole stream through the
                            // catch block.
                            id = int.Parse(line.Replace("id:", "").Trim());
                        }
                        else if (line.StartsWith("data:") && id != -1)
                        {
                            DeserializeJsonEvents(line.Replace("data:", "").Trim(), id);
                        }
                    }

                    // The panel ended the stream, for example on a restart: the catch block raises
                    // the connection-lost event and arms the reconnect.
                    throw new IOException("The panel closed the event stream");
                }
            }
            catch (Exception ex)
            {
                // Handling is posted to another worker thread. Timeout and abort messages,
                // including the abort from StopWatching, are not logged, but the connection-lost
                // event and back-off still run.
                CrestronInvoke.BeginInvoke(delegate (object ignored2)
                {
                    string msgLower = ex.Message.ToLower();
                    if (!msgLower.Contains("timed out") && !msgLower.Contains("aborted"))
                        GetLogCallback()?.Invoke("NanoleafLocalTransport", "WatchEventStream", "{0} - {1}", ex.Message, ex.StackTrace);

                    ConnectionChanged(false);

                    // Successive failures wait 10 s, 20 s, 30 s and so on, capped at 60 s.
                    ResetTimerWithTimeout();
                });
            }
            finally
            {
                // Runs on both normal end and exception; httpWebRequest stays assigned so
                // StopWatching can still abort.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        private void DeserializeJsonEvents(string json, int id)
        {
            try
            {
                EventstreamEvent[] events;
                // Id 4 is parsed as gesture events and every other id as attribute events; each
                // cast in the switch below relies on this pairing. Any parse error is logged, the
                // batch is dropped and the stream keeps reading.
                if (id == 4)
                {
                    events = JsonConvert.DeserializeObject<EventstreamResponse<GestureEvent>>(json).Events;
                }
                else
                {
                    events = JsonConvert.DeserializeObject<EventstreamResponse<AttributeEvent>>(json).Events;
                }
                switch (id)
                {
                    case 1:
                        foreach (AttributeEvent e in events.Cast<AttributeEvent>())
                        {
                            switch (e.Attr)
                            {
                                case 1:
                                    // For id 1, the Attr codes map to power, brightness, hue,
                                    // saturation, colour temperature and colour mode. For example,
                                    // Attr 3 with value 180 raises HueChanged(0.5), and Attr 2
                                    // with 75 raises BrightnessChanged(0.75).
                                    PowerChanged?.Invoke(GetBool(e.Value));
                                    break;
                                case 2:
                                    BrightnessChanged?.Invoke(GetInt(e.Value) / 100.0);
                                    break;
                                case 3:
                                    HueChanged?.Invoke(GetInt(e.Value) / 360.0);
                                    break;
                                case 4:
                                    SaturationChanged?.Invoke(GetInt(e.Value) / 100.0);
                                    break;
                                case 5:
                                    ColorTemperatureChanged?.Invoke(GetInt(e.Value));
                                    break;
                                case 6:
                                    // A mode switch zeroes the values that no longer apply: hs
                                    // clears colour temperature, ct clears hue and saturation, and
                                    // effect clears all three. ColorModeReset is raised only for
                                    // hs and ct, and other mode strings are ignored.
                                    switch (e.Value.ToString())
                                    {
                                        case "hs":
                                            ColorModeReset?.Invoke();
                                            ColorTemperatureChanged?.Invoke(0L);
                                            break;
                                        case "ct":
                                            ColorModeReset?.Invoke();
                                            HueChanged?.Invoke(0.0);
                                            SaturationChanged?.Invoke(0.0);
                                            break;
                                        case "effect":
                                            ColorTemperatureChanged?.Invoke(0L);
                                            HueChanged?.Invoke(0.0);
                                            SaturationChanged?.Invoke(0.0);
                                            break;
                                    }
                                    break;
                            }
                        }
                        break;
                    case 2:
                        // Id 2 batches are parsed but raise nothing.
                        break;
                    case 3:
                        {
                            // Sorting on Attr == 2 descending puts effect-list entries first, so
                            // EffectListChanged fires before EffectChanged in the same batch.
                            // OrderBy is stable, so the rest keep their order.
                            AttributeEvent[] sortedEvents = (from x in events.Cast<AttributeEvent>()
                                                             orderby x.Attr == 2 descending
                                                             select x).ToArray();
                            foreach (AttributeEvent e in sortedEvents)
                            {
                                switch (e.Attr)
                                {
                                    case 1:
                                        EffectChanged?.Invoke(e.Value.ToString());
                                        break;
                                    case 2:
                                        // Attr 2 carries a JSON array that is converted to
                                        // string[]; a non-array value throws and drops the batch.
                                        string[] args = e.Value.ToObject<string[]>();
                                        EffectListChanged?.Invoke(args);
                                        break;
                                }
                            }
                            break;
                        }
                    case 4:
                        foreach (GestureEvent e in events.Cast<GestureEvent>())
                        {
                            // The gesture number is passed on unchanged.
                            GestureReceived?.Invoke(e.Gesture);
                        }
                        break;
                    default:
                        // Unknown ids are first parsed as attribute events, so a body of another
                        // shape is logged by the catch block instead of here.
                        GetLogCallback()?.Invoke("NanoleafLocalTransport", "EventDeserialiser", "Unknown event type - {0}", id);
                        break;
                }
            }
            catch (Exception ex)
            {
                GetLogCallback()?.Invoke("NanoleafLocalTransport", "EventDeserialiser", "{0} - {1}", ex.Message, ex.StackTrace);
            }
        }

        private bool GetBool(JToken valueObject)
        {
            // JToken text for a JSON boolean is "True" or "False", which bool.Parse accepts
            // case-insensitively; anything else throws into the caller's catch.
            return bool.Parse(valueObject.ToString());
        }

        private int GetInt(JToken valueObject)
        {
            // A fractional or non-numeric value throws, and the caller drops the whole batch.
            return int.Parse(valueObject.ToString());
        }

        public void StartWatching()
        {
            // Must be set before the stream is opened, because WatchEventStream returns at once
            // while the flag is false.
            monitoringChanges = true;

            HandleEventStream();
        }

        private void HandleEventStream()
        {
            CrestronInvoke.BeginInvoke(WatchEventStream);
        }

        /// <summary>
        /// Arms a one-shot timer (period -1) and replaces any pending one, so only one reconnect is
        /// ever queued.
        /// </summary>
        private void ResetTimerWithTimeout()
        {
            //first disposed any outstanding timers
            reconnectTimer?.Dispose();

            //then increment our timeout, up to a maximum of 60s
            reconnectTimeout = Math.Min(reconnectTimeout + 10000, 60000);

            //then finally start the reconnect timer again
            reconnectTimer = new Timer(CreateListenerThread, null, reconnectTimeout, -1);
        }

        private void CreateListenerThread(object timerObj)
        {
            // Runs on a timer thread; the flag check stops a timer armed just before StopWatching
            // from reopening the stream.
            if (monitoringChanges)
                HandleEventStream();
        }

        /// <summary>
        /// Clears any pending reconnect and zeroes the delay after a successful open.
        /// </summary>
        private void ResetTimer()
        {
            //first disposed any outstanding timers
            reconnectTimer?.Dispose();

            //reset the timeout so next request happens promptly
            reconnectTimeout = 0;
        }

        public void StopWatching()
        {
            monitoringChanges = false;

            // Abort makes a blocked GetResponse or ReadLine throw, so the catch path runs too: it
            // raises ConnectionChanged(false) again and arms a timer that the cleared flag then
            // turns into a no-op.
            if (httpWebRequest != null)
                httpWebRequest.Abort();
            ConnectionChanged(false);
            reconnectTimer?.Dispose();
        }
    }
}
