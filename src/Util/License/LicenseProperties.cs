using System;
using System.Security.Cryptography;
using System.Text;
using EnterpriseDT.Net.Ftp;

namespace EnterpriseDT.Util.License
{
	/// <summary>A license owner and key, checked against an RSA public key.</summary>
	public class LicenseProperties
	{
		/// <summary>Modulus of the public key that verifies keys (exponent AQAB).</summary>
		private const string Modulus =
			"mAi3ZbMA1d1vKj1k8pQn7WR7REkTRyx9kse9nByi7u6DAhTeE0UoTElPeiKQKbgX3NOqhMWncAN08+4U7LnR883LK1Ww6A5jvOnj+Jp1UUTEhhIf+Dw6W/djCe5soys0a/ab7AH5zyKfoX2IZSV4+lQvLRTsicvynG7Q7mHbeY5kOMLuWG5JLdovY3AMt6XA04Fo2Q6whsMJFkYgBE4sadgVBTK8frIuxxFKuSohbph98wm80sIq8HUMoEtElPTn9fcpyszJkyGTCojvySGE8jz4UWgjwN6LtgNFlW+Q2UWlSm+V+eKWU+HL0twGRr5gtxK5W5aVEdeSi0SF7z7jkw==";

		private readonly string owner;
		private readonly string key;

		private bool accepted;

		/// <summary>Holds the owner and key to check.</summary>
		public LicenseProperties(string owner, string key)
		{
			this.owner = owner;
			this.key = key;
		}

		/// <summary>
		/// Accepts a key only if it is a base64 RSA signature (SHA-256, PKCS#1 v1.5) over
		/// owner + "\n" + product name for one of the products; otherwise throws FTPException.
		/// </summary>
		public void CheckLicense(string componentName, params EdtProduct[] products)
		{
			if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(key) && products != null)
			{
				byte[] signature = null;
				try
				{
					signature = Convert.FromBase64String(key.Trim());
				}
				catch (FormatException)
				{
				}
				if (signature != null && signature.Length > 0)
				{
					using (RSA rsa = RSA.Create())
					{
						RSAParameters parameters = new RSAParameters();
						parameters.Modulus = Convert.FromBase64String(Modulus);
						parameters.Exponent = new byte[] { 1, 0, 1 };
						rsa.ImportParameters(parameters);
						foreach (EdtProduct product in products)
						{
							byte[] data = Encoding.UTF8.GetBytes(owner + "\n" + product.ToString());
							if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
								return;
						}
					}
				}
			}
			throw new FTPException(componentName + ": no valid license key for owner '" + owner + "'");
		}

		/// <summary>Checks the key for any of the products; once accepted, it is not checked again.</summary>
		public void CheckAnyProduct(string componentName)
		{
			if (!accepted)
				CheckLicense(componentName, EdtProduct.ZalvoTroPro, EdtProduct.ZalvoTroExpress, EdtProduct.ZalvoTroCompact);
			accepted = true;
		}
	}
}
