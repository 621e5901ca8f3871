using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices {
	//	*********************************************************
	/// <summary>
	/// LaMetric client for Crestron SIMPL# Pro.
	///
	/// Talks to the device's local API with HTTP Basic user "dev" and the device API key:
	/// it Links once, reads the device state, then sends notifications, dismissals, volume,
	/// brightness and app changes over the same transport. onError reports what went wrong
	/// (unreachable, refused key, a failed request); onInvalidKey is raised when the device
	/// refuses the key.
	/// </summary>
	//	*********************************************************
	/// 
	public class SOLNOTECLaMetric : IDisposable {

		/// <summary> plain HTTP port of the device's local API. </summary>
		public const int defPort = 8080;

		/// <summary> TLS port of the device's local API. </summary>
		public const int tlsPort = 4343;

		/// <summary> HTTP Basic user name; the API key is the password. </summary>
		public const string user = "dev";

		/// <summary> the ERROR line - what the last attempt reported as wrong. </summary>
		public Action<string> onError;

		/// <summary> raised when the device refuses the API key. </summary>
		public Action onInvalidKey;

		/// <summary>
		/// Backing fields for onConsole and onException, so a transport created later in Link or
		/// checkLogin can be handed the same handlers.
		/// </summary>
		Action<string> onConsoleCore;
		Action<string, Exception> onExceptionCore;
		SOLNOTECHttp http;
		/// <summary>
		/// Guards http, isLinked and the device state, so one request, its outcome and the state it
		/// adopts are never interleaved with another.
		/// </summary>
		readonly object httpLock = new object();

		/// <summary> the notification priorities, the first being the default. </summary>
		public static readonly string[] Priorities = new string[] { "info", "warning", "critical" };

		/// <summary> the named sounds of the notifications category. </summary>
		public static readonly string[] NotificationSounds = new string[] {
			"bicycle", "car", "cash", "cat", "dog", "dog2", "energy", "knock-knock", "letter_email",
			"lose1", "lose2", "negative1", "negative2", "negative3", "negative4", "negative5",
			"notification", "notification2", "notification3", "notification4", "open_door",
			"positive1", "positive2", "positive3", "positive4", "positive5", "positive6",
			"statistic", "thunder", "water1", "water2", "win", "win2", "wind", "wind_short" };

		/// <summary> the named sounds of the alarms category. </summary>
		public static readonly string[] AlarmSounds = new string[] {
			"alarm1", "alarm2", "alarm3", "alarm4", "alarm5", "alarm6", "alarm7",
			"alarm8", "alarm9", "alarm10", "alarm11", "alarm12", "alarm13" };

		/// <summary> true once the device has answered a request. </summary>
		public bool isLinked { get; private set; }

		#region Device state — from GET /device

		/// <summary> normalized host the device was linked to, or string.Empty. </summary>
		public string Host { get; private set; } = string.Empty;

		/// <summary> port the device was linked on. </summary>
		public int Port { get; private set; } = defPort;

		/// <summary> API key, trimmed — the HTTP Basic password. </summary>
		public string ApiKey { get; private set; } = string.Empty;

		/// <summary> device name, e.g. Office. </summary>
		public string Name { get; private set; } = string.Empty;

		/// <summary> device model, e.g. sky. </summary>
		public string Model { get; private set; } = string.Empty;

		/// <summary> device serial number. </summary>
		public string SerialNumber { get; private set; } = string.Empty;

		/// <summary> firmware version. </summary>
		public string Version { get; private set; } = string.Empty;

		/// <summary> current display mode, auto / manual. </summary>
		public string Mode { get; private set; } = string.Empty;

		/// <summary> master volume, 0..100. </summary>
		public int Volume { get; private set; } = -1;

		/// <summary> manual display brightness, 0..100. </summary>
		public int Brightness { get; private set; } = -1;

		/// <summary> automatic brightness on / off. </summary>
		public bool BrightnessAuto { get; private set; }

		#endregion

		#region Diagnostics

		/// <summary> mirror of the transport's own tracing, for the host to fan out. </summary>
		public Action<string> onConsole {
			get { return onConsoleCore; }
			// Only forwards to a transport that already exists; a transport created later picks
			// the handler up from onConsoleCore instead.
			set { onConsoleCore = value; if (http != null) http.onConsole = value; }
		}

		/// <summary> the transport's exception sink. </summary>
		public Action<string, Exception> onException {
			get { return onExceptionCore; }
			set { onExceptionCore = value; if (http != null) http.onException = value; }
		}
		#endregion

		#region Dispose

		/// <summary> releases the transport and clears isLinked. </summary>
		public void Dispose() {
			onConsole?.Invoke("SOLNOTECLaMetric: Dispose");
			// Taken under httpLock so the transport is not disposed while a request is still using
			// it.
			lock (httpLock) { http?.Dispose(); http = null; isLinked = false; }
		}
		#endregion

		#region Link

		/// <summary> Connects with the device API key and reads the device state. Host accepts
		/// a bare host or a pasted address; a port of 0 or less defaults to 8080. Returns
		/// whether the device state was read; errors go to onError, a refused key also
		/// raises onInvalidKey. </summary>
		public bool Link(string host, int port, string apiKey) {
			// Only the key's length is logged, never the key itself.
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.Link: host='{0}' port={1} apiKey-length={2}", host, port, (apiKey ?? string.Empty).Length));
			string error = null;
			bool invalidKey = false;
			bool linked = false;
			lock (httpLock) {
				try {
					// Cleared first, so a failed attempt never leaves isLinked true from an
					// earlier link.
					isLinked = false;
					Host = hostOnly(host);
					Port = port > 0 ? port : defPort;
					ApiKey = (apiKey ?? string.Empty).Trim();
					if (Host.Length == 0 || ApiKey.Length == 0) { error = "no host or no API key"; linkClose(); }
					else {
						// The transport is created once and reused by later Links; its handlers
						// are copied here because the property setters only reach a transport that
						// already exists.
						if (http == null) { http = new SOLNOTECHttp(false, true); http.onConsole = onConsoleCore; http.onException = onExceptionCore; }
						// With no answer the transport is dropped, so later requests report "no
						// link to the device" instead of trying it.
						if (!http.Link(baseUrl(Host, Port), 10, "LaMetric")) { error = string.Format("no answer from {0}:{1}", Host, Port); linkClose(); }
						else {
							http.AddBasicAuthentication(user, ApiKey); //the session's credential, sent on every request
							// Link succeeds only if GET /device also answers, not merely the
							// connection.
							linked = linkCore(ref error, ref invalidKey);
						}
					}
				}
				catch (Exception e) { onException?.Invoke("SOLNOTECLaMetric.Link", e); }
			}
			// Reported after httpLock is released, so onError and onInvalidKey handlers do not
			// hold up requests waiting on the lock.
			commitLink(error, invalidKey);
			return linked;
		}

		/// <summary> True / False once an attempt really reached the device, null when it
		/// could not be asked - no connection, no host, no API key given. Uses a connection of
		/// its own and closes it when done, leaving Host / ApiKey and the device state alone.
		/// onError is left to the caller. </summary>
		public bool? checkLogin(string host, int port, string apiKey) {
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.checkLogin: host='{0}' port={1} apiKey-length={2}", host, port, (apiKey ?? string.Empty).Length));
			string checkedHost = hostOnly(host);
			string checkedKey = (apiKey ?? string.Empty).Trim();
			// null rather than false: nothing was asked, so nothing is known about the key.
			if (checkedHost.Length == 0 || checkedKey.Length == 0) return null;
			SOLNOTECHttp check;
			try {
				check = new SOLNOTECHttp(false, true);
				try {
					check.onConsole = onConsoleCore;
					check.onException = onExceptionCore;
					if (!check.Link(baseUrl(checkedHost, port > 0 ? port : defPort), 5, "LaMetric")) return null;
					check.AddBasicAuthentication(user, checkedKey);
					check.getString("/api/v2/device", 1);
					if (check.Succeeded) return true;
					if (check.Outcome == HttpOutcome.Refused) return false; //the device answered, it disagrees about the key
					// No answer or any other status says nothing about the key.
					return null;
				}
				finally { check.Dispose(); }
			}
			catch (Exception e) { onException?.Invoke("SOLNOTECLaMetric.checkLogin", e); return null; }
		}

		/// <summary> Drops the transport after a Link attempt that did not leave one standing. </summary>
		private void linkClose() {
			onConsole?.Invoke("SOLNOTECLaMetric.linkClose");
			http?.Dispose(); http = null;
		}

		/// <summary> a base address from a host and a port - https on the TLS ports,
		/// http everywhere else. </summary>
		private static string baseUrl(string host, int port) {
			string scheme = port == tlsPort || port == 443 ? "https://" : "http://";
			return string.Format("{0}{1}:{2}", scheme, host, port);
		}

		/// <summary> Reduces what a user typed to the host or IP alone, so a pasted
		/// http://device:4343/ is accepted. Removes any scheme and path and an embedded
		/// :port - the Port field is where the port is set. </summary>
		private static string hostOnly(string host) {
			string value = (host ?? string.Empty).Trim();
			int scheme = value.IndexOf("://", StringComparison.Ordinal);
			if (scheme >= 0) value = value.Substring(scheme + 3);
			int slash = value.IndexOf('/'); //whatever followed the address
			if (slash >= 0) value = value.Substring(0, slash);
			int colon = value.LastIndexOf(':'); //a single colon followed by a number is a port, not an IPv6 colon
			int port;
			if (colon > 0 && value.IndexOf(':') == colon && int.TryParse(value.Substring(colon + 1), out port)) value = value.Substring(0, colon);
			return value.Trim();
		}

		/// <summary> Finishes an attempt, whichever way it went: reports an error on onError
		/// and a refused key on onInvalidKey. </summary>
		private void commitLink(string error, bool invalidKey) {
			// A refused key fires both: the error text and onInvalidKey.
			if (error != null) onError?.Invoke(error);
			if (invalidKey) onInvalidKey?.Invoke();
		}

		#endregion

		#region Wire

		/// <summary> Runs one request and reads the outcome. Returns the body when it
		/// succeeded, null otherwise, reporting the error through commitLink. whenSucceeded,
		/// when given, is handed the body of a successful answer. Locks httpLock. </summary>
		private string wire(string method, string path, string body, Action<string> whenSucceeded) {
			onConsole?.Invoke("SOLNOTECLaMetric.wire: " + method + " " + path);
			string error = null;
			bool invalidKey = false;
			string result = null;
			lock (httpLock) {
				// whenSucceeded runs inside the lock, so the adopted state matches this answer. If
				// it throws, onException gets the exception and the body is still returned.
				try { result = wireCore(method, path, body, ref error, ref invalidKey); if (result != null && whenSucceeded != null) whenSucceeded(result); }
				catch (Exception ex) { onException?.Invoke("SOLNOTECLaMetric.wire: " + method + " " + path, ex); }
			}
			commitLink(error, invalidKey);
			return result;
		}

		/// <summary> Holding the transport lock: one request, with error and invalidKey set
		/// when it did not succeed. </summary>
		private string wireCore(string method, string path, string body, ref string error, ref bool invalidKey) {
			onConsole?.Invoke("SOLNOTECLaMetric.wireCore: " + method + " " + path + " " + body);
			// http is null after Dispose or after a failed Link.
			if (http == null) { error = "no link to the device"; return null; }
			string content;
			// POST and PUT send "{}" when there is no body; any other method, e.g. DELETE, goes
			// through sendString with the body as given.
			if (method == "GET") content = http.getString(path, 1);
			else if (method == "POST") content = http.postString(path, body ?? "{}", null, "LaMetric");
			else if (method == "PUT") content = http.putString(path, body ?? "{}", null, "LaMetric");
			else content = http.sendString(method, path, body, null, "LaMetric");
			// An empty answer returns string.Empty, not null, because callers treat anything but
			// null as success.
			if (http.Succeeded) { isLinked = true; return content ?? string.Empty; }
			// No answer or a refused key clears isLinked. Any other status keeps it true, since
			// the device is reachable and only this request failed.
			if (!http.Answered) { isLinked = false; error = string.Format("{0}:{1} did not answer - {2}", Host, Port, http.NoAnswerReason); }
			else if (http.Outcome == HttpOutcome.Refused) { isLinked = false; invalidKey = true; error = string.Format("{0}:{1} refused access - check the API key ({2})", Host, Port, http.Status); }
			else { isLinked = true; error = string.Format("{0}:{1} {2} {3} returned {4}{5}", Host, Port, method, path, http.Status, detailOf(content)); }
			return null;
		}

		/// <summary> The first message of a JSON error body, when it is readable. </summary>
		private string detailOf(string content) {
			try {
				// Only a JSON object body is searched for errors[0].message; anything else adds no
				// detail.
				if (string.IsNullOrEmpty(content) || !content.TrimStart().StartsWith("{")) return string.Empty;
				JArray errors = JObject.Parse(content)["errors"] as JArray;
				string message = text(errors != null && errors.Count > 0 ? errors[0] as JObject : null, "message");
				return message.Length == 0 ? string.Empty : " - " + message;
			}
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric.detailOf failed: " + ex.Message); return string.Empty; }
		}

		/// <summary> Reads the device state again. </summary>
		public bool Refresh() {
			onConsole?.Invoke("SOLNOTECLaMetric.Refresh");
			string error = null;
			bool invalidKey = false;
			bool linked = false;
			lock (httpLock) {
				try { linked = linkCore(ref error, ref invalidKey); }
				catch (Exception e) { onException?.Invoke("SOLNOTECLaMetric.Refresh", e); }
			}
			commitLink(error, invalidKey);
			return linked;
		}

		/// <summary> Holding the transport lock: GET /device and adopt the device state from it.
		/// False when the device did not answer with the state. </summary>
		private bool linkCore(ref string error, ref bool invalidKey) {
			onConsole?.Invoke("SOLNOTECLaMetric.linkCore");
			string content = wireCore("GET", "/api/v2/device", null, ref error, ref invalidKey);
			if (content == null) return false;
			// A body that cannot be parsed is logged and still returns true: the device did
			// answer.
			try {
				JObject root = JObject.Parse(content);
				Name = text(root, "name");
				Model = text(root, "model");
				SerialNumber = text(root, "serial_number");
				Version = text(root, "os_version");
				Mode = text(root, "mode");
				// A missing or non-object "audio" gives null, and adoptAudio then keeps the
				// previous values.
				adoptAudio(root["audio"] as JObject);
				adoptDisplay(root["display"] as JObject);
				onConsole?.Invoke(string.Format("SOLNOTECLaMetric: {0} {1} os {2} volume={3} brightness={4} auto={5}", Name, Model, Version, Volume, Brightness, BrightnessAuto));
			}
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric.linkCore failed: " + ex.Message); }
			return true;
		}

		/// <summary>
		/// A missing volume leaves Volume as it was, so it stays -1 until the device has reported
		/// one.
		/// </summary>
		private void adoptAudio(JObject audio) {
			int? volume = intOf(audio, "volume");
			if (volume.HasValue) Volume = volume.Value;
		}

		private void adoptDisplay(JObject display) {
			int? level = intOf(display, "brightness");
			string auto = text(display, "brightness_mode");
			if (level.HasValue) Brightness = level.Value;
			// A missing brightness_mode leaves BrightnessAuto unchanged; any value other than
			// "auto" counts as manual.
			if (auto.Length > 0) BrightnessAuto = auto == "auto";
		}

		/// <summary> An int off a JObject, or null. </summary>
		private int? intOf(JObject item, string name) {
			try {
				JValue value = item?[name] as JValue;
				if (value == null || value.Value == null) return null;
				// Goes through Int64 so an integer, a whole double or a numeric string all read;
				// e.g. 40, 40.0 and "40" each give 40.
				return (int)Convert.ToInt64(value.Value);
			}
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric.intOf failed: " + name + " - " + ex.Message); return null; }
		}

		/// <summary> A string off a JObject, or string.Empty. </summary>
		private static string text(JObject item, string name) {
			JValue value = item?[name] as JValue;
			if (value == null || value.Value == null) return string.Empty;
			return value.Value.ToString();
		}
		#endregion

		#region Notification

		/// <summary> POSTs a notification to the device and returns the id the device keeps it
		/// under, string.Empty when the answer could not be read, or null when nothing was
		/// sent or the device did not take it - the reason then goes to onError.
		///
		/// icon takes a bare number, "i" or "a" with a number, or an address. priority is one
		/// of Priorities. sound is one of the named notification or alarm sounds or an address,
		/// and repeat is how many times it is played. lifeSeconds is how long the notification
		/// is kept - the wire value is milliseconds. </summary>
		public string Notify(string text, string icon = "", string sound = "", string priority = "", int cycles = 1, int repeat = 1, int lifeSeconds = 0) {
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.Notify: text='{0}' icon='{1}' sound='{2}' priority='{3}' cycles={4} repeat={5} lifeSeconds={6}", text, icon, sound, priority, cycles, repeat, lifeSeconds));
			string why;
			// Everything is validated here before anything is sent.
			JObject body = Notification(text, icon, sound, priority, cycles, repeat, lifeSeconds, out why);
			if (body == null) { onError?.Invoke(why); return null; } //nothing to send - reported on the ERROR line rather than raised
			string content = wire("POST", "/api/v2/device/notifications", body.ToString(Formatting.None), null);
			if (content == null) return null; //wire has reported the outcome already
			//the device answers with its id
			try { return SOLNOTECLaMetric.text((JObject.Parse(content)["success"] as JObject), "id"); }
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric.Notify reply not read - " + ex.Message); return string.Empty; } //delivered but the id could not be read
		}

		/// <summary> Builds the notification body: every frame is an object with the text
		/// (icon optional), cycles is the number of times the frames are shown, and a sound
		/// is an object of its own.
		///
		/// Returns null with why set when there is nothing to show, the priority is not one
		/// of Priorities or the sound is not known.
		/// </summary>
		public static JObject Notification(string text, string icon, string sound, string priority, int cycles, int repeat, int lifeSeconds, out string why) {
			why = null;
			List<string> frames = Frames(text);
			string iconValue = Icon(icon);
			if (frames.Count == 0 && iconValue.Length == 0) { why = "there is nothing to say - a message or an icon is needed"; return null; }
			if (frames.Count == 0) frames.Add(string.Empty); //an icon and no words - sent as an empty text
			string level = (priority ?? string.Empty).Trim().ToLowerInvariant();
			// No priority means "info".
			if (level.Length == 0) level = Priorities[0];
			// Compared after lower-casing, so "Warning" is accepted and sent as "warning".
			if (Array.IndexOf(Priorities, level) < 0) { why = "'" + priority + "' is not a priority - use one of " + string.Join(", ", Priorities); return null; }
			JArray items = new JArray();
			foreach (string frame in frames) {
				JObject item = new JObject();
				// The same icon goes on every frame.
				if (iconValue.Length > 0) item["icon"] = iconValue;
				item["text"] = frame;
				items.Add(item);
			}
			JObject model = new JObject();
			model["frames"] = items;
			// Negative cycles are sent as 0.
			model["cycles"] = Math.Max(0, cycles);
			string name = (sound ?? string.Empty).Trim();
			if (name.Length > 0) {
				JObject played = Sound(name, repeat);
				if (played == null) { why = "'" + sound + "' is not one of the named notification or alarm sounds"; return null; }
				model["sound"] = played;
			}
			JObject body = new JObject();
			body["priority"] = level;
			body["icon_type"] = "none";
			// lifeSeconds of 0 or less leaves lifetime out; e.g. 30 gives 30000.
			if (lifeSeconds > 0) body["lifetime"] = lifeSeconds * 1000L; //the wire value is milliseconds
			body["model"] = model;
			return body;
		}

		/// <summary> The frames of a message: CR, LF and | each break the text into frames,
		/// and empty frames are dropped. </summary>
		public static List<string> Frames(string text) {
			List<string> frames = new List<string>();
			// e.g. "Hello|World\r\n" gives ["Hello", "World"]; the empty piece between CR and LF
			// is dropped.
			foreach (string part in (text ?? string.Empty).Replace("\r", "\n").Replace("|", "\n").Split('\n')) {
				string frame = part.Trim();
				if (frame.Length > 0) frames.Add(frame);
			}
			return frames;
		}

		/// <summary> An icon, trimmed and shaped how LaMetric expects: an address passes
		/// untouched, a bare number becomes i&lt;number&gt;, and "i" or "a" followed by a number
		/// is lower-cased. Anything else passes untouched.
		/// </summary>
		public static string Icon(string icon) {
			string value = (icon ?? string.Empty).Trim();
			if (value.Length == 0) return string.Empty;
			// The "http" prefix covers https as well.
			if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return value;
			int number;
			// e.g. "42" gives "i42" and "A007" gives "a7", because the number is reformatted. "-3"
			// fails the test and passes through untouched.
			if (int.TryParse(value, out number) && number >= 0) return string.Format("i{0}", number);
			if (value.Length > 1 && (value[0] == 'i' || value[0] == 'I' || value[0] == 'a' || value[0] == 'A'))
				if (int.TryParse(value.Substring(1), out number)) return string.Format("{0}{1}", char.ToLowerInvariant(value[0]), number);
			return value;
		}

		/// <summary> A sound object for the notification body. An address is played from
		/// there, with a named notification sound as its fallback; a name is looked up in
		/// NotificationSounds and AlarmSounds for its category, and repeat is how many times
		/// it is played. null when the name is in neither. </summary>
		public static JObject Sound(string sound, int repeat = 1) {
			string value = (sound ?? string.Empty).Trim();
			JObject played = new JObject();
			// An address ignores repeat; only named sounds carry it.
			if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase) || value.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)) {
				JObject fallback = new JObject();
				fallback["category"] = "notifications";
				fallback["id"] = "notification";
				played["url"] = value;
				played["type"] = "mp3";
				played["fallback"] = fallback;
				return played;
			}
			// Names are matched case-insensitively; "Cat" is sent as "cat".
			string key = value.ToLowerInvariant();
			string category;
			if (Array.IndexOf(NotificationSounds, key) >= 0) category = "notifications";
			else if (Array.IndexOf(AlarmSounds, key) >= 0) category = "alarms";
			else return null; //not a sound the device knows - the caller reports it
			played["category"] = category;
			played["id"] = key;
			// A negative repeat is sent as 0.
			played["repeat"] = Math.Max(0, repeat);
			return played;
		}
		#endregion

		#region Dismissal

		/// <summary> Removes one notification by the id Notify returned for it, true when the
		/// device took the request. </summary>
		public bool Dismiss(string id) {
			onConsole?.Invoke("SOLNOTECLaMetric.Dismiss: " + id);
			if (string.IsNullOrEmpty(id)) return false;
			// Escaped so an id with odd characters stays a single path segment.
			return wire("DELETE", "/api/v2/device/notifications/" + Uri.EscapeDataString(id), null, null) != null;
		}

		/// <summary> Removes every listed notification except dashboard ones, returning how many
		/// were removed, -1 when the list could not be had. </summary>
		public int DismissAll() {
			onConsole?.Invoke("SOLNOTECLaMetric.DismissAll");
			string content = wire("GET", "/api/v2/device/notifications", null, null);
			if (content == null) return -1;
			List<string> ids = new List<string>();
			try {
				if (!content.TrimStart().StartsWith("[")) { onConsole?.Invoke("SOLNOTECLaMetric.DismissAll: not a list"); return -1; }
				foreach (JToken t in JArray.Parse(content)) {
					JObject item = t as JObject;
					// Dashboard notifications are left in place.
					if (item != null && text(item, "type") != "dashboard") {
						string id = text(item, "id");
						if (id.Length > 0) ids.Add(id);
					}
				}
			}
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric.DismissAll failed: " + ex.Message); return -1; }
			int removed = 0;
			// Each Dismiss is its own locked request, so other requests can run between them. A
			// failed one reports on onError and the loop carries on; only successes are counted.
			foreach (string id in ids) if (Dismiss(id)) removed++;
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.DismissAll: removed {0} of {1}", removed, ids.Count));
			return removed;
		}
		#endregion

		#region Display settings
		//Each sets one setting and adopts what the device reports back, through the locked wire.

		/// <summary> Sets the master volume, 0..100, adopting what the device reports back. </summary>
		public bool setVolume(int volume) {
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.setVolume: volume={0}", volume));
			JObject model = new JObject();
			// Clamped, e.g. 150 gives 100 and -5 gives 0.
			model["volume"] = Math.Max(0, Math.Min(100, volume));
			return wire("PUT", "/api/v2/device/audio", model.ToString(Formatting.None), adoptVolume) != null;
		}

		/// <summary> Sets the display brightness, 0..100, adopting what the device reports back. </summary>
		public bool setBrightness(int brightness) {
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.setBrightness: brightness={0}", brightness));
			JObject model = new JObject();
			model["brightness"] = Math.Max(0, Math.Min(100, brightness));
			model["brightness_mode"] = "manual"; //setting a brightness directly pins it
			return setDisplay(model);
		}

		/// <summary> Switches the automatic brightness on or off, adopting what the device
		/// reports back. Off is the manual mode. </summary>
		public bool setBrightnessAuto(bool on) {
			onConsole?.Invoke(string.Format("SOLNOTECLaMetric.setBrightnessAuto: on={0}", on));
			JObject model = new JObject();
			model["brightness_mode"] = on ? "auto" : "manual";
			return setDisplay(model);
		}

		private bool setDisplay(JObject model) {
			onConsole?.Invoke("SOLNOTECLaMetric.setDisplay");
			// The answer's success.data is adopted, so Brightness and BrightnessAuto show what the
			// device accepted.
			return wire("PUT", "/api/v2/device/display", model.ToString(Formatting.None), adoptBrightness) != null;
		}

		/// <summary> The settings object out of a PUT answer's success member. </summary>
		private JObject dataOf(string body) {
			try {
				JObject result = JObject.Parse(body)["success"] as JObject;
				// null when success or data is missing, and adoption then keeps the previous
				// state.
				return result != null ? result["data"] as JObject : null;
			}
			catch (Exception ex) { onConsole?.Invoke("SOLNOTECLaMetric: display reply not read - " + ex.Message); return null; }
		}

		/// <summary> Adopts a PUT /audio answer into the state. </summary>
		private void adoptVolume(string body) { adoptAudio(dataOf(body)); }

		/// <summary> Adopts a PUT /display answer into the state. </summary>
		private void adoptBrightness(string body) { adoptDisplay(dataOf(body)); }
		#endregion

		#region App cycling

		/// <summary> Shows the next app. </summary>
		public bool NextApp() {
			onConsole?.Invoke("SOLNOTECLaMetric.NextApp");
			// No body, so wireCore sends "{}".
			return wire("PUT", "/api/v2/device/apps/next", null, null) != null;
		}

		/// <summary> Shows the previous app. </summary>
		public bool PreviousApp() {
			onConsole?.Invoke("SOLNOTECLaMetric.PreviousApp");
			return wire("PUT", "/api/v2/device/apps/prev", null, null) != null;
		}
		#endregion
	}
}
