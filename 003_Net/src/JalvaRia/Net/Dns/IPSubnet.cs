using System;
using System.Net;

namespace JalvaRia.Net.Dns 
{
    /// <summary>
    /// Represents an IP subnet.
    /// </summary>
    public class IPSubnet
    {
        /// <summary>
        /// Constructs an IPSubnet object starting from a string in CIDR format.
        /// </summary>
        /// <param name="value">A string describing the subnet in CIDR format.</param>
        public IPSubnet(string value)
        {
            if(value == null) 
                throw new ArgumentNullException("value"); 

            // Without a slash the mask covers the whole address, so a single host is matched, 32
            // bits for IPv4 and 128 for IPv6; more than one slash is rejected.
            string[] items = value.Split(new char[] {'/'}); 
            if (items.Length == 1) 
            { 
                _subnet = IPAddress.Parse(items[0]).GetAddressBytes(); 
                _maskBits = _subnet.Length * 8; 
            } 
            else if(items.Length == 2) 
            { 
                _subnet = IPAddress.Parse(items[0]).GetAddressBytes(); 
                // A mask longer than the address is cut back to its full length; a negative mask
                // is not checked.
                _maskBits = Convert.ToInt32(items[1],10); 
                if (_maskBits > _subnet.Length*8) 
                    _maskBits = _subnet.Length * 8; 
            } 
            else 
                throw new ArgumentException("Invalid CIDR subnet format.", "value");
        }
 
        /// <summary>
        /// Constructs an IPSubnet object on the specified subnet with a given mask.
        /// </summary>
        /// <param name="subnet">The subnet.</param>
        /// <param name="mask">The subnet mask.</param>
        public IPSubnet( byte[] subnet, int mask)
        {
            // The array is stored as given, not copied, so changes the caller makes to it later
            // also change this subnet.
            _subnet= subnet;
            _maskBits= mask;
 
            if(_maskBits > _subnet.Length*8) 
                _maskBits=_subnet.Length*8;
        }

        /// <summary>
        /// Check if a given address is inside the subnet.
        /// </summary>
        /// <param name="address">a string containing a valid IPv4 address like "192.168.1.2"</param>
        public bool Contains(string address) 
        { 
            try
            {
                // Any parse failure, including null, is reported as not contained rather than
                // thrown.
                return Contains(IPAddress.Parse(address).GetAddressBytes()); 
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Check if a given address is inside the subnet.
        /// </summary>
        /// <param name="address">a byte array containing a valid IPv4 or IPv6 address in MSB format</param>
        public bool Contains(byte[] address) 
        {
            // An IPv4 address never matches an IPv6 subnet, or the reverse, because the byte
            // lengths must agree.
            if (address == null || address.Length!=_subnet.Length) 
                return false; 

            int count,m; 
            // Whole bytes covered by the mask must match exactly; m ends up as the number of mask
            // bits left in the partial byte.
            for(count=0,m=_maskBits;m>=8;count++,m-=8) 
            { 
                if (address[count]!=_subnet[count]) 
                    return false; 
            } 

            if (m>0) 
            { 
                byte mask= (byte)~(0xff >> m); 
                if ((address[count]&mask) != (_subnet[count]&mask)) 
                    return false; 
            } 
            return true; 
        } 
        
        /// <summary>
        /// Check if the given IP Address falls under a known "private" IP address range, that is whether it is
        /// on a non-gatewayed, "local" network.
        /// </summary>
        /// <param name="address">A string containing a valid IPv4 address like "192.168.1.2".</param>
        /// <returns>A boolean value indicating whether the address falls under a private range.</returns>
        public static bool IsPrivateAddress( string address )
        {
            try
            {
                // A string that cannot be parsed is counted as not private.
                return IsPrivateAddress( IPAddress.Parse( address ).GetAddressBytes() );
            }
            catch
            {
                // The address could not be parsed - we'll return false.
            }

            return false;
        }

        /// <summary>
        /// Check if the given IP Address falls under a known "private" IP address range, that is whether it is
        /// on a non-gatewayed, "local" network.
        /// </summary>
        /// <param name="address">A byte array containing a valid IPv4 or IPv6 address in MSB format.</param>
        /// <returns>A boolean value indicating whether the address falls under a private range.</returns>
        public static bool IsPrivateAddress( byte[] address )
        {
            // Private networks:
            string[] ipSubnets = new string[]
            {
                // Loopback addresses:
                "127.0.0.0/8",

                // "Link local" addresses (DHCP not available - "zeroconf"-like):
                "169.254.0.0/16",

                // RFC#1918 private addresses
                "10.0.0.0/8",
                "172.16.0.0/12",
                "192.168.0.0/16"
            };
            
            // Only IPv4 ranges are listed, so an IPv6 address always returns false through the
            // length check in Contains.
            foreach(string ipSubnet in ipSubnets)
            {
                IPSubnet subnet = new IPSubnet( ipSubnet );

                if(subnet.Contains( address ))
                    return true;
            }

            return false;
        }

        private readonly byte[] _subnet; 
        private readonly int _maskBits; 
    }
}
