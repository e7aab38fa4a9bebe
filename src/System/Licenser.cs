using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace System
{
	/// <summary>
	/// handles licensing stuff
	/// </summary>
	internal sealed partial class SignatureVerifier
	{
		/// <summary>
		/// Public Key to verify signatures
		/// </summary>
		internal static byte[] publicKeyToken = null;

		/// <summary>
		/// licenser key material
		/// </summary>
		internal static byte[] keyMaterial =
		{
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};

		/// <summary>
		/// XOR add
		/// </summary>
		private static string XORAdd = "XOR_ADD_PLACEHOLDER";

		internal static bool verified = false;

		/// <summary>
		/// static constructor
		/// </summary>
		static SignatureVerifier()
		{
			byte[] key = System.Reflection.Assembly.GetExecutingAssembly()
				.GetName()
				.GetPublicKey();
			publicKeyToken = new byte[ key.Length - 12 ];
			Buffer.BlockCopy( key, 12, publicKeyToken, 0, publicKeyToken.Length );
		}


		/// <summary>
		/// evalutes the signature using a known set of rsa parameters
		/// </summary>
		/// <param name="data"></param>
		/// <param name="signature"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		internal static bool VerifyRsaSignature( byte[] data, byte[] signature, RSAParameters parameters )
		{
			try
			{
				using( RSACryptoServiceProvider provider = new RSACryptoServiceProvider() )
				{
					provider.ImportParameters( parameters );
					return provider.VerifyData( data, new SHA1CryptoServiceProvider(), signature );
				}
			} catch( CryptographicException )
			{
				return false;
			}
		}

		/// <summary>
		/// does an xor operation on the byte string
		/// </summary>
		/// <param name="to"></param>
		/// <param name="add"></param>
		/// <returns></returns>
		internal static byte[] ApplyXorMask( byte[] to, params byte[] add )
		{
			if( to != null && add != null && add.Length > 0 )
			{
				int o = 0;
				for( int i = 0; i < to.Length; i++ )
				{
					to[ i ] ^= add[ o ];
					if( o + 1 < add.Length )
						o++;
					else o = 0;
				}
			}
			return to;
		}

		/// <summary>
		/// decrypts the stream using the triple des algorithm and evaluates the contained signature
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="key"></param>
		/// <param name="IV"></param>
		/// <returns></returns>
		internal static byte[] DecryptAndVerify( Stream stream, byte[] key, byte[] IV )
		{
			byte[] signature = new byte[ 0 ];
			using( MemoryStream dec = new MemoryStream( 512 ) )
			{
				TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
				byte[] IV8 = new byte[ 8 ];
				Buffer.BlockCopy( IV, 0, IV8, 0, 8 );
				using( CryptoStream xs = new CryptoStream( stream, provider.CreateDecryptor( key, IV8 ), CryptoStreamMode.Read ) )
				{
					int read;
					byte[] readBuffer = new byte[ 256 ];
					while( (read = xs.Read( readBuffer, 0, readBuffer.Length )) > 0 )
						dec.Write( readBuffer, 0, read );
				}
				if( dec.Length > 0 )
				{
					dec.Position = 0L;
					using( BinaryReader reader = new BinaryReader( dec ) )
					{
						int length = reader.ReadInt32();
						if( length <= 4096 )
						{
							byte[] data = reader.ReadBytes( length );
							length = reader.ReadInt32();
							if( length < 1024 )
							{
								byte[] sign = reader.ReadBytes( length );
								RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
								rsa.ImportCspBlob( IV );
								if( rsa.VerifyData( data, new SHA1CryptoServiceProvider(), sign ) )
									signature = data;
							}
						}
					}
				}
			}

			return signature;
		}

		/// <summary>
		/// isValid is called when the license is populated and trying to evaluate the data
		/// </summary>
		internal static void ValidateAssembly( Assembly licensee, EventHandler<ProductEventArgs> isValid )
		{
			ValidateAssembly( licensee, Assembly.GetExecutingAssembly(), isValid );
		}
	}
}


namespace System
{
	/// <summary>
	/// event data carrying a product id and its state
	/// </summary>
	internal class ProductEventArgs : EventArgs
	{
		/// <summary>
		/// stores whether the product is active
		/// </summary>
		private bool _valid;

		/// <summary>
		/// product id
		/// </summary>
		private int _productid;

		/// <summary>
		/// constructor taking license's product id
		/// </summary>
		/// <param name="productId"></param>
		public ProductEventArgs( int productId )
		{
			_productid = productId;
		}

		/// <summary>
		/// is the product active
		/// </summary>
		public bool IsActive
		{
			get { return _valid; }
			set { _valid = value; }
		}

		/// <summary>
		/// license product id
		/// </summary>
		public int ProductId
		{
			get { return _productid; }
			set { _productid = value; }
		}
	}
}
