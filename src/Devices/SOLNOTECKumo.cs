/*
 * Connects to a cloud HVAC account, keeps an access token valid, turns each zone the account
 * reports into a KumoHVAC device, and keeps those devices current through timed polling and a
 * Socket.IO push connection. Link signs in by trying a refresh token before the username and
 * password, loads the profile, reads sites and their zones, and then starts push and polling.
 * Every REST call goes through execute, which holds tokenLock, makes sure a token is valid and
 * retries once on 401. Poll re-reads the zones and asks the socket for status, while push events
 * update devices directly. Devices is shared by polling, push handlers and commands, and each read
 * or write locks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECKumo : SOLNOTECBaseActions
    {
        public const string cApiUrl = "https://app-prod.kumocloud.com/v3/";
        public const string cSocketUrl = "https://socket-prod.kumocloud.com";
        public const string cAppVersion = "3.2.4";

        /// <summary>
        /// Guards the credentials, both tokens, the login block and both HTTP clients. Every REST
        /// request runs inside this lock, so requests are serialized and the token cannot change
        /// while one is in flight.
        /// </summary>
        private readonly object tokenLock = new object();
        private SOLNOTECHttp apiHttp, authHttp;
        private string accountName = string.Empty, accountPassword = string.Empty;
        private string accessToken = string.Empty, currentRefreshToken = string.Empty;
        /// <summary>
        /// Stored one minute before the real expiry by applyTokens, so a token is never sent in its
        /// last minute.
        /// </summary>
        private DateTime accessTokenExpires = DateTime.MinValue;
        /// <summary>
        /// Set 15 minutes ahead when a password sign-in is rejected. Link clears it only when the
        /// account or password changes.
        /// </summary>
        private DateTime loginBlockedUntil = DateTime.MinValue;
        private string sessionId = string.Empty;
        private SOLNOTECPolling poller;
        /// <summary>
        /// True when the last REST response was 429. Poll reads it so that a rate limit does not
        /// mark devices offline.
        /// </summary>
        private bool rateLimited = false;
        /// <summary>
        /// Receives each new refresh token so the caller can store it and later pass it back to
        /// Link.
        /// </summary>
        public Action<string> onToken;
        string currentAppVersion = ai.hq(956646584);
        string currentApiUrl = ai.hq(956647263);
        string currentSocketUrl = ai.hq(956648055);
        int pollingInterval = 60;
		/// <summary>
		/// Keyed by the device address that zone data and push events carry. Code locks the
		/// dictionary itself before reading or writing it.
		/// </summary>
		private Dictionary<string, KumoHVAC> devices = new Dictionary<string, KumoHVAC>();
        private SOLNOTECSocketIO pushSocket;
        private SOLNOTECTimer reconnectTimer;
        /// <summary>
        /// True from startPush until stopPush. scheduleReconnect returns at once when it is false,
        /// so a close that arrives after stopPush does not bring the socket back.
        /// </summary>
        private bool pushWanted = false;
        private readonly object pushLock = new object();
        public SOLNOTECKumo()
        {
        }

        public string appVersion { get { return currentAppVersion; } set { currentAppVersion = value; } }
        public string apiUrl { get { return currentApiUrl; } set { currentApiUrl = value; } }
        public string socketUrl { get { return currentSocketUrl; } set { currentSocketUrl = value; } }
        /// <summary>
        /// A value of zero or less turns polling off. startPolling raises values below 30 to 30.
        /// </summary>
        public override int pollingSeconds { get { return pollingInterval; } set { pollingInterval = value; } }
        public string refreshToken { get { return currentRefreshToken; } }
		public Dictionary<string, KumoHVAC> Devices { get { return devices; } }
		private void setDevices(Dictionary<string, KumoHVAC> value) { devices = value; }
        /// <summary>
        /// Hands the console to helpers and devices that already exist. Objects created later take
        /// onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke(ai.hq(956646572));
            if (apiHttp != null) { apiHttp.onConsole = console; }
            if (authHttp != null) { authHttp.onConsole = console; }
            if (poller != null) { poller.onConsole = console; }
            if (pushSocket != null) { pushSocket.onConsole = console; }
			lock (Devices) { foreach (var d in Devices.Values) { d.onConsole = console; } }
        }
        /// <summary>
        /// The optional token is a refresh token from an earlier onToken call. Returns true only
        /// after sign-in and the first device load both succeed. On any failure, polling and push
        /// stay stopped and existing devices are marked offline.
        /// </summary>
        public bool Link(string username, string password, string token = "")
        {
            onConsole?.Invoke(string.Format(ai.hq(956646554), username, pollingSeconds));
            try
            {
                onBegin?.Invoke();
                // Stopping both services first means a relink never runs next to old timers or
                // sockets.
                stopPolling();          // stop the polling service
                stopPush();          // stop the push service
                isLinked = false;
                string account = (username ?? string.Empty).Trim();
                if (account.Length == 0 || string.IsNullOrEmpty(password))
                {
                    onInvalidLogin?.Invoke();
                    return false;
                }
                lock (tokenLock)
                {
                    // New credentials lift the 15-minute block so they are tried at once.
                    // Resubmitting the same rejected credentials keeps the block.
                    if (!account.Equals(accountName, StringComparison.OrdinalIgnoreCase) || password != accountPassword) { loginBlockedUntil = DateTime.MinValue; }
                    accountName = account; accountPassword = password;
                    accessToken = string.Empty;
                    accessTokenExpires = DateTime.MinValue;
                    currentRefreshToken = token ?? string.Empty;
                    // New clients carry no bearer header from the previous account. applyTokens
                    // adds it to apiHttp only.
                    apiHttp?.Dispose(); apiHttp = createHttp();
                    authHttp?.Dispose(); authHttp = createHttp();
                    // Runs inside tokenLock, which ensureToken needs.
                    if (!ensureToken()) { markOffline(); return false; }
                }
                loadProfile();
                // Passing true also fetches the profile of each device that already exists.
                if (!refreshDevices(true)) { markOffline(); return false; }
                startPush(); startPolling(); isLinked = true; onEnd?.Invoke(); return true;
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956647282), ex); }
            return false;
        }
        public override void Dispose()
        {
            onConsole?.Invoke(ai.hq(956647266));
            stopPolling();      // stop the polling service
            stopPush();      // stop the push service
            apiHttp?.Dispose(); apiHttp = null;
            authHttp?.Dispose(); authHttp = null;
            isLinked = false;
        }
        private SOLNOTECHttp createHttp()
        {
            var http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            http.Link(apiUrl, 20, ai.hq(956646595));
            http.AddAcceptHeader(ai.hq(956646595));
            http.AddDefaultHeader(ai.hq(956647206), appVersion);
            http.AddDefaultHeader(ai.hq(956647186), ai.hq(956647168));
            return http;
        }
        /// <summary>
        /// Only a 2xx code counts. A null status, meaning no response at all, is a failure.
        /// </summary>
        private static bool isSuccess(HttpStatusCode? status) { return status.HasValue && (int)status.Value >= 200 && (int)status.Value < 300; }
        /// <summary>
        /// Returns null for null or empty text, for invalid JSON and for valid JSON that is not an
        /// object, such as an array.
        /// </summary>
        private static JObject parseObject(string json) { try { return JToken.Parse(json ?? string.Empty) as JObject; } catch { return null; } }
        /// <summary>
        /// The caller must hold tokenLock. Expiry comes from the token's exp claim in Unix seconds.
        /// For example, exp 3600 gives 01:00 UTC on 1 Jan 1970, stored as 00:59. With no exp claim
        /// the token counts as valid for 18 minutes, stored as 17.
        /// </summary>
        private bool applyTokens(string access, string refresh)
        {
            if (string.IsNullOrEmpty(access)) { return false; }
            var claims = SOLNOTECAzureB2C.claims(access);
            long exp = (long?)claims[ai.hq(956647178)] ?? 0L;
            var session = claims[ai.hq(956647420)];
            accessToken = access;
            accessTokenExpires = (exp > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(exp) : DateTime.UtcNow.AddMinutes(18)).AddMinutes(-1);
            if (session != null) { sessionId = session.ToString(); }
            // Fires onToken only when the refresh token really changed. A response without one
            // keeps the current refresh token.
            if (!string.IsNullOrEmpty(refresh) && refresh != currentRefreshToken) { currentRefreshToken = refresh; onToken?.Invoke(refresh); }
            apiHttp?.AddBearerAuthentication(accessToken);
            return true;
        }
        /// <summary>
        /// The caller must hold tokenLock. Tries three steps in order: the cached token, the
        /// refresh token, then the password. It reports problems through onError and returns false
        /// rather than throwing.
        /// </summary>
        private bool ensureToken()
        {
            onConsole?.Invoke(ai.hq(956647399));
            if (authHttp == null)  return false;
            // Reuse the cached access token while it is still (comfortably) valid.
            if (accessToken.Length > 0 && DateTime.UtcNow < accessTokenExpires) { return true; }
            // Prefer the persisted refresh token.
            if (currentRefreshToken.Length > 0)
            {
                string request = new JObject { [ai.hq(956647377)] = currentRefreshToken }.ToString(Formatting.None);
                var response = parseObject(authHttp.postString(ai.hq(956647377), request, null, ai.hq(956646595)));
                var status = authHttp.Response?.StatusCode;
                if (isSuccess(status) && applyTokens((string)response?[ai.hq(956647367)], (string)response?[ai.hq(956647377)])) return true;
                onConsole?.Invoke(string.Format(ai.hq(956647370), (int?)status));
                // 400, 401 and 403 identify a bad refresh token - discard it and fall back to password sign in
                // Any other outcome is a fault not a verdict so keep the token and retry later
                if (!isSuccess(status) && status.GetValueOrDefault() != HttpStatusCode.BadRequest && status.GetValueOrDefault() != HttpStatusCode.Unauthorized && status.GetValueOrDefault() != HttpStatusCode.Forbidden)
                {
                    // A network or server fault keeps the refresh token and sets no login block,
                    // so the next call tries the refresh token again instead of falling back to
                    // the password.
                    onError?.Invoke(ai.hq(956647309) + (status == null ? ai.hq(956647000) : ((int)status.Value).ToString()) + ai.hq(956646984));
                    return false;
                }
                // With the refresh token cleared, later calls go straight to password sign-in
                // until a response supplies a new one.
                currentRefreshToken = string.Empty;
            }
            // Fall back to the username and password.
            if (DateTime.UtcNow < loginBlockedUntil)
            {
                // While the block lasts no sign-in request is sent, so repeated polls do not keep
                // sending rejected credentials.
                onError?.Invoke(string.Format(ai.hq(956646960), loginBlockedUntil.ToLocalTime()));
                return false;
            }
            string loginRequest = new JObject
            {
                [ai.hq(956647142)] = accountName,
                [ai.hq(956647127)] = accountPassword,
                [ai.hq(956647108)] = appVersion
            }.ToString(Formatting.None);
            // In this response the tokens sit one level deeper than in the refresh response.
            var login = parseObject(authHttp.postString(ai.hq(956647095), loginRequest, null, ai.hq(956646595)));
            var loginStatus = authHttp.Response?.StatusCode;
            if (isSuccess(loginStatus) && applyTokens((string)login?[ai.hq(956647099)]?[ai.hq(956647367)], (string)login?[ai.hq(956647099)]?[ai.hq(956647377)])) return true;
            if (loginStatus == HttpStatusCode.BadRequest || loginStatus == HttpStatusCode.Unauthorized || loginStatus == HttpStatusCode.Forbidden)
            {
                // Only 400, 401 and 403 set the block. Timeouts and 5xx responses leave it alone,
                // so the next call signs in again.
                loginBlockedUntil = DateTime.UtcNow.AddMinutes(15);
                onError?.Invoke(string.Format(ai.hq(956647087), (int)loginStatus));
                onInvalidLogin?.Invoke();
            }
            else
                onError?.Invoke(ai.hq(956647777) + (loginStatus == null ? ai.hq(956647000) : ((int)loginStatus.Value).ToString()) + ai.hq(956646984));
            return false;
        }
        /// <summary>
        /// Returns the response body, or an empty string when a successful response has no content.
        /// Returns null on any failure. isOnline and rateLimited reflect the last attempt. Example:
        /// the first try gets 401, the token is cleared and renewed, and a second try that gets 200
        /// returns its body. A second 401 has i equal to 1, so it is reported and null is returned.
        /// </summary>
        private string execute(string name, Func<string> request)
        {
            onConsole?.Invoke(ai.hq(956647758) + name);
            lock (tokenLock)
            {
                if (apiHttp == null) { return null; }
                // Clearing rateLimited here makes Poll treat a failed sign-in as a real failure
                // and mark devices offline.
                if (!ensureToken()) { isOnline = false; rateLimited = false; return null; }
                for (int i = 0; i < 2; i++)
                {
                    var content = request();
                    var status = apiHttp.Response?.StatusCode;
                    isOnline = isSuccess(status);
                    rateLimited = status != null && status.Value == ((HttpStatusCode)429);
                    if (isOnline) { return content ?? string.Empty; }
                    // Token expired mid flight and refresh again and repeat once
                    if (status.GetValueOrDefault() == HttpStatusCode.Unauthorized && i == 0)
                    {
                        onConsole?.Invoke(ai.hq(956647737) + name + ai.hq(956647725));
                        // An empty token makes ensureToken skip its cache check, even though the
                        // stored expiry has not passed.
                        accessToken = string.Empty;
                        if (!ensureToken()) return null;
                        continue;
                    }
                    // Rate limited is not reported as an error.
                    if (rateLimited) { onConsole?.Invoke(ai.hq(956647737) + name + ai.hq(956647695)); }
                    else { onError?.Invoke(ai.hq(956647919) + name + ai.hq(956647897) + (status == null ? ai.hq(956647000) : ((int)status.Value).ToString()) + ai.hq(956647881) + content); }
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null when the request fails or the body is not valid JSON. The result may be an
        /// array or an object, so callers cast it.
        /// </summary>
        private JToken getJson(string name, string path)
        {
            var content = execute(name, () => apiHttp.getString(path));
            if (content == null) { return null; }
            try { return JToken.Parse(content); } catch { return null; }
        }
        /// <summary>
        /// startPush uses this outside tokenLock. An empty string means no token could be obtained.
        /// </summary>
        private string getAccessToken()
        {
            lock (tokenLock) { return ensureToken() ? accessToken : string.Empty; }
        }
        /// <summary>
        /// Best effort, so a failure here does not stop Link. The temperature scale changes only
        /// when the value is a boolean. sessionId is taken from the profile only when the token did
        /// not supply one.
        /// </summary>
        private void loadProfile()
        {
            onConsole?.Invoke(ai.hq(956647856));
            try
            {
                var profile = getJson(ai.hq(956647849), ai.hq(956647839)) as JObject;
                if (profile == null) { return; }
                var scale = profile[ai.hq(956647817)]?[ai.hq(956647547)];
                if (scale != null && scale.Type == JTokenType.Boolean) { isCentigrade = (bool)scale; }
                if (sessionId.Length == 0 && profile[ai.hq(956647420)] != null) { sessionId = profile[ai.hq(956647420)].ToString(); }
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956647856), ex); }
        }
        /// <summary>
        /// Lists the sites and then the zones of each site, skipping sites that have no id. A
        /// failed zone request for one site returns false and leaves the remaining sites unread.
        /// withProfiles also re-reads the profile of each existing device.
        /// </summary>
        private bool refreshDevices(bool withProfiles)
        {
            onConsole?.Invoke(string.Format(ai.hq(956647529), withProfiles));
            try
            {
                var sites = getJson(ai.hq(956647494), ai.hq(956647494)) as JArray;
                if (sites == null) { return false; }
                bool changed = false;
                foreach (var site in sites)
                {
                    var siteId = (string)site[ai.hq(956647420)];
                    if (string.IsNullOrEmpty(siteId)) { continue; }
                    var body = getJson(ai.hq(956647498), ai.hq(956647486) + siteId + ai.hq(956647469)) as JArray;
                    if (body == null) { return false; }
                    foreach (var child in body.OfType<JObject>()) { changed |= processDevice(child, withProfiles); }
                }
                // Only updates to existing devices count as changes. In Poll, a false withProfiles
                // means push was ready, so a ready socket is rebuilt after zone data changes.
                if (changed && !withProfiles) { restartPush(); }
                return true;
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956647440), ex); }
            return false;
        }
        /// <summary>
        /// Returns true only when an existing device changed. A new device returns false but raises
        /// onAdd and is subscribed, which only takes effect if the socket is ready.
        /// </summary>
        private bool processDevice(JObject zone, bool withProfile)
        {
            var info = zone[ai.hq(956647437)] as JObject;
            string address = (string)info?[ai.hq(956647667)];
            onConsole?.Invoke(ai.hq(956647660) + address);
            if (string.IsNullOrEmpty(address)) { return false; }
            KumoHVAC device;
            lock (Devices) { Devices.TryGetValue(address, out device); }
            if (device == null)
            {
                var profile = getJson(ai.hq(956647642), ai.hq(956647625) + address) as JObject;
                var state = getJson(ai.hq(956647614), ai.hq(956647625) + address + ai.hq(956647596));
                // The state request may answer with an array, in which case its first element is
                // used. Anything that is not an object becomes a null state.
                if (state is JArray) { state = ((JArray)state).FirstOrDefault(); }
                device = new KumoHVAC(this, address, (string)zone[ai.hq(956647581)], info, profile, state as JObject, isCentigrade);
                device.onConsole = onConsole; device.onException = onException;
                // Both the zone info and the profile are applied after construction, so the new
                // device starts with the combined status.
                device.apiStatus(info); device.apiStatus(profile);
                lock (Devices) { Devices[address] = device; }
                onConsole?.Invoke(string.Format(ai.hq(956647558), device));
                onAdd?.Invoke(device);
                subscribe(device);
                return false;
            }
            // A recent command holds the reported status
            if (device.retryRequired()) { return false; }
            var name = (string)zone[ai.hq(956647581)];
            // An empty name from the service never overwrites the stored name.
            bool updated = !string.IsNullOrEmpty(name) && name != device.Name;
            if (updated) { device.Name = name; }
            updated |= device.apiStatus(info);
            if (withProfile) { updated |= device.apiStatus(getJson(ai.hq(956647642), ai.hq(956647625) + address) as JObject); }
            if (updated) { onUpdate?.Invoke(device); }
            return updated;
        }
        /// <summary>
        /// The poller calls Poll on each timeout and is told whether the poll succeeded, so it can
        /// back off up to backoffMaximum after failures. Example: pollingSeconds 10 starts at 30,
        /// while 90 stays 90.
        /// </summary>
        private void startPolling()
        {
            onConsole?.Invoke(string.Format(ai.hq(956648318), pollingSeconds));
            if (pollingSeconds <= 0) { return; }
            poller = new SOLNOTECPolling();
            poller.onConsole = onConsole; poller.onException = onException;
            poller.onTimedout = Poll;
            poller.backoffMaximum = 120;
            poller.Start(Math.Max(30, pollingSeconds));
        }
        /// <summary>
        /// Safe to call before polling was ever started.
        /// </summary>
        private void stopPolling()
        {
            onConsole?.Invoke(ai.hq(956648274));
            poller?.Dispose();
            poller = null;
        }
        /// <summary>
        /// Profiles are fetched only while push is not ready. Afterwards a successful refresh asks
        /// the socket for status. The null check covers calls made after stopPolling or when
        /// polling is disabled.
        /// </summary>
        public void Poll()
        {
            onConsole?.Invoke(ai.hq(956648267));
            bool succeeded = refreshDevices(!pushReady);
            // A rate limit is not a sign in failure
            if (!succeeded && !rateLimited) { markOffline(); }        // flags devices offline  
            if (succeeded) { requestStatus(); }              // requests status over the push
            if (poller == null) { return; }
            if (succeeded) { poller.Succeeded(); } else { poller.Failed(); }
        }
        /// <summary>
        /// Raises onUpdate only for devices that were available, so repeated calls send no
        /// duplicate updates.
        /// </summary>
        private void markOffline()
        {
            onConsole?.Invoke(ai.hq(956648251));
            List<KumoHVAC> snapshot;
            lock (Devices) { snapshot = Devices.Values.ToList(); }
            foreach (var device in snapshot.Where(d => d.isAvailable))
            {
                device.isAvailable = false;
                onUpdate?.Invoke(device);
            }
        }
        /// <summary>
        /// Sends the device ID with its commands. Success needs at least one result entry whose
        /// flag is true. Null or empty commands return false without a request. On success the
        /// device is held and the commands are applied locally as status, so the change appears
        /// before the service reports it.
        /// </summary>
        public bool sendCommand(KumoHVAC device, JObject commands)
        {
            onConsole?.Invoke(ai.hq(956648235) + device?.Name + ai.hq(956645495) + commands?.ToString(Formatting.None));
            if (device == null || commands == null || !commands.HasValues) { return false; }
            try
            {
                string request = new JObject { [ai.hq(956647667)] = device.ID, [ai.hq(956648195)] = commands }.ToString(Formatting.None);
                var response = execute(ai.hq(956648432), () => apiHttp.postString(ai.hq(956648432), request, null, ai.hq(956646595)));
                if (response == null) { return false; }
                var result = parseObject(response)?[ai.hq(956648422)] as JArray;
                if (result == null || !result.Any(r => r[ai.hq(956646065)]?.Value<bool>() == true))
                {
                    onError?.Invoke(ai.hq(956648404) + device.Name + ai.hq(956648385) + response);
                    return false;
                }
                // Hold the status briefly so polls do not overwrite it
                device.setRetryAfter(15);
                if (device.apiStatus(commands)) { onUpdate?.Invoke(device); }
                return true;
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956648352), ex); }
            return false;
        }
        /// <summary>
        /// False while no socket exists.
        /// </summary>
        public bool pushReady { get { return pushSocket?.isReady ?? false; } }
        /// <summary>
        /// The token is fetched before pushLock is taken, so any sign-in request happens outside
        /// that lock. Any existing socket and timer are replaced. Without a token, another try is
        /// scheduled in 15.
        /// </summary>
        private void startPush()
        {
            onConsole?.Invoke(ai.hq(956648345));
            try
            {
                var token = getAccessToken();
                lock (pushLock)
                {
                    pushWanted = true;
                    reconnectTimer?.Dispose(); reconnectTimer = null;
                    pushSocket?.Dispose(); pushSocket = null;
                    if (token.Length == 0) { scheduleReconnect(); return; }
                    var socket = new SOLNOTECSocketIO();
                    socket.onConsole = onConsole; socket.onException = onException;
                    socket.onReady = handlePushReady;
                    socket.onEvent = handlePushEvent;
                    socket.onRefused = handlePushRefused;
                    socket.onClosed = handlePushClosed;
                    socket.Link(socketUrl, token);
                    // Assigned before Open, so subscribe and requestStatus find this socket once
                    // it reports ready.
                    pushSocket = socket;
                    socket.Open();
                }
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956648345), ex); }
        }
        /// <summary>
        /// Clears pushWanted under pushLock, so a close event handled afterward schedules nothing.
        /// </summary>
        private void stopPush()
        {
            onConsole?.Invoke(ai.hq(956648031));
            lock (pushLock)
            {
                pushWanted = false;
                reconnectTimer?.Dispose(); reconnectTimer = null;
                pushSocket?.Dispose(); pushSocket = null;
            }
        }
        /// <summary>
        /// Callers hold pushLock. Disposing the previous timer keeps only one reconnect pending.
        /// When the timer fires it runs startPush, which builds a new socket with a fresh token.
        /// </summary>
        private void scheduleReconnect()
        {
            if (!pushWanted) { return; }
            reconnectTimer?.Dispose();
            reconnectTimer = new SOLNOTECTimer(startPush, 15, false, false);
            reconnectTimer.onException = onException;
        }
        /// <summary>
        /// Every close schedules a reconnect while push is wanted, including a close that follows a
        /// failed open.
        /// </summary>
        private void handlePushClosed(string reason)
        {
            onConsole?.Invoke(ai.hq(956647988) + reason);
            lock (pushLock) { scheduleReconnect(); }
        }
        /// <summary>
        /// Does not reconnect by itself. Clearing the token means the next startPush, reached
        /// through handlePushClosed, obtains a new one.
        /// </summary>
        private void handlePushRefused(string reason)
        {
            onConsole?.Invoke(ai.hq(956647981) + reason);
            lock (tokenLock) { accessToken = string.Empty; }
        }
        /// <summary>
        /// Nothing is rebuilt while the socket is not ready.
        /// </summary>
        private void restartPush()
        {
            onConsole?.Invoke(string.Format(ai.hq(956647941), pushReady));
            if (pushReady) { startPush(); }
        }
        /// <summary>
        /// Sends the session first and then subscribes every known device. Devices added before the
        /// socket was ready are covered here, and later ones through processDevice.
        /// </summary>
        private void handlePushReady()
        {
            onConsole?.Invoke(ai.hq(956648188));
            try
            {
                if (sessionId.Length > 0)
                {
                    pushSocket?.Emit(ai.hq(956648170), string.Empty, sessionId);
                }
                List<KumoHVAC> snapshot;
                lock (Devices) { snapshot = Devices.Values.ToList(); }
                foreach (var device in snapshot) { subscribe(device); }
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956648188), ex); }
        }
        /// <summary>
        /// Sends three emits for each device. It is silently skipped when the socket is not ready,
        /// and handlePushReady subscribes the device later.
        /// </summary>
        private void subscribe(KumoHVAC device)
        {
            onConsole?.Invoke(ai.hq(956648154) + device?.ID);
            var socket = pushSocket;
            if (device == null || socket == null || !socket.isReady) { return; }
            socket.Emit(ai.hq(956648170), device.ID);
            socket.Emit(ai.hq(956648112), device.ID);
            socket.Emit(ai.hq(956648105), device.ID, ai.hq(956648077));
        }
        /// <summary>
        /// Asks only for available devices, and does nothing without a ready socket.
        /// </summary>
        private void requestStatus()
        {
            onConsole?.Invoke(ai.hq(956648818));
            var socket = pushSocket;
            if (socket == null || !socket.isReady) { return; }
            List<KumoHVAC> snapshot;
            lock (Devices) { snapshot = Devices.Values.Where(d => d.isAvailable).ToList(); }
            foreach (var device in snapshot) { socket.Emit(ai.hq(956648112), device.ID); }
        }
        /// <summary>
        /// Uses the first object argument and ignores addresses that are not known, so push events
        /// never create devices. Three event names are handled and all others are ignored. A
        /// firmware change does not raise onUpdate.
        /// </summary>
        private void handlePushEvent(string name, JArray args)
        {
            onConsole?.Invoke(ai.hq(956648808) + name + ai.hq(956645495) + args?.ToString(Formatting.None));
            try
            {
                var body = args?.OfType<JObject>().FirstOrDefault();
                var address = (string)body?[ai.hq(956647667)];
                if (string.IsNullOrEmpty(address)) { return; }
                KumoHVAC device;
                lock (Devices) { Devices.TryGetValue(address, out device); }
                if (device == null) { return; }
                bool updated = false;
                if (name == ai.hq(956648774)) { updated = device.apiStatus(body); }      // a full device status report
                else if (name == ai.hq(956648112)) { updated = device.apiAvailable((string)body[ai.hq(956648745)]); }        // an online presence update
                else if (name == ai.hq(956648754)) { var firmware = (string)body[ai.hq(956648732)]; if (!string.IsNullOrEmpty(firmware) && firmware != ai.hq(956648714)) { device.FirmwareVersion = firmware; } }      // firmware information
                if (updated) { onUpdate?.Invoke(device); }
            }
            catch (Exception ex) { onException?.Invoke(ai.hq(956648808) + name, ex); }
        }
    }
}
