// Stand-in for the card payment terminal and its STERIAPAYLib API, which can't be had here.
// Only the members PointApp calls. It does the terminal's part from its input: a request runs
// on its own thread, shows its text in display, and ends approved (32) after a short wait, or
// rejected (33) when cancelRequest() comes first. A till's real interop assembly takes its place.
namespace STERIAPAYLib
{
	using System;
	using System.Threading;

	public class SteriaPayApiClass
	{
		public event Action OnSteriaReturn;
		public event Action OnSteriaStatus;

		public int isInBankMode { get; private set; }
		public int result { get; private set; }
		public string printNormal { get; private set; }
		public string display { get; private set; }

		// tida terminalen brukar paa ein foresporsel, i millisekund
		private const int Ventetid=1500;

		private readonly object laas=new object();
		private bool avbrutt;
		private int antallKjoep;
		private int sumKjoep;

		public int startTransaction(short txtype, int amount, int cashAmt, short mode, string appVersion, int merchantId, string date)
		{
			if(amount<1)
				return 113;
			string tekst=(txtype==51 ? "Kjøp med uttak" : txtype==49 ? "Retur" : txtype==50 ? "Annullering" : "Kjøp")
				+" "+amount+(cashAmt!=0 ? " kontant "+cashAmt : "");
			return Start(tekst, delegate
			{
				if(txtype==48 || txtype==51)
				{
					antallKjoep++;
					sumKjoep+=amount;
				}
				return tekst+"\r\nGodkjent";
			});
		}

		public int startAdmin(short code)
		{
			string rapport=code==12592 ? "Avstemming" : code==12598 ? "X-rapport" : code==12599 ? "Z-rapport" : code==12601 ? "Daglig omsetning" : null;
			if(rapport==null)
				return 115;
			return Start(rapport, delegate
			{
				return rapport+"\r\nAntall kjøp: "+antallKjoep+"\r\nSum kjøp: "+sumKjoep;
			});
		}

		public int startTestCom()
		{
			return isInBankMode==1 ? 114 : 0;
		}

		public int cancelRequest()
		{
			lock(laas)
			{
				if(isInBankMode!=1)
					return 128;
				avbrutt=true;
				Monitor.PulseAll(laas);
			}
			return 0;
		}

		public int spClose()
		{
			return isInBankMode==1 ? 110 : 0;
		}

		private int Start(string tekst, Func<string> kvittering)
		{
			lock(laas)
			{
				if(isInBankMode==1)
					return 114;
				isInBankMode=1;
				avbrutt=false;
			}
			new Thread(delegate()
			{
				display=tekst;
				if(OnSteriaStatus!=null)
					OnSteriaStatus();
				lock(laas)
				{
					if(!avbrutt)
						Monitor.Wait(laas, Ventetid);
					result=avbrutt ? 33 : 32;
					printNormal=avbrutt ? tekst+"\r\nAvbrutt" : kvittering();
					isInBankMode=0;
				}
				if(OnSteriaReturn!=null)
					OnSteriaReturn();
			}).Start();
			return 0;
		}
	}
}
