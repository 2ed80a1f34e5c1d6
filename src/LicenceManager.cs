/*
 * Holds the licence state of the program: one manager, made by the first monitor. When it is made it
 * sends the API key, the product id and this processor's MAC to the licence server that the setting
 * LICENCE_SERVER_URL names, and reads the status, the licence count and the end date from the
 * reply. Without a reply the status is NoContact. Where no licence is valid and trials are enabled,
 * one trial of a fixed length runs, at most once a run of the program. It also counts the module
 * instances, so that a monitor can compare its own number with the licence count.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace midaLio
{
	internal sealed class LicenceManager
	{
		private const int TrialMinutes = 120;

		private static readonly object instanceLock = new object();

		private static LicenceManager instance;

		private static string apiKey;

		private static string productId;

		private static string sharedSecret;

		private static bool limitEnforced;

		private readonly object stateLock = new object();

		private EventHandler<LicenceStateChangedArgs> licenceStateChanged;

		private EventHandler usageReset;

		private int usage;

		private LicenceStatus status = LicenceStatus.NoContact;

		private bool statusReplied;

		private int licenceCount;

		private bool trialStarted;

		private bool trialActive;

		private Timer trialTimer;

		public static bool TrialEnabled { get; set; }

		public static string GetApiKey()
		{
			return apiKey;
		}

		public static void SetApiKey(string value)
		{
			apiKey = value;
		}

		public static string GetProductId()
		{
			return productId;
		}

		public static void SetProductId(string value)
		{
			productId = value;
		}

		public static string GetSharedSecret()
		{
			return sharedSecret;
		}

		public static void SetSharedSecret(string value)
		{
			sharedSecret = value;
		}

		public static bool IsLimitEnforced()
		{
			return limitEnforced;
		}

		public static void SetLimitEnforced(bool value)
		{
			limitEnforced = value;
		}

		public static LicenceManager GetInstance()
		{
			lock (instanceLock)
			{
				if (instance == null)
				{
					instance = new LicenceManager();
					instance.OnCheckCompleted(instance.RequestCheck());
				}
				return instance;
			}
		}

		public static string NormaliseMacAddress(string mac)
		{
			return mac.Replace(":", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
		}

		public EventHandler<LicenceStateChangedArgs> GetLicenceStateChanged()
		{
			return licenceStateChanged;
		}

		public void SetLicenceStateChanged(EventHandler<LicenceStateChangedArgs> value)
		{
			licenceStateChanged = value;
		}

		public EventHandler GetUsageReset()
		{
			return usageReset;
		}

		public void SetUsageReset(EventHandler value)
		{
			usageReset = value;
		}

		public int IncrementUsage()
		{
			return Interlocked.Increment(ref usage);
		}

		public void ResetUsage()
		{
			Interlocked.Exchange(ref usage, 0);
			GetUsageReset()?.Invoke(this, EventArgs.Empty);
		}

		public LicenceStatus GetStatus()
		{
			return status;
		}

		public int GetLicenceCount()
		{
			return licenceCount;
		}

		public bool IsTrialActive()
		{
			return trialActive;
		}

		public void StartTrial()
		{
			lock (stateLock)
			{
				if (!TrialEnabled || trialStarted)
				{
					return;
				}
				trialStarted = true;
				trialActive = true;
				trialTimer = new Timer(OnTrialEnded, null, TrialMinutes * 60000, Timeout.Infinite);
			}
			DebugLogger.LogNotice(GetProductId(), "TrialState", "Trial started for {0} minutes.", TrialMinutes);
		}

		public void StopTrial()
		{
			lock (stateLock)
			{
				trialTimer?.Dispose();
				trialActive = false;
			}
		}

		private void OnTrialEnded(object state)
		{
			StopTrial();
			DebugLogger.LogNotice(GetProductId(), "TrialState", "Trial ended.");
			RaiseLicenceStateChanged();
		}

		/// <summary>
		/// Reads a reply such as {"status": "Valid", "data": {"count": 2, "valid_to": 1893456000}},
		/// where valid_to is in Unix seconds. Null, or a reply that can't be read, keeps a status that
		/// an earlier reply gave, and gives NoContact without one.
		/// </summary>
		public void OnCheckCompleted(string reply)
		{
			lock (stateLock)
			{
				if (reply != null)
				{
					try
					{
						JObject answer = JObject.Parse(reply);
						LicenceStatus replied = answer["status"].ToObject<LicenceStatus>();
						ValidityInfo limits = answer["data"]?.ToObject<ValidityInfo>() ?? new ValidityInfo();
						if (limits.ValidTo != null && DateTimeOffset.FromUnixTimeSeconds(limits.ValidTo.Value) < DateTimeOffset.UtcNow)
						{
							replied = LicenceStatus.LicenceExpired;
						}
						status = replied;
						licenceCount = limits.Count;
						statusReplied = true;
					}
					catch (Exception ex)
					{
						DebugLogger.LogWarning(GetProductId(), "OnCheckCompleted", "Licence reply could not be read - {0}", ex.Message);
					}
				}
				if (!statusReplied)
				{
					status = LicenceStatus.NoContact;
				}
				if (status != LicenceStatus.Valid && status != LicenceStatus.EvaluationLicence)
				{
					StartTrial();
				}
			}
			RaiseLicenceStateChanged();
		}

		public string GetMacAddress()
		{
			short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
			return NormaliseMacAddress(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, adapterId));
		}

		public void LogOfflineKeyEntered(string key)
		{
			DebugLogger.LogNotice(GetProductId(), "ApplyOfflineKey", "Offline key [{0}] entered for MAC Address : {1}", key, GetMacAddress());
		}

		private void RaiseLicenceStateChanged()
		{
			LicenceStateChangedArgs args = new LicenceStateChangedArgs();
			args.SetStatus(GetStatus());
			args.SetTrial(IsTrialActive());
			args.SetUsable(GetStatus() == LicenceStatus.Valid || GetStatus() == LicenceStatus.EvaluationLicence || IsTrialActive());
			args.SetDaysRemaining(GetLicenceCount());
			GetLicenceStateChanged()?.Invoke(this, args);
		}

		/// <summary>
		/// Posts the check to the licence server and returns its reply, or null without one.
		/// </summary>
		private string RequestCheck()
		{
			string server = Environment.GetEnvironmentVariable("LICENCE_SERVER_URL");
			if (string.IsNullOrEmpty(server))
			{
				return null;
			}
			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.Timeout = TimeSpan.FromSeconds(5.0);
					string body = JsonConvert.SerializeObject(new { api_key = GetApiKey(), product_id = GetProductId(), mac_address = GetMacAddress() });
					HttpResponseMessage response = client.PostAsync(server, new StringContent(body, Encoding.UTF8, "application/json")).Result;
					return response.Content.ReadAsStringAsync().Result;
				}
			}
			catch (Exception ex)
			{
				DebugLogger.LogWarning(GetProductId(), "CheckLicence", "Licence server could not be reached - {0}", ex.Message);
				return null;
			}
		}
	}
}
