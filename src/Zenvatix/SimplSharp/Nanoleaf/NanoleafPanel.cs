/*
 * The class that a SIMPL+ program creates, one for each panel. Initialise starts the licence check
 * and mDNS discovery, and Connect asks the Nanoleaf cloud for the panel's local address and token,
 * then drives the panel over its local API and follows its event stream. Feedback arrives on the
 * delegate fields, which the program assigns; commands pass only while the licence allows.
 */
using System;
using System.Collections.Generic;
using midaLio;
using Zenvatix.SimplSharp.Nanoleaf.Common;

namespace Zenvatix.SimplSharp.Nanoleaf
{
    /// <summary>
    /// One Nanoleaf panel, as a SIMPL+ program sees it.
    /// </summary>
    public sealed class NanoleafPanel : IDisposable
    {
        /// <summary>
        /// Feedback, raised from worker threads. Brightness and saturation are 0 to 1, hue 0 to 1 of
        /// the colour circle, colour temperature in kelvin.
        /// </summary>
        public NanoleafBoolDelegate PowerChanged;
        public NanoleafDoubleDelegate BrightnessChanged;
        public NanoleafDoubleDelegate HueChanged;
        public NanoleafDoubleDelegate SaturationChanged;
        public NanoleafLongDelegate ColorTemperatureChanged;
        public NanoleafDelegate ColorModeReset;
        public NanoleafStringDelegate EffectChanged;
        public NanoleafStringArrayDelegate EffectListChanged;
        public NanoleafIntDelegate GestureReceived;
        public NanoleafBoolDelegate ConnectionChanged;

        /// <summary>
        /// Raised with whether the module is usable under its licence.
        /// </summary>
        public NanoleafBoolDelegate LicenceChanged;

        private readonly object connectLock = new object();

        private LicenceMonitor licenceMonitor;

        private LocalTransport transport;

        private string panelName;

        /// <summary>
        /// Starts the licence check and the discovery of panels.
        /// </summary>
        public void Initialise(string productKey, string clientName, string registeredEmail, bool allowOffline, bool autoActivate)
        {
            LicenceSettings settings = new LicenceSettings();
            settings.ProductKey(productKey);
            settings.ClientName(clientName);
            settings.RegisteredEmail(registeredEmail);
            settings.AllowOffline(allowOffline);
            settings.AutoActivate(autoActivate);
            this.licenceMonitor = new LicenceMonitor(settings);
            this.licenceMonitor.StatusHandler((sender, args) => this.LicenceChanged?.Invoke(args.IsUsable()));
            this.licenceMonitor.NotifyStatusChanged();

            MdnsServer.SetTraceLogger(DebugLogger.LogDebug);
            MdnsServer.SetErrorLogger(DebugLogger.LogError);
            MdnsServer.AddDiscoveryHandler(this.OnServiceDiscovered);
            MdnsServer.Start();
        }

        /// <summary>
        /// Signs in to the Nanoleaf cloud and connects to the panel of the given name.
        /// </summary>
        public void Connect(string username, string password, string clientId, string clientSecret, string panelName)
        {
            this.panelName = panelName;
            NanoleafCloudTransport cloud = new NanoleafCloudTransport(username, password, clientId, clientSecret);
            cloud.SetLogger(DebugLogger.LogError);
            cloud.RefreshToken();
            List<LocalConnection> connections = cloud.GetLocalConnections();
            LocalConnection connection = connections?.Find(c => c.GetName() == panelName);
            if (connection == null)
            {
                DebugLogger.LogError("NanoleafPanel", "Connect", "Panel [{0}] was not found for the given Nanoleaf account.", panelName);
                return;
            }

            this.ConnectTo(connection.GetAddress(), connection.GetPort(), connection.GetToken());
        }

        public void SetBrightness(int value, long? transitionSecs)
        {
            if (this.CanSend("SetBrightness"))
                this.transport.SetBrightness(value, transitionSecs);
        }

        public void AdjustBrightness(int relative)
        {
            if (this.CanSend("AdjustBrightness"))
                this.transport.AdjustBrightness(relative);
        }

        public void SetColorTemperature(int value)
        {
            if (this.CanSend("SetColorTemperature"))
                this.transport.SetColorTemperature(value);
        }

        public void AdjustColorTemperature(int relative)
        {
            if (this.CanSend("AdjustColorTemperature"))
                this.transport.AdjustColorTemperature(relative);
        }

        public void SetSaturation(int value)
        {
            if (this.CanSend("SetSaturation"))
                this.transport.SetSaturation(value);
        }

        public void SetHue(int value)
        {
            if (this.CanSend("SetHue"))
                this.transport.SetHue(value);
        }

        public void SelectEffect(string effectName)
        {
            if (this.CanSend("SelectEffect"))
                this.transport.SelectEffect(effectName);
        }

        public void ApplyOfflineKey(string key)
        {
            this.licenceMonitor.ApplyOfflineKey(key);
        }

        /// <summary>
        /// Asks the LAN for panels at once, besides the regular polls.
        /// </summary>
        public void Discover()
        {
            MdnsServer.SendBonjourRequest();
        }

        public void Dispose()
        {
            this.transport?.StopWatching();
            MdnsServer.RemoveDiscoveryHandler(this.OnServiceDiscovered);
            this.licenceMonitor?.Dispose();
        }

        private bool CanSend(string method)
        {
            if (this.transport != null && this.licenceMonitor != null && this.licenceMonitor.IsUsable())
                return true;

            DebugLogger.LogWarning("NanoleafPanel", method, "Command dropped: the panel is not connected or the module is not licensed.");
            return false;
        }

        /// <summary>
        /// Drives the panel at a new address, port or token, and reports its state.
        /// </summary>
        private void ConnectTo(string address, int port, string token)
        {
            lock (this.connectLock)
            {
                if (this.transport != null && this.transport.MatchesEndpointAndToken(address, port, token))
                    return;

                this.transport?.StopWatching();
                LocalTransport next = new LocalTransport(address, port, token);
                next.SetLogCallback(DebugLogger.LogError);
                next.PowerChanged = value => this.PowerChanged?.Invoke(value);
                next.BrightnessChanged = value => this.BrightnessChanged?.Invoke(value);
                next.HueChanged = value => this.HueChanged?.Invoke(value);
                next.SaturationChanged = value => this.SaturationChanged?.Invoke(value);
                next.ColorTemperatureChanged = value => this.ColorTemperatureChanged?.Invoke(value);
                next.ColorModeReset = () => this.ColorModeReset?.Invoke();
                next.EffectChanged = value => this.EffectChanged?.Invoke(value);
                next.EffectListChanged = value => this.EffectListChanged?.Invoke(value);
                next.GestureReceived = value => this.GestureReceived?.Invoke(value);
                next.ConnectionChanged = value => this.ConnectionChanged?.Invoke(value);
                this.transport = next;

                CloudDevice info = next.GetPanelInfo();
                if (info?.State != null)
                {
                    next.PowerChanged(info.State.On.Value);
                    next.BrightnessChanged(info.State.Brightness.Value / 100.0);
                    next.HueChanged(info.State.Hue.Value / 360.0);
                    next.SaturationChanged(info.State.Saturation.Value / 100.0);
                    next.ColorTemperatureChanged(info.State.ColorTemperature.Value);
                }

                if (info?.Effects != null)
                {
                    next.EffectListChanged(info.Effects.EffectsList);
                    next.EffectChanged(info.Effects.Select);
                }

                next.StartWatching();
            }
        }

        /// <summary>
        /// Follows the panel when discovery finds it at another address or port.
        /// </summary>
        private void OnServiceDiscovered(object sender, DiscoveredService service)
        {
            LocalTransport current = this.transport;
            string address = service.GetAddress().ToString();
            if (current == null || service.GetPrefix() != this.panelName || current.MatchesEndpoint(address, service.GetPort()))
                return;

            DebugLogger.LogNotice("NanoleafPanel", "Discovery", "Panel [{0}] found at {1}:{2}", this.panelName, address, service.GetPort());
            this.ConnectTo(address, service.GetPort(), current.GetToken());
        }
    }
}
