using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;

namespace System
{
	/// <summary>
	/// reads and verifies the licence that a licensee assembly carries
	/// </summary>
	internal sealed partial class SignatureVerifier
	{
		/// <summary>
		/// reads the licensee's licence resource, verifies it with the licenser's key and raises
		/// <paramref name="isValid" /> for each product it names; refuses the caller when none is valid
		/// </summary>
		internal static void ValidateAssembly( Assembly licensee, Assembly licenser, EventHandler<ProductEventArgs> isValid )
		{
			string resource = licenser.GetName().Name + ".license";
			using( Stream stream = licensee == null ? null : licensee.GetManifestResourceStream( resource ) )
			{
				if( stream != null )
				{
					byte[] key = ApplyXorMask( (byte[])keyMaterial.Clone(), Encoding.ASCII.GetBytes( XORAdd ) );
					byte[] data = DecryptAndVerify( stream, key, publicKeyToken );
					if( data.Length > 0 )
					{
						using( BinaryReader reader = new BinaryReader( new MemoryStream( data ) ) )
						{
							int count = reader.ReadInt32();
							for( int i = 0; i < count; i++ )
							{
								ProductEventArgs product = new ProductEventArgs( reader.ReadInt32() );
								product.IsActive = true;
								isValid( licenser, product );
								verified = true;
							}
						}
					}
				}
			}
			if( !verified )
				throw new LicenseException( typeof( SignatureVerifier ), null, TalraZo.AssemblyResources.NotLicensed );
		}
	}
}
