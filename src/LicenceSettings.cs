/*
 * Plain holder for the five values LicenceMonitor reads, exposed as getter and setter method pairs
 * rather than properties.
 */
namespace midaLio
{
	internal sealed class LicenceSettings
	{
		/// <summary>
		/// LicenceMonitor uses this as the API key.
		/// </summary>
		private string productKey;

		/// <summary>
		/// LicenceMonitor uses this as the product id.
		/// </summary>
		private string clientName;

		/// <summary>
		/// LicenceMonitor uses this as the shared secret.
		/// </summary>
		private string registeredEmail;

		/// <summary>
		/// LicenceMonitor uses this as the limit-enforced flag.
		/// </summary>
		private bool allowOffline;

		/// <summary>
		/// LicenceMonitor uses this as the trial-enabled flag.
		/// </summary>
		private bool autoActivate;

		public string ProductKey()
		{
			return productKey;
		}

		public void ProductKey(string value)
		{
			productKey = value;
		}

		public string ClientName()
		{
			return clientName;
		}

		public void ClientName(string value)
		{
			clientName = value;
		}

		public string RegisteredEmail()
		{
			return registeredEmail;
		}

		public void RegisteredEmail(string value)
		{
			registeredEmail = value;
		}

		public bool AllowOffline()
		{
			return allowOffline;
		}

		public void AllowOffline(bool value)
		{
			allowOffline = value;
		}

		public bool AutoActivate()
		{
			return autoActivate;
		}

		public void AutoActivate(bool value)
		{
			autoActivate = value;
		}
	}
}
