/*
 * Json.NET data object describing one device in a SyncResponse. Each property maps to a camelCase
 * JSON key, and nested parts use DeviceIdentifier, DeviceDetails, DeviceAttributes, DeviceName and
 * DeviceInfo objects. No field gets a default here, so unset references stay null and
 * willReportState stays false.
 */
using System;
using Newtonsoft.Json;

namespace midaLio
{
	internal sealed class SyncDevice
	{
		private string id;

		private string type;

		private string structureHint;

		private DeviceIdentifier[] otherDeviceIds;

		private bool willReportState;

		/// <summary>
		/// Typed DeviceDetails even though its property and JSON key are both named deviceInfo.
		/// </summary>
		private DeviceDetails deviceInfo;

		private DeviceAttributes attributes;

		private string[] traits;

		private DeviceName name;

		/// <summary>
		/// Holds a DeviceInfo object, yet it is serialized under customData rather than deviceInfo,
		/// so the type name and JSON key differ.
		/// </summary>
		private DeviceInfo customData;

		[JsonProperty("id")]
		public string Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		[JsonProperty("type")]
		public string Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		[JsonProperty("structureHint")]
		public string StructureHint
		{
			get
			{
				return structureHint;
			}
			set
			{
				structureHint = value;
			}
		}

		[JsonProperty("otherDeviceIds")]
		public DeviceIdentifier[] OtherDeviceIds
		{
			get
			{
				return otherDeviceIds;
			}
			set
			{
				otherDeviceIds = value;
			}
		}

		[JsonProperty("willReportState")]
		public bool WillReportState
		{
			get
			{
				return willReportState;
			}
			set
			{
				willReportState = value;
			}
		}

		[JsonProperty("deviceInfo")]
		public DeviceDetails DeviceInfo
		{
			get
			{
				return deviceInfo;
			}
			set
			{
				deviceInfo = value;
			}
		}

		[JsonProperty("attributes")]
		public DeviceAttributes Attributes
		{
			get
			{
				return attributes;
			}
			set
			{
				attributes = value;
			}
		}

		[JsonProperty("traits")]
		public string[] Traits
		{
			get
			{
				return traits;
			}
			set
			{
				traits = value;
			}
		}

		[JsonProperty("name")]
		public DeviceName Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		[JsonProperty("customData")]
		public DeviceInfo CustomData
		{
			get
			{
				return customData;
			}
			set
			{
				customData = value;
			}
		}
	}
}
