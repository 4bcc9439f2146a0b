// Stand-in for ARSoft.Tools.Net (DNS client), whose only served build is for net6.0: the members SyreRia.Common calls,
// handing the queries on to the served DnsClient package.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace ARSoft.Tools.Net.Dns
{
	public enum RecordType
	{
		Srv,
	}

	public class DnsRecordBase
	{
	}

	public class SrvRecord : DnsRecordBase
	{
		public string Target { get; set; }
		public ushort Port { get; set; }
	}

	public class DnsMessage
	{
		public List<DnsRecordBase> AnswerRecords = new List<DnsRecordBase>();
	}

	public class DnsClient
	{
		private readonly global::DnsClient.LookupClient client;

		public DnsClient(IEnumerable<IPAddress> servers, int query_timeout)
		{
			client = new global::DnsClient.LookupClient(new global::DnsClient.LookupClientOptions(servers.ToArray())
			{
				Timeout = System.TimeSpan.FromMilliseconds(query_timeout),
				UseCache = false,
			});
		}

		/// <summary>
		/// The name servers of this machine's network interfaces, loopback included
		/// </summary>
		public static List<IPAddress> GetDnsServers()
		{
			return NetworkInterface.GetAllNetworkInterfaces().SelectMany(ni => ni.GetIPProperties().DnsAddresses).Distinct().ToList();
		}

		/// <summary>
		/// Returns the answer, or null when no server answered
		/// </summary>
		public DnsMessage Resolve(string name, RecordType record_type)
		{
			global::DnsClient.IDnsQueryResponse response;
			try
			{
				response = client.Query(name, global::DnsClient.QueryType.SRV);
			}
			catch (global::DnsClient.DnsResponseException)
			{
				return null;
			}
			DnsMessage message = new DnsMessage();
			foreach (global::DnsClient.Protocol.SrvRecord srv in response.Answers.OfType<global::DnsClient.Protocol.SrvRecord>())
			{
				message.AnswerRecords.Add(new SrvRecord { Target = srv.Target.Value.TrimEnd('.'), Port = srv.Port });
			}
			return message;
		}
	}
}
