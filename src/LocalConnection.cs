/*
 * Holds what the cloud tells of one panel so that it can be driven over the LAN: its id and name,
 * and the address, port and token of its local API, plus its MAC address.
 */
namespace midaLio
{
    internal sealed class LocalConnection
    {
        private string id;
        private string name;
        private string address;
        private int port;
        private string token;
        private string macAddress;

        public string GetId()
        {
            return this.id;
        }

        public void SetId(string id)
        {
            this.id = id;
        }

        public string GetName()
        {
            return this.name;
        }

        public void SetName(string name)
        {
            this.name = name;
        }

        public string GetAddress()
        {
            return this.address;
        }

        public void SetAddress(string address)
        {
            this.address = address;
        }

        public int GetPort()
        {
            return this.port;
        }

        public void SetPort(int port)
        {
            this.port = port;
        }

        public string GetToken()
        {
            return this.token;
        }

        public void SetToken(string token)
        {
            this.token = token;
        }

        public string GetMacAddress()
        {
            return this.macAddress;
        }

        public void SetMacAddress(string macAddress)
        {
            this.macAddress = macAddress;
        }
    }
}
