/*
 * Base for signers: Sign returns signed bytes, Verify a result code.
 */
namespace PrivoRio.Signatures
{
	public abstract class Data
	{
		protected Data()
		{
		}

		public abstract byte[] Sign();

		public abstract int Verify();
	}
}
