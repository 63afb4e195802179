/*
 * Reports this server to a backend over HTTP: a background thread posts a heartbeat on a fixed
 * schedule, and Stop sends a DELETE to deregister it. Send returns null on HTTP 200 and a short
 * failure text otherwise. The loop uses that text to count successes and failures and to log only
 * on first success, on recovery, or when the failure text changes. Stop must come after Start: it
 * sets the stopping event and cancels the shared token to end any post in flight, waits up to one
 * second for the thread, then sends the goodbye and disposes the client.
 */
namespace Vellevan.Server {
	public sealed class Backend {
		public static readonly System.TimeSpan Timeout = System.TimeSpan.FromSeconds(4);
		public static readonly System.TimeSpan GoodbyeTimeout = System.TimeSpan.FromSeconds(2);
		/// <summary>
		/// The client itself never times out; each request's limit comes from the linked token
		/// built in Send.
		/// </summary>
		private readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient {
			Timeout = System.Threading.Timeout.InfiniteTimeSpan
		};
		private readonly System.Threading.ManualResetEventSlim stopping = new System.Threading.ManualResetEventSlim();
		private readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
		private readonly string url;
		private readonly string key;
		private readonly ILog log;
		private System.Threading.Thread thread;
		private string problem;
		private int failuresInARow;
		private volatile int accepted;
		private volatile int failed;
		public Backend(string backendUrl, string serverKey, ILog log) {
			// Trailing slashes are trimmed so that joining with paths such as "/servers/heartbeat"
			// gives a single slash.
			url = backendUrl.TrimEnd('/');
			key = serverKey;
			this.log = log;
		}
		public int Accepted => accepted;
		public int Failed => failed;
		public string Problem => problem;
		public void Start(System.Func<string> heartbeat, double seconds) {
			// The negated test also sends NaN to the 5 s default, along with zero and negatives.
			if (!(seconds > 0)) {
				seconds = 5;
			}
			thread = new System.Threading.Thread(delegate() {
				Loop(heartbeat, seconds);
			}) {
				IsBackground = true,
				Name = "Heartbeat"
			};
			thread.Start();
		}
		private void Loop(System.Func<string> heartbeat, double seconds) {
			System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
			// due is the elapsed time at which the next beat should start. With seconds 5 and a
			// send taking 7 s, due becomes 5, is lifted to 7, and the wait is zero. Late beats are
			// therefore not replayed back to back.
			double due = 0;
			while (!stopping.IsSet) {
				string text;
				try {
					text = Send(System.Net.Http.HttpMethod.Post, "/servers/heartbeat", heartbeat(), Timeout);
				} catch (System.Exception ex) {
					text = ex.Message;
				}
				// Checked after the send so that a post cut off by Stop is neither counted nor
				// logged as a failure.
				if (stopping.IsSet) {
					break;
				}
				if (text == null) {
					// Only this thread writes the counters; volatile lets the Accepted and Failed
					// getters on other threads see current values.
					int count = accepted + 1;
					accepted = count;
					if (count == 1) {
						log.Info("heartbeat accepted by the backend (" + Host() + "), every " + Seconds(seconds) + " s");
					} else if (failuresInARow > 0) {
						log.Info($"heartbeat accepted again after {failuresInARow} failed");
					}
					failuresInARow = 0;
					problem = null;
				} else {
					int count = failed + 1;
					failed = count;
					failuresInARow++;
					// Clearing problem on success means the same failure is logged again after a
					// recovery.
					if (text != problem) {
						log.Warn("heartbeat to the backend failed: " + text + ". It keeps trying every " + Seconds(seconds) + " s and says no more until that changes");
					}
					problem = text;
				}
				due += seconds;
				double totalSeconds = stopwatch.Elapsed.TotalSeconds;
				if (due < totalSeconds) {
					due = totalSeconds;
				}
				double wait = due - stopwatch.Elapsed.TotalSeconds;
				if (wait > 0) {
					stopping.Wait(System.TimeSpan.FromSeconds(wait));
				}
			}
		}
		public void Stop(string serverId) {
			stopping.Set();
			cancel.Cancel();
			thread?.Join(1000);
			string text;
			// The goodbye needs its own token because the shared one is already cancelled. A
			// cancellable token passed to Send replaces the shared one.
			using (System.Threading.CancellationTokenSource cancellationTokenSource = new System.Threading.CancellationTokenSource(GoodbyeTimeout)) {
				text = Send(System.Net.Http.HttpMethod.Delete, "/servers/" + System.Uri.EscapeDataString(serverId), null, GoodbyeTimeout, cancellationTokenSource.Token);
			}
			if (text == null) {
				log.Info("told the backend this server has stopped");
			} else {
				log.Warn("could not tell the backend this server has stopped: " + text + " (it drops a server unseen for 30 s)");
			}
			http.Dispose();
		}
		private string Send(System.Net.Http.HttpMethod method, string path, string json, System.TimeSpan limit, System.Threading.CancellationToken token = default(System.Threading.CancellationToken)) {
			// The linked source adds the per-call limit to either the caller's token or the shared
			// cancel token.
			using (System.Threading.CancellationTokenSource cancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource((token.CanBeCanceled ? token : cancel.Token))) {
				using (System.Net.Http.HttpRequestMessage httpRequestMessage = new System.Net.Http.HttpRequestMessage(method, url + path)) {
					cancellationTokenSource.CancelAfter(limit);
					if (json != null) {
						httpRequestMessage.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
					}
					httpRequestMessage.Headers.Add("X-Server-Key", key);
					try {
						using (System.Net.Http.HttpResponseMessage httpResponseMessage = http.SendAsync(httpRequestMessage, cancellationTokenSource.Token).GetAwaiter().GetResult()) {
							// Only exactly 200 counts as success; any other status, including
							// other 2xx codes, is a failure.
							if ((int)httpResponseMessage.StatusCode != 200) {
								string text = "";
								try {
									text = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
								} catch (System.Exception) {
								}
								return $"HTTP {(int)httpResponseMessage.StatusCode} {Refusal(text)}".TrimEnd();
							}
							return null;
						}
					} catch (System.OperationCanceledException) {
						// Cancellation by Stop also lands here and is reported as a timeout.
						return "no answer within " + Seconds(limit.TotalSeconds) + " s";
					} catch (System.Exception ex) {
						return ex.GetBaseException().Message;
					}
				}
			}
		}
		private static string Refusal(string body) {
			try {
				// A JSON object body yields "reason: error", with an empty part where a field is
				// missing. A FormatException falls through to the raw body, cut to 200 characters.
				if (Vellevan.Core.Json.Parse(body) is System.Collections.Generic.Dictionary<string, object> dictionary) {
					dictionary.TryGetValue("reason", out var value);
					dictionary.TryGetValue("error", out var value2);
					return $"{value}: {value2}";
				}
			} catch (System.FormatException) {
			}
			if (body.Length <= 200) {
				return body;
			}
			return body.Substring(0, 200);
		}
		private static string Seconds(double s) {
			// Invariant culture keeps a dot as the separator: 2.5 gives "2.5" and 4 gives "4".
			return s.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
		}
		private string Host() {
			try {
				return new System.Uri(url).Host;
			} catch (System.UriFormatException) {
				// A url that is not an absolute URI is shown whole.
				return url;
			}
		}
	}
}
