using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaRia.Net.Dns
{
    /// <summary>
    /// Implements methods for performing DNS queries using the native Windows DnsQuery function. Requires
    /// Windows 2000 or higher to work.
    /// </summary>
    public class DnsPInvokeProvider : IDnsQueryProvider
    {
        private const int _DNS_ERROR_INVALID_NAME = 123;
        private const int _DNS_ERROR_RCODE_FORMAT_ERROR = 9001;
        private const int _DNS_ERROR_RCODE_SERVER_FAILURE = 9002;
        private const int _DNS_ERROR_RCODE_REFUSED = 9005;
        private const int _DNS_ERROR_INVALID_NAME_CHAR = 9560;

        private static readonly int[] _permFail = new int[] { _DNS_ERROR_INVALID_NAME, _DNS_ERROR_RCODE_SERVER_FAILURE, _DNS_ERROR_RCODE_FORMAT_ERROR, _DNS_ERROR_RCODE_REFUSED, _DNS_ERROR_INVALID_NAME_CHAR };

        private const int _DNS_ERROR_RCODE_NAME_ERROR = 9003;
        private const int _DNS_INFO_NO_RECORDS = 9501;

        /// <summary>
        /// Codes in this list are swallowed when SuppressNoNameError is true, so the query returns
        /// no records instead of throwing; zero is listed but a zero result never reaches the
        /// check.
        /// </summary>
        private static readonly int[] _tempFail = new int[] { 0, _DNS_ERROR_RCODE_NAME_ERROR, _DNS_INFO_NO_RECORDS };
        
        private bool _suppressNoNameError = true;

        /// <summary>
        /// This public field plays no part in the error lists above.
        /// </summary>
        public readonly int DNS_ERROR_TIMEOUT = 1460;

        /// <summary>
        /// If true any DNS query returning a "DNS name does not exist" is translated into an empty set of records; if
        /// false an DnsPermErrorException is thrown.
        /// </summary>
        public bool SuppressNoNameError
        {
            get { return _suppressNoNameError; }
            set { _suppressNoNameError = value; }
        }

        /// <summary>
        /// Initializes a new instance of the DnsPInvokeProvider class. Requires
        /// Windows 2000 or higher to work.
        /// </summary>
        public DnsPInvokeProvider()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DnsPInvokeProvider class using the specified parameters. Requires
        /// Windows 2000 or higher to work.
        /// </summary>
        /// <param name="suppressNoNameError">If true any DNS query returning a "DNS name does not exist" is
        /// translated into an empty set of records; if false an DnsPermErrorException is thrown.</param>
        public DnsPInvokeProvider(bool suppressNoNameError)
        {
            this.SuppressNoNameError = suppressNoNameError;
        }
        
        private int[] _PermFailCodes
        {
            get { return _permFail; }
        }
        
        /// <summary>
        /// Gets or sets the IP address of the DNS server to use for DNS queries.
        /// </summary>
        public string DnsServerIPAddress
        {
            get { return _dnsServerIpAddress; }
            set
            {
                if (!StringUtils.IsNullOrBlank( value ))
                {
                    IPAddress ipAddress;

                    // Only addresses of four bytes or fewer are kept, because CreateFakeStructure
                    // packs the server into a single 32-bit value; an IPv6 server is refused here.
                    if (IPAddress.TryParse( value, out ipAddress ) && ipAddress.GetAddressBytes().Length <= 4)
                    {
                        _dnsServerIpAddress = value;
                        _dnsServerBytes = ipAddress.GetAddressBytes();
                    }
                    else
                    {
                        throw new DnsPermErrorException( _DNS_ERROR_RCODE_SERVER_FAILURE, "Invalid DNS server IP address." );
                    }
                }
                else
                {
                    // Blank or null clears the server, and queries then go to the resolver's
                    // default servers.
                    _dnsServerIpAddress = string.Empty;
                    _dnsServerBytes = null;
                }
            }
        }
        
        [DllImport( "Dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Auto, SetLastError = true )]
        private static extern int DnsQuery
        (
            [MarshalAs( UnmanagedType.LPWStr )] string recordName,
            DnsRecordType type,
            DnsQueryOptions options,
            IntPtr dnsServerList,
            ref IntPtr queryResultsSet,
            ref IntPtr reserved
        );
        
        [DllImport( "Dnsapi", EntryPoint = "DnsRecordListFree", CharSet = CharSet.Auto, SetLastError = true )]
        private static extern void DnsRecordListFree
        (
            IntPtr recordList,
            int freeType
        );
        
        private static DNS_A_DATA ReadA( IntPtr ptr )
        {
            byte[] bytes = new byte[4];
            
            for(int i = 0; i < 4; i++)
                bytes[i] = Marshal.ReadByte( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET + i ) );
            
            DNS_A_DATA record = new DNS_A_DATA();
            record.Address = new IPAddress( bytes );
            record.AddressString = record.Address.ToString();
            
            return record;
        }
        
        /// <summary>
        /// Performs a DNS query for A records (host addresses).
        /// </summary>
        /// <param name="input">The host name to query.</param>
        /// <param name="options">Options to use while performing the query.</param>
        /// <returns>An array containing the query results.</returns>
        public DNS_A_DATA[] QueryA( string input, DnsQueryOptions options )
        {
            List<DNS_A_DATA> records = new List<DNS_A_DATA>();
            IntPtr ptrQueryResult = this.PerformQuery( input, DnsRecordType.A, options );
            IntPtr record;

            // The first pointer-sized field of each record is the link to the next one; the chain
            // ends at a zero pointer.
            for(record = ptrQueryResult; record != IntPtr.Zero; record = Marshal.ReadIntPtr( record ))
            {
                // Records of other types in the same chain are skipped, so only records of the
                // requested type are returned.
                if(DnsPInvokeProvider.ReadQueryType( record ) == (int)DnsRecordType.A)
                    records.Add( ReadA( record ) );
            }

            // The list must be freed only after every record has been copied into managed objects,
            // because the strings and addresses read above point into it.
            DnsPInvokeProvider.DnsRecordListFree( ptrQueryResult, 1 );

            return records.ToArray();
        }
        
        private static DNS_AAAA_DATA ReadAAAA( IntPtr ptr )
        {
            byte[] bytes = new byte[16];

            for(int i = 0; i < 16; i++)
                bytes[i] = Marshal.ReadByte( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET + i ) );
                
            DNS_AAAA_DATA record = new DNS_AAAA_DATA();
            record.Address = new IPAddress( bytes );
            record.AddressString = record.Address.ToString();
            
            return record;
        }

        /// <summary>
        /// Performs a DNS query for AAAA records (IPv6 host addresses).
        /// </summary>
        /// <param name="input">The host name to query.</param>
        /// <param name="options">Options to use while performing the query.</param>
        /// <returns>An array containing the query results.</returns>
        public DNS_AAAA_DATA[] QueryAAAA( string input, DnsQueryOptions options )
        {
            List<DNS_AAAA_DATA> records = new List<DNS_AAAA_DATA>();
            IntPtr ptrQueryResult = this.PerformQuery( input, DnsRecordType.AAAA, options );
            IntPtr record;

            for(record = ptrQueryResult; record != IntPtr.Zero; record = Marshal.ReadIntPtr( record ))
            {
                if(DnsPInvokeProvider.ReadQueryType( record ) == (int)DnsRecordType.AAAA)
                    records.Add( ReadAAAA( record ) );
            }

            DnsPInvokeProvider.DnsRecordListFree( ptrQueryResult, 1 );

            return records.ToArray();
        }
        
        private static DNS_MX_DATA ReadMX( IntPtr ptr )
        {
            // The data starts with a pointer to the exchange name, and the 16-bit preference
            // follows it one pointer-width later.
            string nameExchange = Marshal.PtrToStringUni( Marshal.ReadIntPtr( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET ) ) );
            short preference = Marshal.ReadInt16( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET + IntPtr.Size ) );
            
            return new DNS_MX_DATA{ NameExchange = nameExchange, Preference = preference };
        }
        
        /// <summary>
        /// Performs a DNS query for MX records (mail exchange servers).
        /// </summary>
        /// <param name="input">The host name to query.</param>
        /// <param name="options">Options to use while performing the query.</param>
        /// <returns>An array containing the query results.</returns>
        public DNS_MX_DATA[] QueryMX( string input, DnsQueryOptions options )
        {
            List<DNS_MX_DATA> records = new List<DNS_MX_DATA>();
            IntPtr ptrQueryResult = this.PerformQuery( input, DnsRecordType.MX, options );
            IntPtr record;

            for(record = ptrQueryResult; record != IntPtr.Zero; record = Marshal.ReadIntPtr( record ))
                if(DnsPInvokeProvider.ReadQueryType( record ) == (int)DnsRecordType.MX)
                    records.Add( ReadMX( record ) );

            DnsPInvokeProvider.DnsRecordListFree( ptrQueryResult, 1 );

            // Lower preference values sort first, so the mail server to try first is at index 0.
            records.Sort( delegate( DNS_MX_DATA x, DNS_MX_DATA y ) { return x.Preference.CompareTo( y.Preference ); } );
            return records.ToArray();
        }
        
        private static DNS_PTR_DATA ReadPTR( IntPtr ptr )
        {
            IntPtr ptrName = Marshal.ReadIntPtr( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET ) );
            
            DNS_PTR_DATA record = new DNS_PTR_DATA();
            record.NameHost = Marshal.PtrToStringUni( ptrName );

            return record;
        }

		/// <summary>
		/// Translates an IP address into the corresponding reverse lookup domain name to be used in a PTR lookup.
		/// </summary>
		/// <param name="address">The IP address to translate.</param>
		/// <returns>The internet standard representation of the address.</returns>
		/// <exception cref="DnsPermErrorException"><arg name="address" /> is not an IP address.</exception>
        private string ReverseIp( string address )
        {
			IPAddress ip;
			if(IPAddress.TryParse( address, out ip ))
			{
				byte[] bytes = ip.GetAddressBytes();
				
				if(bytes.Length == 4)
					return string.Format( "{0}.{1}.{2}.{3}.in-addr.arpa", bytes[3], bytes[2], bytes[1], bytes[0] );

				StringBuilder sb = new StringBuilder();

				// Each byte is written as two hex digits, so every address gives 32 nibbles.
				foreach(byte b in bytes)
					sb.Append( b.ToString( "x2" ) );
				
				char[] hex = sb.ToString().ToCharArray();
				sb = new StringBuilder();
				// The hex digits are emitted last to first with a dot after each one, then the
				// ip6.arpa suffix is added.
				for(int i = hex.Length - 1; i >= 0; i--)
				{
					sb.Append( hex[i] );
					sb.Append( '.' );
				}
				sb.Append( "ip6.arpa" );
				return sb.ToString();
			}

            throw new DnsPermErrorException( _DNS_ERROR_INVALID_NAME, "Reverse lookup can be performed only on IP addresses like x.x.x.x or hex:hex:hex:hex:hex:hex:hex:hex." );
        }

        /// <summary>
        /// Performs a DNS query for PTR (pointer to host name) records.
        /// </summary>
        /// <param name="input">The host name to query.</param>
        /// <param name="options">Options to use while performing the query.</param>
        /// <returns>An array containing the query results.</returns>
        public DNS_PTR_DATA[] QueryPTR( string input, DnsQueryOptions options )
        {
            List<DNS_PTR_DATA> records = new List<DNS_PTR_DATA>();
            IntPtr ptrQueryResult = this.PerformQuery( this.ReverseIp( input ), DnsRecordType.PTR, options );
            IntPtr record;

            for(record = ptrQueryResult; record != IntPtr.Zero; record = Marshal.ReadIntPtr( record ))
                if(DnsPInvokeProvider.ReadQueryType( record ) == (int)DnsRecordType.PTR)
                    records.Add( ReadPTR( record ) );

            DnsPInvokeProvider.DnsRecordListFree( ptrQueryResult, 1 );

            return records.ToArray();
        }
        
        private static DNS_TXT_DATA ReadTXT( IntPtr ptr )
        {
            // TXT data begins with a string count, and the string pointers start one pointer-width
            // after it; the strings are joined with no separator.
            uint count = (uint)Marshal.ReadInt32( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET ) );
            StringBuilder txt = new StringBuilder();
            DNS_TXT_DATA record;
            
            for(int i = 0; i < count; i++)
            {
                IntPtr ptrStr = Marshal.ReadIntPtr( DnsPInvokeProvider.OffsetPointer( ptr, _DNS_RECORD_DATA_OFFSET + IntPtr.Size + i * IntPtr.Size ) );
                txt.Append( Marshal.PtrToStringUni( ptrStr ) );
            }
            
            record = new DNS_TXT_DATA();
            record.Text = txt.ToString();

            return record;
        }

        /// <summary>
        /// Performs a DNS query for TXT records (host information).
        /// </summary>
        /// <param name="input">The host name to query.</param>
        /// <param name="options">Options to use while performing the query.</param>
        /// <returns>An array containing the query results.</returns>
        public DNS_TXT_DATA[] QueryTXT( string input, DnsQueryOptions options )
        {
            List<DNS_TXT_DATA> records = new List<DNS_TXT_DATA>();
            IntPtr ptrQueryResult = this.PerformQuery( input, DnsRecordType.TXT, options );
            IntPtr record;

            for(record = ptrQueryResult; record != IntPtr.Zero; record = Marshal.ReadIntPtr( record ))
                if(DnsPInvokeProvider.ReadQueryType( record ) == (int)DnsRecordType.TXT)
                    records.Add( ReadTXT( record ) );

            DnsPInvokeProvider.DnsRecordListFree( ptrQueryResult, 1 );

            return records.ToArray();
        }

        private IntPtr PerformQuery( string input, DnsRecordType type, DnsQueryOptions options )
        {
            IntPtr ptrQueryResult = IntPtr.Zero;
            IntPtr reserved = IntPtr.Zero;
            // The server buffer is freed right after the call returns, so the native query must
            // not keep a reference to it.
            IntPtr dnsServers = this.CreateFakeStructure();

            int queryResult = DnsPInvokeProvider.DnsQuery( input, type, options, dnsServers, ref ptrQueryResult, ref reserved );

            if(dnsServers != IntPtr.Zero)
                Marshal.FreeHGlobal( dnsServers );

            // A failure is reported unless suppression is on and the code is in the temporary
            // list; with suppression off, codes in that list still raise DnsPermErrorException.
            if(queryResult != 0 && (!this.SuppressNoNameError || !ArrayUtils.Contains( _tempFail, queryResult )))
            {
                Win32Exception win32Exception = new Win32Exception( queryResult );

                if(ArrayUtils.Contains( this._PermFailCodes, queryResult ))
                    throw new DnsPermErrorException( queryResult, win32Exception.Message );
                else if(ArrayUtils.Contains( _tempFail, queryResult ))
                    throw new DnsPermErrorException( queryResult, win32Exception.Message );
                else
                    throw new DnsTempErrorException( queryResult, win32Exception.Message );
            }

            return ptrQueryResult;
        }

        /// <summary>
        /// This builds a count-prefixed address array: an entry count of 1 at offset 0 and the IPv4
        /// address at offset 4.
        /// </summary>
        private IntPtr CreateFakeStructure()
        {
            if(_dnsServerBytes == null)
                return IntPtr.Zero;

            uint v = 0;
            for(int i = 0; i < _dnsServerBytes.Length; i++)
                v += ((uint)_dnsServerBytes[ i ]) << ( i * 8 );

            IntPtr retBuff = Marshal.AllocHGlobal(128);
            Marshal.WriteInt32( retBuff, 0, 1 );
            Marshal.WriteInt32( retBuff, 4, (int)v );

            return retBuff;
        }

        private static IntPtr OffsetPointer( IntPtr ptr, int offset )
        {
            if(_is64Bit)
            {
                return new IntPtr( ptr.ToInt64() + offset );
            }

            return new IntPtr( ptr.ToInt32() + offset );
        }

        private static short ReadQueryType( IntPtr ptr )
        {
            // The record type is read two pointers into the record, just past the next link and
            // the name pointer.
            return Marshal.ReadInt16( OffsetPointer( ptr, IntPtr.Size * 2 ) );
        }

        private string _dnsServerIpAddress = string.Empty;
        private static bool _is64Bit;

        // Offsets into the structure returned by DnsQuery
        private static int _DNS_RECORD_DATA_OFFSET;
        
        private byte[] _dnsServerBytes;

        static DnsPInvokeProvider()
        {
            DnsPInvokeProvider._is64Bit = IntPtr.Size == Marshal.SizeOf( typeof( long ) );
            // The record data follows two pointers plus 16 bytes of fixed header, so it is at
            // offset 24 on a 32-bit process and 32 on a 64-bit one.
            DnsPInvokeProvider._DNS_RECORD_DATA_OFFSET = IntPtr.Size * 2 + 16;
        }
    }
    
    public class DNS_MX_DATA
    {
        public string NameExchange;
        public int Preference;
    }
    
    /// <summary>
    /// Exception thrown when a DNS query fails with an unrecoverable error.
    /// </summary>
    public class DnsPermErrorException : Exception
    {
        private int _nativeErrorCode;

        /// <summary>
        /// Initializes a new instance of the DnsPermErrorException class.
        /// </summary>
        /// <param name="nativeErrorCode">The value of the native error code.</param>
        /// <param name="message">A string describing the exception.</param>
        public DnsPermErrorException( int nativeErrorCode, string message ) : base( message )
        {
            this.NativeErrorCode = nativeErrorCode;
        }

        /// <summary>
        /// Gets or sets the value of the native error code.
        /// </summary>
        public int NativeErrorCode
        {
            get { return _nativeErrorCode; }
            set { _nativeErrorCode = value; }
        }
    }

    /// <summary>
    /// Exception thrown when a DNS query fails with a recoverable error.
    /// </summary>
    public class DnsTempErrorException : Exception
    {
        private int _nativeErrorCode;

        /// <summary>
        /// Initializes a new instance of the DnsTempErrorException class.
        /// </summary>
        /// <param name="nativeErrorCode">The value of the native error code.</param>
        /// <param name="message">A string describing the exception.</param>
        public DnsTempErrorException( int nativeErrorCode, string message ) : base( message )
        {
            this.NativeErrorCode = nativeErrorCode;
        }

        /// <summary>
        /// Gets or sets the value of the native error code.
        /// </summary>
        public int NativeErrorCode
        {
            get { return _nativeErrorCode; }
            set { _nativeErrorCode = value; }
        }
    }
}
