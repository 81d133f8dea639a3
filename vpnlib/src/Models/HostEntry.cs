/*
 * JSON-mapped record holding an Id, a Name and DNS server strings read from the "DNS" key.
 */
using Newtonsoft.Json;

namespace Models
{
    internal class HostEntry
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("DNS")]
        public string[] DnsServers { get; set; }
    }
}
