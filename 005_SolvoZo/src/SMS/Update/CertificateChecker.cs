using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Authenticode;

namespace SolvoZo.SMS.Update
{
	public static class CertificateChecker
	{
		public static bool CertificatesMatch(string exePath)
		{
			try
			{
				byte[] bytes;
				
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolvoZo.SMS.Resources.solvozo.cer"))
				{
					bytes = new byte[stream.Length];
					stream.Read(bytes,0,bytes.Length);
				}

				//The file's Authenticode signature must hold: the file is unchanged since signing and the signature is its certificate's. Whether that certificate is trusted and current (Reason 4, 6, 8) is decided by the comparison below, as before.
				AuthenticodeDeformatter signature = new AuthenticodeDeformatter(exePath);
				int reason = signature.Reason;
				if (reason != 0 && reason != 4 && reason != 6 && reason != 8)
				{
					return false;
				}
				X509Certificate fileToCheck = new X509Certificate(signature.SigningCertificate.RawData);
				X509Certificate myCert = new X509Certificate(bytes);


				if (fileToCheck.Equals(myCert))
				{
					return true;
				}
				//When I used iutools to get the cert from the signatures executable, the subject matched but the effective and expiration dates did not.  I think this is when expiration and thumbprint were updated.
				//A renewed certificate is only accepted when it also chains to a trusted root for code signing.
				if (fileToCheck.GetEffectiveDateString() != myCert.GetEffectiveDateString() && fileToCheck.GetExpirationDateString() != myCert.GetExpirationDateString() && fileToCheck.Subject == myCert.Subject)
				{
					using (X509Certificate2 signer = new X509Certificate2(fileToCheck))
					using (X509Chain chain = new X509Chain())
					{
						chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
						return chain.Build(signer);
					}
				}

				return false;
			}
			catch(CryptographicException)
			{
				return false;
			}
			catch(System.NullReferenceException)
			{
				//Solves each of the three cases where the file is missing a cert.
				return false;
			}
		}
	}
}
