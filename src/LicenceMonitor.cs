/*
 * Decides whether the product may run by combining licence status, trial state and a usage count
 * from the shared LicenceManager singleton. The constructor configures LicenceManager's static
 * settings and subscribes to its state-changed and usage-reset events, and Dispose removes both
 * subscriptions. Manager events and offline key checks end in NotifyStatusChanged, which sends a
 * fresh status snapshot to the handler set through StatusHandler.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;

namespace midaLio
{
	internal sealed class LicenceMonitor : IDisposable
	{
		private EventHandler<LicenceStateChangedArgs> statusHandler;

		private bool isActive;

		private int remainingDays;

		/// <summary>
		/// Maps the settings in order: ProductKey becomes the API key, ClientName the product id,
		/// RegisteredEmail the shared secret, AllowOffline the limit flag and AutoActivate the
		/// trial flag.
		/// </summary>
		public LicenceMonitor(LicenceSettings settings)
			: this(settings.ProductKey(), settings.ClientName(), settings.RegisteredEmail(), settings.AllowOffline(), settings.AutoActivate())
		{
		}

		public LicenceMonitor(string apiKey, string productId, string sharedSecret, bool limitEnforced, bool trialEnabled)
		{
			LicenceManager.SetApiKey(apiKey);
			LicenceManager.SetProductId(productId);
			LicenceManager.SetSharedSecret(sharedSecret);
			LicenceManager.SetLimitEnforced(limitEnforced);
			LicenceManager.TrialEnabled = trialEnabled;
			LicenceManager M2 = LicenceManager.GetInstance();
			// Delegate.Combine appends this handler after any already registered, and Dispose
			// takes it out again with Delegate.Remove.
			M2.SetLicenceStateChanged((EventHandler<LicenceStateChangedArgs>)Delegate.Combine(M2.GetLicenceStateChanged(), new EventHandler<LicenceStateChangedArgs>(this.OnLicenceStateChanged)));
			LicenceManager M3 = LicenceManager.GetInstance();
			M3.SetUsageReset((EventHandler)Delegate.Combine(M3.GetUsageReset(), new EventHandler(this.OnUsageReset)));
			// The usage count returned here is stored as remainingDays, which IsUsable compares
			// against the licence count.
			this.RemainingDays(LicenceManager.GetInstance().IncrementUsage());
		}

		public EventHandler<LicenceStateChangedArgs> StatusHandler()
		{
			return statusHandler;
		}

		public void StatusHandler(EventHandler<LicenceStateChangedArgs> value)
		{
			statusHandler = value;
		}

		public bool IsActive()
		{
			return isActive;
		}

		/// <summary>
		/// Notifies only on a real change, so repeated calls with the same value stay silent.
		/// </summary>
		private void IsActive(bool value)
		{
			if (isActive != value)
			{
				isActive = value;
				NotifyStatusChanged();
			}
		}

		public bool IsUsable()
		{
			// Active counts only when the status is neither revoked nor expired.
			bool flag = IsActive() && LicenceManager.GetInstance().GetStatus() != LicenceStatus.LicenceRevoked && !(LicenceManager.GetInstance().GetStatus() == LicenceStatus.LicenceExpired);
			// An evaluation licence or an active trial makes the licence usable even when it is
			// not active.
			bool flag2 = (LicenceManager.GetInstance().GetStatus() == LicenceStatus.EvaluationLicence || IsTrial()) || flag;
			if (LicenceManager.IsLimitEnforced())
			{
				bool flag3 = false;
				// When limits are enforced, the usage count must not exceed the licence count: a
				// count of 5 against a licence count of 3 returns false.
				return flag2 && RemainingDays() <= LicenceManager.GetInstance().GetLicenceCount() && !flag3;
			}
			return flag2;
		}

		public void NotifyStatusChanged()
		{
			if (StatusHandler() != null)
			{
				LicenceStateChangedArgs args = new LicenceStateChangedArgs();
				args.SetUsable(IsUsable());
				args.SetTrial(LicenceManager.GetInstance().IsTrialActive());
				args.SetDaysRemaining(ServiceDaysRemaining());
				args.SetStatus(LicenceState());
				StatusHandler()(this, args);
			}
		}

		private void OnLicenceStateChanged(object sender, LicenceStateChangedArgs e)
		{
			NotifyStatusChanged();
		}

		public bool IsTrial()
		{
			return LicenceManager.GetInstance().IsTrialActive();
		}

		public LicenceStatus LicenceState()
		{
			return LicenceManager.GetInstance().GetStatus();
		}

		public int ServiceDaysRemaining()
		{
			return LicenceManager.GetInstance().GetLicenceCount();
		}

		public void ApplyOfflineKey(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return;
			}
			// OnCheckCompleted runs before the status is read. An evaluation licence then returns
			// without checking the key, and a revoked one logs an error and returns.
			LicenceManager.GetInstance().OnCheckCompleted(null);
			if (LicenceManager.GetInstance().GetStatus() == LicenceStatus.EvaluationLicence)
			{
				return;
			}
			if (LicenceManager.GetInstance().GetStatus() == LicenceStatus.LicenceRevoked)
			{
				DebugLogger.LogError(LicenceManager.GetProductId(), "ApplyOfflineKey", "Offline key verification failed - Licence is revoked");
				return;
			}
			key = LicenceManager.NormaliseMacAddress(key);
			MD5 mD = MD5.Create();
			// The lower-cased, trimmed API key, the lower-cased MAC address and the lower-cased,
			// trimmed secret are joined and hashed with MD5 as ASCII.
			string value = $"{LicenceManager.GetApiKey().ToLower().Trim()}{LicenceManager.GetInstance().GetMacAddress().ToLower()}{LicenceManager.GetSharedSecret().ToLower().Trim()}";
			byte[] bytes = global::System.Text.Encoding.ASCII.GetBytes(value);
			byte[] array = mD.ComputeHash(bytes);
			char[] array2 = new char[16]
			{
				'A',
				'C',
				'E',
				'G',
				'J',
				'L',
				'N',
				'P',
				'R',
				'T',
				'V',
				'X',
				'B',
				'D',
				'F',
				'H'
			};
			string text = string.Empty;
			// Each of the 16 hash bytes gives two table characters, high nibble first, for 32 in
			// all: a byte 0x1F yields array2[1] then array2[15].
			for (int i = 0; i < 32; i++)
			{
				text += ((i % 2 == 0) ? array2[array[i / 2] >> 4] : array2[array[i / 2] & 0xFu]).ToString();
			}
			// A match ends any trial and sets the monitor active, while a mismatch starts a trial
			// and sets it inactive.
			if (text == key)
			{
				DebugLogger.LogNotice(LicenceManager.GetProductId(), "ApplyOfflineKey", "Offline key applied successfully!");
				if (LicenceManager.GetInstance().IsTrialActive())
				{
					DebugLogger.LogNotice(LicenceManager.GetProductId(), "TrialState", "Elevating from trial state to valid offline key.");
					LicenceManager.GetInstance().StopTrial();
				}
				this.IsActive(true);
				LicenceManager.GetInstance().LogOfflineKeyEntered(key);
			}
			else
			{
				DebugLogger.LogNotice(LicenceManager.GetProductId(), "ApplyOfflineKey", "Invalid offline key entered [{0}] for MAC Address : {1}", key, LicenceManager.GetInstance().GetMacAddress());
				LicenceManager.GetInstance().StartTrial();
				this.IsActive(false);
			}
		}

		public int RemainingDays()
		{
			return remainingDays;
		}

		private void RemainingDays(int value)
		{
			remainingDays = value;
		}

		private void OnUsageReset(object sender, EventArgs e)
		{
			// Usability is captured before the count is refreshed, so a notification fires only if
			// the new count flips IsUsable.
			bool flag = IsUsable();
			this.RemainingDays(LicenceManager.GetInstance().IncrementUsage());
			if (IsUsable() != flag)
			{
				NotifyStatusChanged();
			}
		}

		public void Dispose()
		{
			LicenceManager manager = LicenceManager.GetInstance();
			manager.SetLicenceStateChanged((EventHandler<LicenceStateChangedArgs>)Delegate.Remove(manager.GetLicenceStateChanged(), new EventHandler<LicenceStateChangedArgs>(this.OnLicenceStateChanged)));
			LicenceManager M2 = LicenceManager.GetInstance();
			M2.SetUsageReset((EventHandler)Delegate.Remove(M2.GetUsageReset(), new EventHandler(this.OnUsageReset)));
			// After both unsubscriptions, the shared usage counter is reset too.
			LicenceManager.GetInstance().ResetUsage();
		}
	}
}
