// Replacement for the Blu4Net library (not served by any registry here): finds BluOS players
// by mDNS, with only the members this program calls.
using System.Reactive.Linq;
using Makaretu.Dns;

namespace Blu4Net;

public static class BluEnvironment
{
    private const string ServiceName = "_musc._tcp";
    private static readonly DomainName ServiceDomain = new(ServiceName + ".local");

    /// <summary>
    /// Browses mDNS for BluOS players and emits http://ADDRESS:PORT/ once for each player that
    /// answers; completes when the timeout ends, or never without one.
    /// </summary>
    public static IObservable<Uri> ResolveEndpoints(TimeSpan? timeout = null)
    {
        var endpoints = Observable.Create<Uri>(observer =>
        {
            var gate = new object();
            var ports = new Dictionary<DomainName, (DomainName Target, ushort Port)>();
            var addresses = new Dictionary<DomainName, System.Net.IPAddress>();
            var emitted = new HashSet<Uri>();
            var asked = new HashSet<DomainName>();
            var mdns = new MulticastService();
            var discovery = new ServiceDiscovery(mdns);

            mdns.AnswerReceived += (_, e) =>
            {
                lock (gate)
                {
                    foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                    {
                        if (record is SRVRecord srv && srv.Name.IsSubdomainOf(ServiceDomain))
                        {
                            ports[srv.Name] = (srv.Target, srv.Port);
                        }
                        else if (record is ARecord a)
                        {
                            addresses[a.Name] = a.Address;
                        }
                    }

                    foreach (var (target, port) in ports.Values)
                    {
                        if (addresses.TryGetValue(target, out var address))
                        {
                            var endpoint = new Uri($"http://{address}:{port}/");
                            if (emitted.Add(endpoint))
                            {
                                observer.OnNext(endpoint);
                            }
                        }
                        else if (asked.Add(target))
                        {
                            mdns.SendQuery(target, type: DnsType.A);
                        }
                    }
                }
            };
            discovery.ServiceInstanceDiscovered += (_, e) =>
            {
                lock (gate)
                {
                    if (!ports.ContainsKey(e.ServiceInstanceName))
                    {
                        mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
                    }
                }
            };

            mdns.Start();
            discovery.QueryServiceInstances(ServiceName);

            return () =>
            {
                discovery.Dispose();
                mdns.Dispose();
            };
        });

        return timeout is { } time ? endpoints.TakeUntil(Observable.Timer(time)) : endpoints;
    }
}
