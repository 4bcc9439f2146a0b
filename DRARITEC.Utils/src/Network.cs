/*
 * Static helpers for addresses and the local network: masking, prefix length, subnet membership,
 * private-range tests, matching against this machine's interface addresses, TLS validation setup
 * and ARP lookup through the Windows IP helper library. GetMatchingIPAddressOnLAN combines the
 * interface list with IPAddressInNetwork, and IPAddressOnLAN reduces its result to yes or no.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace DRARITEC
{
  public static class Network
  {
    // Converts 192.168.1.42/24 to 192.168.1.0/24
    public static IPAddress GetMaskedAddress(IPAddress address, IPAddress netmask)
    {
      byte[] maskedAddress = address.GetAddressBytes();
      byte[] mask = netmask.GetAddressBytes();

      // Works for IPv4 or IPv6, but an IPv4 address with an IPv6 mask throws because the byte
      // counts differ.
      if (maskedAddress.Length != mask.Length)
        throw new Exception("address and netmask length do not match");

      int octets = maskedAddress.Length;

      for (int i = 0; i < octets; i++)
        maskedAddress[i] = (byte)(maskedAddress[i] & mask[i]);

      return new IPAddress(maskedAddress);
    }

    public static int GetMaskLength(IPAddress netmask)
    {
      int prefixLength = 0;
      bool zeroFound = false;

      foreach (int i in netmask.GetAddressBytes())
      {

        // Any bitwise & with the byte 10000000 (128) will result in a '1', in this case
        // increment the counter. If the result is not the afore mentioned byte, then one or more
        // zeros are present. ArgumentException will be thrown if a zero is found and a
        // subsequent '1'.
        for (int j = 0; j < 8; j++)
        {
          if ((i >> (7 - j) & 0x1) != 0)
          {
            if (zeroFound)
              throw new ArgumentException("The netmask is invalid");

            prefixLength = prefixLength + 1;
          }
          else
          {
            zeroFound = true;
          }
        }
      }

      return prefixLength;
    }

    public static bool IPAddressInNetwork(IPAddress address, IPAddress network_address, IPAddress network_mask)
    {
      if (network_mask == null)
        return address.Equals(network_address);
      byte[] address_bytes = address.GetAddressBytes();
      byte[] net_bytes = network_address.GetAddressBytes();
      if (address_bytes.Length > 4 || net_bytes.Length > 4)
        return false; // cannot proceed with IPv6
      byte[] mask_bytes = network_mask.GetAddressBytes();
      for (int i = 0; i < address_bytes.Length; i++)
        if ((address_bytes[i] & mask_bytes[i]) != (net_bytes[i] & mask_bytes[i]))
          return false;
      return true;
    }

    /// <summary>
    /// True for 10.x.x.x, 172.16–31.x.x and 192.168.x.x, and false for any non-IPv4 address.
    /// </summary>
    public static bool IsPrivateIPV4(IPAddress address)
    {
      byte[] bytes = address.GetAddressBytes();
      if (bytes.Length != 4)
        return false;
      if (bytes[0] == 10)
        return true;
      if (bytes[0] == 172 && (bytes[1] >= 16 && bytes[1] <= 31))
        return true;
      if (bytes[0] == 192 && bytes[1] == 168)
        return true;
      return false;
    }

    /// <summary>
    /// Exact match against the unicast addresses of every interface, whatever its operational
    /// state.
    /// </summary>
    public static bool IsLocalIPAddress(IPAddress address)
    {
      foreach (NetworkInterface network_interface in NetworkInterface.GetAllNetworkInterfaces())
        foreach (UnicastIPAddressInformation local in network_interface.GetIPProperties().UnicastAddresses)
          if (local.Address.Equals(address))
            return true;
      return false;
    }

    /// <summary>
    /// Returns the first interface address whose subnet contains address, using the given mask or
    /// else that interface's IPv4 mask. If reading the mask throws, an all-ones mask limits the
    /// match to the interface address itself.
    /// </summary>
    public static IPAddress GetMatchingIPAddressOnLAN(IPAddress address, IPAddress mask = null)
    {
      foreach (NetworkInterface network_interface in NetworkInterface.GetAllNetworkInterfaces())
        foreach (UnicastIPAddressInformation local in network_interface.GetIPProperties().UnicastAddresses)
        {
          IPAddress local_address = local.Address;
          IPAddress local_mask;
          try { local_mask = local.IPv4Mask; }
          catch { local_mask = IPAddress.Parse("255.255.255.255"); }
          if (IPAddressInNetwork(address, local_address, mask == null ? local_mask : mask))
            return local_address;
        }
      return null;
    }

    public static bool IPAddressOnLAN(IPAddress address)
    {
      return GetMatchingIPAddressOnLAN(address) != null;
    }

    /// <summary>
    /// Older ICertificatePolicy hook that accepts only error code 0 and logs a warning for any
    /// other.
    /// </summary>
    private class SSLCertificateCheck : ICertificatePolicy
    {
      public bool CheckValidationResult(ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate certificate, WebRequest request, int error)
      {
        if (error != 0)
          Log.Warning("Refusing SSL certificate for {0}", request.RequestUri);
        return error == 0;
      }
    }

    /// <summary>
    /// Enables TLS 1.2 and 1.3 alongside the current protocols and accepts a server certificate
    /// only when there are no policy errors. If that setup throws, it falls back to
    /// SSLCertificateCheck with the same rule, and any further failure is only logged.
    /// </summary>
    public static void DisableSSLCertificateCheck()
    {
      try
      {
        try
        {
          ServicePointManager.Expect100Continue = true;
          ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
          ServicePointManager.ServerCertificateValidationCallback = 
            (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        catch
        {
          ServicePointManager.CertificatePolicy = new SSLCertificateCheck();
        }
      }
      catch (Exception x)
      {
        Log.Warning("Unable to bypass SSL certification: {0}", x);
      }
    }

    /// <summary>
    /// Windows-only ARP request from the IP helper library; a return of 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);

    public static PhysicalAddress ResolveIPAddress(IPAddress ip_address)
    {
      byte[] mac_address = new byte[6];
      int len = mac_address.Length;
      // IPAddress.Address exists only for IPv4, so IPv6 input fails here. The MAC buffer is fixed
      // at six bytes.
      if (SendARP((int)ip_address.Address, 0, mac_address, ref len) == 0)
        return new PhysicalAddress(mac_address);
      throw new Exception("Failed to resolve IP address");
    }
  }
}
