/*
 * Checks the ComLib contracts that cross a process boundary. Data contracts are written and read
 * back through a DataContractSerializer, and their fields are compared. The service interfaces are
 * loaded as WCF contract descriptions, and their operations are inspected. LogEntry's text form is
 * also checked. The tests share no state, and RoundTrip is the only helper, used by the two
 * serialization tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using ComLib;
using Xunit;

namespace Tests.ComLib
{
    public class ContractsTests
    {
        /// <summary>
        /// Serializes the value into memory and deserializes it with the same serializer. A member
        /// the serializer does not write comes back with its default value, and the assertions that
        /// follow then fail.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                // Rewinds the stream, because after WriteObject the position is at the end and
                // ReadObject reads from the current position.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void ConnectOptionsCrossTheWire()
        {
            var options = new ConnectOptions
            {
                Protocol = VPNProtocol.OPENVPN,
                Server = "vpn.example.test",
                Username = "user",
                Password = "secret",
                DnsAddresses = new[] { IPAddress.Parse("10.8.0.1"), IPAddress.Parse("fd00::1") },
                OpenVPNConfiguration = new OpenVPNConfiguration
                {
                    ChooseRandomPort = true,
                    PortRange = Tuple.Create(1194, 1200),
                    Configuration = "client\ndev tun",
                    Protocol = OpenVPNProto.TCP
                }
            };

            ConnectOptions copy = RoundTrip(options);

            Assert.Equal(VPNProtocol.OPENVPN, copy.Protocol);
            Assert.Equal("vpn.example.test", copy.Server);
            Assert.Equal("secret", copy.Password);
            // Assert.Equal compares the arrays element by element, and IPAddress compares by
            // value, so this checks that both the IPv4 and the IPv6 address survive in order.
            Assert.Equal(options.DnsAddresses, copy.DnsAddresses);
            Assert.Equal(Tuple.Create(1194, 1200), copy.OpenVPNConfiguration.PortRange);
            Assert.Equal(OpenVPNProto.TCP, copy.OpenVPNConfiguration.Protocol);
            Assert.Equal("client\ndev tun", copy.OpenVPNConfiguration.Configuration);
        }

        [Fact]
        public void StateChangeKeepsTheSendersValues()
        {
            var change = new ConnectionStateChanged(ConnectionState.Disconnected)
            {
                Reason = DisconnectReason.AdapterNotFound,
                Message = "no adapter",
                ExternAdapterWatcherRunning = true
            };

            ConnectionStateChanged copy = RoundTrip(change);

            Assert.Equal(ConnectionState.Disconnected, copy.NewState);
            Assert.Equal(DisconnectReason.AdapterNotFound, copy.Reason);
            Assert.Equal("no adapter", copy.Message);
            Assert.True(copy.ExternAdapterWatcherRunning);
            // A change built without setting Reason reports DisconnectReason.User, so the
            // AdapterNotFound checked above must have come from the serialized data and not from a
            // default.
            Assert.Equal(DisconnectReason.User, new ConnectionStateChanged(ConnectionState.Connected).Reason);
        }

        [Fact]
        public void ServiceContractsLoadAsWcfContracts()
        {
            ContractDescription connection = ContractDescription.GetContract(typeof(IConnection));
            Assert.Equal(typeof(IConnectionCallback), connection.CallbackContractType);
            Assert.Equal(System.ServiceModel.SessionMode.Required, connection.SessionMode);
            // In a duplex contract, operations whose first message goes out from the service
            // belong to the callback contract. Exactly four are expected, and each must be
            // one-way.
            var callbacks = connection.Operations.Where(o => o.Messages[0].Direction == MessageDirection.Output).ToList();
            Assert.Equal(4, callbacks.Count);
            Assert.All(callbacks, o => Assert.True(o.IsOneWay));

            ContractDescription log = ContractDescription.GetContract(typeof(ILog));
            // Find looks an operation up by name. LogMessage is one-way, so the caller does not
            // wait for a reply, while Ping has to return one.
            Assert.True(log.Operations.Find("LogMessage").IsOneWay);
            Assert.False(log.Operations.Find("Ping").IsOneWay);

            foreach (Type contract in new[] { typeof(IConfiguration), typeof(INetwork), typeof(IPhonebook), typeof(ILogCallback) })
            {
                // These contracts only need to load and declare at least one operation, since
                // GetContract throws for a type that is not a valid service contract.
                Assert.NotEmpty(ContractDescription.GetContract(contract).Operations);
            }
        }

        [Fact]
        public void LogEntryTextSkipsEmptyParts()
        {
            // A logger name of only whitespace is left out, and on the last line an empty source
            // and logger are left out too. The level bracket and its trailing space stay even with
            // nothing after them.
            Assert.Equal("[Warning] [Svc] x", new LogEntry { Level = LogLevel.Warning, Source = "Svc", LoggerName = " ", Message = "x" }.ToString());
            Assert.Equal("[Error] [Svc] [Net] down", new LogEntry { Level = LogLevel.Error, Source = "Svc", LoggerName = "Net", Message = "down" }.ToString());
            Assert.Equal("[Info] ", new LogEntry { Level = LogLevel.Info }.ToString());
        }
    }
}
