using System.Runtime.CompilerServices;

namespace PrivoRio.Signatures
{
	public abstract class Data
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected Data()
		{
		}

		public abstract byte[] Sign();

		public abstract int Verify();
	}
}
