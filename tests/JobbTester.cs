// Each job of PointApp, run as Main joins it: the form on its own thread, the till on TCP.
namespace SteriaApp.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;
	using Xunit;

	/// <summary>
	/// Each test starts SteriaApp on its own STA thread, acts as the till over loopback TCP through
	/// Send, and works the form through Invoke and BeginInvoke. The constructor writes the setup
	/// the app reads, and Dispose closes the form and deletes the temporary area.
	/// </summary>
	public class JobbTester : IDisposable
	{
		/// <summary>
		/// When the file is missing the app writes its default setup to this path, as
		/// StartUtanKonfigurasjonSkrivStandardOppsett checks, so this is the file the app reads.
		/// </summary>
		private static readonly string exeMappe=Path.GetDirectoryName(typeof(SteriaApp).Assembly.Location);
		private static readonly string cfgFil=Path.Combine(exeMappe, "PointApp.cfg");
		/// <summary>
		/// Each test instance gets a new random temporary folder, used as COMMAREA; the logging
		/// test expects its Logg folder inside it.
		/// </summary>
		private readonly string omraade=Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly int port;
		private SteriaApp app;
		private Thread uiTraad;

		public JobbTester()
		{
			Directory.CreateDirectory(omraade);
			// Binding to port 0 lets the system choose a free loopback port; the listener is
			// stopped at once so the app can bind that port.
			TcpListener ledig=new TcpListener(IPAddress.Loopback, 0);
			ledig.Start();
			port=((IPEndPoint)ledig.LocalEndpoint).Port;
			ledig.Stop();
			File.WriteAllText(cfgFil, "<PRINT>          :40\n<COMMAREA>       :"+omraade+"\n<TCPIPPORT>      :"+port+"\n");
		}

		[Fact]
		public void OverfBelKjoepOgKjoepMedUttak()
		{
			Start();
			// The reply is "0;" followed by the terminal's printNormal, and SteriaPayApiClass
			// builds an approved purchase of 150 as "Kjøp 150\r\nGodkjent".
			Assert.Equal("0;Kjøp 150\r\nGodkjent", Send("OverfBel;150;150"));
			Assert.False(PaaUi(() => app.Visible));
			Assert.StartsWith("0;Kjøp med uttak 150", Send("OverfBel;100;150"));
		}

		[Fact]
		public void OverfBelMedFeilSvararMedFeil()
		{
			Start();
			// A command without its second amount gets the transfer error. A zero amount reaches
			// startTransaction, which returns 113, and that is reported as code and Error2Descr
			// text.
			Assert.Equal("1;feil i overfør", Send("OverfBel;100"));
			Assert.Equal("1:113:Illegal amount", Send("OverfBel;100;0"));
		}

		[Fact]
		public async Task AdminFraKassaOgGjemAdmin()
		{
			Start();
			// Send blocks until the app closes the connection, so it runs on a task while the test
			// works the form. TopMost shows that the admin window is up, and "0" arrives only
			// after uxLukk is clicked.
			Task<string> svar=Task.Run(() => Send("Admin"));
			VentPaa(() => PaaUi(() => app.TopMost));
			Trykk("uxLukk");
			Assert.Equal("0", await svar);
			Assert.False(PaaUi(() => app.Visible));
		}

		[Fact]
		public void AvstemmingFraKassa()
		{
			Start();
			Assert.StartsWith("0;Avstemming", Send("Avstemming"));
			Assert.False(PaaUi(() => app.Visible));
		}

		[Fact]
		public void RapportknappGirGodkjentRapport()
		{
			Start();
			Trykk("uxXrapport");
			// The report runs on the terminal's own thread and ends after its 1500 ms wait, so the
			// memo is polled.
			VentPaa(() => Vindauge().Contains("Transaksjonen ble godkjent"));
		}

		[Fact]
		public void TestKommunikasjon()
		{
			Start();
			Trykk("bTestComm");
			// When idle, startTestCom returns 0, and Error2Descr(0) gives "Returned: OK".
			Assert.Contains("--- Test : 0 > Returned: OK", Vindauge());
		}

		[Fact]
		public async Task AvbrytUnderKjoep()
		{
			Start();
			Task<string> svar=Task.Run(() => Send("OverfBel;200;200"));
			// Once the memo shows the terminal's display text, the request is waiting. uxLukk then
			// cancels it, waking the wait with result 33.
			VentPaa(() => Vindauge().Contains("Kjøp 200"));
			Trykk("uxLukk");
			Assert.StartsWith("1;", await svar);
			Assert.Contains("Transaksjonen ble avvist", Vindauge());
		}

		[Fact]
		public void LoggingFraTrayMenyen()
		{
			string logg=Path.Combine(omraade, "Logg");
			Start();
			// The first click creates Logg.cfg under COMMAREA\Logg, and the second click removes
			// it.
			Meny("mnuAktiverLogg");
			VentPaa(() => File.Exists(Path.Combine(logg, "Logg.cfg")));
			Send("OverfBel;100");
			Meny("mnuAktiverLogg");
			VentPaa(() => !File.Exists(Path.Combine(logg, "Logg.cfg")));
			DateTime no=DateTime.Now;
			// The log name carries the year and a two-digit month, so March gives "_03.log".
			Assert.Contains("OverfBel;100", File.ReadAllText(Path.Combine(logg, "PointApp_"+no.Year+"_"+no.Month.ToString("d2")+".log")));
		}

		[Fact]
		public void StartUtanKonfigurasjonSkrivStandardOppsett()
		{
			File.Delete(cfgFil);
			Start();
			Assert.Equal(new[] { "<PRINT>          :40", "<COMMAREA>       :"+exeMappe, "<TCPIPPORT>      :9100" }, File.ReadAllLines(cfgFil));
		}

		[Fact]
		public async Task UkjentKommandoOgBrotneSambandStopparIkkjeProgrammet()
		{
			Start();
			Task<string> svar=Task.Run(() => Send("Hei"));
			// The app shows a message box with an empty title, which must be closed before the
			// error reply comes back.
			Svar("", "OK", () => true);
			Assert.Equal("1:ukjent kommando", await svar);
			// eit samband som vert brote utan data gir lesefeil (TcpClient.Close paa Mono sender FIN fyrst)
			TcpClient brote=new TcpClient("127.0.0.1", port);
			// With linger set to zero, closing resets the connection without sending data. The
			// next command must still be answered.
			brote.LingerState=new LingerOption(true, 0);
			brote.Client.Close();
			Assert.Equal("1;feil i overfør", Send("OverfBel;100"));
		}

		[Fact]
		public void AvsluttSpoerFoerst()
		{
			Start();
			Meny("mnuAvslutt");
			Svar("Obs!", "No", () => Boks("Obs!")==null);
			Assert.Equal("1;feil i overfør", Send("OverfBel;100"));
			Meny("mnuAvslutt");
			Svar("Obs!", "Yes", () => !uiTraad.IsAlive);
		}

		public void Dispose()
		{
			// The form is disposed on its own thread, so Application.Run returns and the UI thread
			// ends within the 10 s join.
			if(uiTraad!=null && uiTraad.IsAlive)
				app.Invoke(new Action(app.Dispose));
			Assert.True(uiTraad==null || uiTraad.Join(10000));
			Directory.Delete(omraade, true);
		}

		private void Start()
		{
			ManualResetEvent vist=new ManualResetEvent(false);
			uiTraad=new Thread(delegate()
			{
				app=new SteriaApp();
				app.Shown+=delegate { vist.Set(); };
				Application.Run(app);
			});
			// Windows Forms needs an STA thread. A missing setup file brings up "Mangler fil",
			// which is answered before the test waits for Shown.
			uiTraad.SetApartmentState(ApartmentState.STA);
			uiTraad.Start();
			if(!File.Exists(cfgFil))
				Svar("Mangler fil", "OK", () => true);
			Assert.True(vist.WaitOne(20000));
		}

		private string Send(string kommando)
		{
			using(TcpClient klient=new TcpClient("127.0.0.1", port))
			{
				NetworkStream straum=klient.GetStream();
				straum.ReadTimeout=20000;
				byte[] data=Encoding.ASCII.GetBytes(kommando);
				straum.Write(data, 0, data.Length);
				// The command has no terminator, and ReadToEnd returns only when the app closes
				// the connection. Replies are read as UTF-8 because they contain "ø".
				return new StreamReader(straum, Encoding.UTF8).ReadToEnd();
			}
		}

		private T PaaUi<T>(Func<T> f)
		{
			return (T)app.Invoke(f);
		}

		private void Trykk(string knapp)
		{
			PaaUi(delegate { ((Button)app.Controls.Find(knapp, true)[0]).PerformClick(); return 0; });
		}

		private void Meny(string namn)
		{
			MenuItem meny=(MenuItem)typeof(SteriaApp).GetField(namn, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
			// Menu items are private fields. BeginInvoke is used so that a message box opened by
			// the click does not block the test, which answers it through Svar.
			app.BeginInvoke(new MethodInvoker(meny.PerformClick));
		}

		private string Vindauge()
		{
			return PaaUi(delegate { return app.Controls.Find("memo", true)[0].Text; });
		}

		private static void VentPaa(Func<bool> vilkaar)
		{
			// This polls up to 200 times at 100 ms, about 20 s, then asserts the condition once
			// more.
			for(int i=0; i<200 && !vilkaar(); ++i)
				Thread.Sleep(100);
			Assert.True(vilkaar());
		}

		private static Form Boks(string tittel)
		{
			// Only visible forms are matched, so a box that is closing no longer counts.
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text==tittel && f.Visible);
		}

		// trykkjer knappen i meldingsboksen med denne tittelen, og ventar til ferdig
		private static void Svar(string tittel, string knapp, Func<bool> ferdig)
		{
			Form boks=null;
			VentPaa(() => (boks=Boks(tittel))!=null);
			Button b=boks.Controls.OfType<Button>().First(k => k.Text==knapp);
			boks.Invoke(new MethodInvoker(b.PerformClick));
			VentPaa(ferdig);
		}
	}
}
