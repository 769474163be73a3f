// Stand-in for WSE 2.0's certificate store classes, which are not served: a small working
// replacement that hands on to the framework's X509Store in the LocalMachine location.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Framework = System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services2.Security.X509
{
	public class X509Certificate : Framework.X509Certificate2
	{
		public X509Certificate(Framework.X509Certificate2 certificate) : base(certificate)
		{
		}

		/// <summary>
		/// The private key; throws when it cannot be read. A store that keeps the key apart holds it
		/// in the machine key container named after the certificate's thumbprint.
		/// </summary>
		public AsymmetricAlgorithm Key
		{
			get
			{
				if (HasPrivateKey)
				{
					return PrivateKey;
				}
				CspParameters container = new CspParameters();
				container.KeyContainerName = Thumbprint;
				container.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
				return new RSACryptoServiceProvider(container);
			}
		}
	}

	public class X509CertificateCollection : List<X509Certificate>
	{
	}

	public class X509CertificateStore
	{
		private readonly Framework.X509Store store;

		private X509CertificateStore(Framework.X509Store store)
		{
			this.store = store;
		}

		public static X509CertificateStore LocalMachineStore(string name)
		{
			return new X509CertificateStore(new Framework.X509Store(name, Framework.StoreLocation.LocalMachine));
		}

		public bool OpenRead()
		{
			try
			{
				store.Open(Framework.OpenFlags.ReadOnly | Framework.OpenFlags.OpenExistingOnly);
				return true;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		public X509CertificateCollection FindCertificateByHash(byte[] hash)
		{
			X509CertificateCollection found = new X509CertificateCollection();
			string thumbprint = BitConverter.ToString(hash).Replace("-", "");
			foreach (Framework.X509Certificate2 certificate in store.Certificates.Find(Framework.X509FindType.FindByThumbprint, thumbprint, false))
			{
				found.Add(new X509Certificate(certificate));
			}
			return found;
		}

		public void Close()
		{
			store.Close();
		}
	}
}
