// The rules that the jobs rest on: SECode's translation of the terminal's codes.
namespace SteriaApp.Tests
{
	using Xunit;

	/// <summary>
	/// These tests check SECode's static code translations on sample values, including the fallback
	/// text for codes outside its tables.
	/// </summary>
	public class SECodeTester
	{
		/// <summary>
		/// A code of -1 gives an empty string, while an unknown code such as 129 gives "Unknown
		/// errorcode".
		/// </summary>
		[Theory]
		[InlineData(0, "Returned: OK")]
		[InlineData(-1, "")]
		[InlineData(113, "Illegal amount")]
		[InlineData(128, "Cancel called when not in bank mode")]
		[InlineData(129, "Unknown errorcode")]
		public void Error2Descr(int kode, string tekst)
		{
			Assert.Equal(tekst, SECode.Error2Descr(kode));
		}

		/// <summary>
		/// An unknown result gives a message that names the function.
		/// </summary>
		[Theory]
		[InlineData(32, "Transaction approved")]
		[InlineData(33, "Transaction rejected")]
		[InlineData(48, "Incorrect use of a function (Result2Descr)")]
		public void Result2Descr(int kode, string tekst)
		{
			Assert.Equal(tekst, SECode.Result2Descr(kode));
		}

		/// <summary>
		/// The same codes 32 and 33 mean different things here than in Result2Descr.
		/// </summary>
		[Theory]
		[InlineData(32, "Approved online")]
		[InlineData(33, "Approved offline")]
		[InlineData(48, "Rejected for financial transaction, ok for administrative transaction")]
		[InlineData(0, "Incorrect use of a function (Accum2Descr)")]
		public void Accum2Descr(int kode, string tekst)
		{
			Assert.Equal(tekst, SECode.Accum2Descr(kode));
		}

		/// <summary>
		/// A receipt ending in the digits 032 yields 32, and one ending in "OK!" yields -1.
		/// </summary>
		[Theory]
		[InlineData("KVITTERING\r\n032", 32)]
		[InlineData("KVITTERING\r\nOK!", -1)]
		public void DecodePrintNormal(string kvittering, int kode)
		{
			Assert.Equal(kode, SECode.DecodePrintNormal(kvittering));
		}
	}
}
