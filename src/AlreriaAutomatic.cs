/*
 * Declares the endpoint health states and the two probe kinds.
 */
namespace Alreria.Client;
internal enum EndpointHealth{Unknown,Probing,Available,Degraded,Unavailable,Connected}
internal enum ProbeKind{TcpReachability,UdpWeakSignal}
