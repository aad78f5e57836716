/*
 * Bridges a local TCP client to a payment terminal API held in the steria field, inside a Windows
 * form that usually stays hidden. A background thread accepts loopback connections, reads one
 * command per connection and runs processCommand on the UI thread through Invoke. processCommand
 * starts a purchase, opens the admin tools or starts a reconciliation. When it returns an empty
 * string, the connection stays open in tcpClient until the API's return event, moved to the UI
 * thread with BeginInvoke, sends the final "0" or "1" reply through sendToMelrefen. Settings come
 * from PointApp.cfg beside the executable, and file logging is on only while a Logg.cfg marker
 * file exists. SECode turns numeric codes into English text.
 */
namespace SteriaApp
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Windows.Forms;
	using System.Net.Sockets;
	using System.Text;
	using STERIAPAYLib;

	/// <summary>
	/// The form stays hidden or minimized between requests. Its fields are used on the UI thread,
	/// except tcpClient, which the listener thread assigns and sendToMelrefen later reads.
	/// </summary>
	public class SteriaApp : System.Windows.Forms.Form
	{
		/// <summary>
		/// Transaction type codes, passed as the first argument of steria.startTransaction.
		/// </summary>
		public static short TRANS_KJOP= 48;
		public static short TRANS_RETUR= 49;
		public static short TRANS_ANNULER= 50;
		public static short TRANS_KJOP_MED_UTTAK= 51;
		public static short TRANS_INNSKUDD= 56;
		public static short TRANS_UTTAK= 57;

		/// <summary>
		/// Mode codes for startTransaction. processCommand uses NORMAL for purchases, and the
		/// cancel button uses SIMULER.
		/// </summary>
		public static short MODUS_NORMAL= 48;
		public static short MODUS_FORESPORSEL= 49;
		public static short MODUS_SIMULER= 50;

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TextBox memo;

		private System.Windows.Forms.Button uxDaglOmsetn;
		private System.Windows.Forms.Button uxZrapport;
		private System.Windows.Forms.Button uxAvstemming;
		private System.Windows.Forms.Button uxXrapport;
		private System.Windows.Forms.Button uxAnnuller;
		private System.Windows.Forms.Button uxLukk;
		private System.Windows.Forms.Button bTestComm;
		private System.Windows.Forms.GroupBox uxBettermverktoy;
		private STERIAPAYLib.SteriaPayApiClass steria;
		private System.Windows.Forms.NotifyIcon niBankterm;
		private System.Windows.Forms.ContextMenu cmContext;
		private System.Windows.Forms.MenuItem mnuAvslutt;

		/// <summary>
		/// Used with BeginInvoke to move API callbacks onto the UI thread.
		/// </summary>
		private delegate void SteriaReturnDelegate (); 
		private bool firstActivation;
		/// <summary>
		/// These have defaults set in the constructor, are overwritten by LoadConfig and are
		/// written back by SaveConfig when the config file is missing.
		/// </summary>
		private short printerWidth;
		private int tcpipport;
		/// <summary>
		/// Base folder for the Logg subfolder. It defaults to the executable's folder.
		/// </summary>
		private string commandArea;

		/// <summary>
		/// Built by SettOpp as commandArea + "\Logg\". LoggCfg is the marker file whose existence
		/// turns logging on.
		/// </summary>
		private string LoggPath;
		private string LoggCfg;
		private FileStream LoggFil;
		/// <summary>
		/// LoggMnd is the month of the open log file, or 0 when closed. AddToLogg compares it with
		/// the current month to roll over to a new file.
		/// </summary>
		private bool LoggFilOpen;
		private int LoggMnd;

		private string configFile;

		/// <summary>
		/// When true, steria_OnSteriaReturn hides the window after handling a result, then resets
		/// the flag.
		/// </summary>
		private bool skjulVedReturn;
		private System.Windows.Forms.MenuItem mnuAktiverLogg;
		/// <summary>
		/// Set by the client's Admin command and cleared by Skjul. It decides whether the admin
		/// buttons change skjulVedReturn.
		/// </summary>
		private bool AdminFraMelrefen;

		private System.Net.Sockets.TcpListener tcpListener;
		private System.Threading.Thread listenThread;
		/// <summary>
		/// Holds the most recently accepted connection, so a result that arrives later can still be
		/// answered on it.
		/// </summary>
		private System.Net.Sockets.TcpClient tcpClient;

		/// <summary>
		/// Order matters here: SettOpp must run before LoggingAktivert, because it derives LoggCfg.
		/// It must also run before the listener is built, because it supplies tcpipport.
		/// </summary>
		public SteriaApp()
		{
			InitializeComponent();
			firstActivation=true;
			// The config file is looked up beside the executable, not in the working directory.
			string exeMappe=Path.GetDirectoryName(typeof(SteriaApp).Assembly.Location);
			configFile=Path.Combine(exeMappe, "PointApp.cfg");

			// standard oppsett, skrive til konfigurasjonsfilen om den manglar
			printerWidth=40;
			commandArea=exeMappe;
			tcpipport=9100;
			SettOpp();
			if(LoggingAktivert())
				InitLogg();

			steria=new SteriaPayApiClass();
			steria.OnSteriaReturn+=SteriaReturn;
			steria.OnSteriaStatus+=SteriaStatus;

			// Binding to loopback means only processes on the same machine can connect.
			tcpListener=new TcpListener(System.Net.IPAddress.Loopback, tcpipport);
			listenThread=new Thread(new ThreadStart(ListenForClients));
			// The thread runs in the foreground, so the process keeps running until
			// ListenForClients leaves its loop. Dispose makes that happen by stopping the
			// listener.
			listenThread.Start();
		}

		/// <summary>
		/// Logging state is held only as the marker file, so it survives restarts.
		/// </summary>
		private bool LoggingAktivert()
		{
			if(File.Exists(LoggCfg))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Returns false instead of throwing when the folder can't be created. CreateDirectory also
		/// creates any missing parent folders.
		/// </summary>
		private bool PrepareLoggPath()
		{
			try
			{
				if(!Directory.Exists(LoggPath))
				{
					Directory.CreateDirectory(LoggPath);
				}
				return true;
			}
			catch
			{}
			return false;
		}

		/// <summary>
		/// Does nothing if logging is already on. If the marker can't be created, the exception is
		/// swallowed and logging stays off.
		/// </summary>
		private void AktiverLogging()
		{
			// lag ein fil som vert lik logg.cfg...
			FileStream LoggCfgFil;
			if(!LoggingAktivert())
			{
				try
				{
					if(PrepareLoggPath())
					{
						LoggCfgFil=File.Create(LoggCfg);
						LoggCfgFil.Close();
						InitLogg();
						AddToLogg("Logging aktivert", false);
					}
				}
				catch
				{
					// manglande tilgang til mappa?
				}
			}
		}

		/// <summary>
		/// Writes the closing line before CloseLogg, because AddToLogg skips the file once
		/// LoggFilOpen is false.
		/// </summary>
		private void DeaktiverLogging()
		{
			if(LoggingAktivert())
			{
				AddToLogg("Deaktiverer logging", false);
				CloseLogg();
				try
				{
					File.Delete(LoggCfg);
				}
				catch
				{}
			}
		}

		/// <summary>
		/// One file per month, opened in Append mode so restarts add to it. For example, month 3
		/// gives "PointApp_&lt;year&gt;_03.log". On failure LoggFilOpen stays false, and AddToLogg
		/// then writes only to the memo.
		/// </summary>
		private void InitLogg()
		{
			if(!LoggFilOpen)
			{
				try
				{
					if(PrepareLoggPath())
					{
						DateTime dt=DateTime.Now;
						LoggMnd=dt.Month;
						string filnavn=LoggPath+"PointApp_"+dt.Year+"_"+LoggMnd.ToString("d2")+".log";

						LoggFil=new FileStream(filnavn, FileMode.Append, FileAccess.Write);
						LoggFilOpen=true;
					}
				}
				catch
				{}
			}
		}

		/// <summary>
		/// Resetting LoggMnd to 0 makes a later AddToLogg, after reopening, compare against a fresh
		/// month.
		/// </summary>
		private void CloseLogg()
		{
			if(LoggFilOpen)
			{
				try
				{
					LoggFil.Close();
					LoggFilOpen=false;
					LoggMnd=0;
				}
				catch
				{}
			}
		}

		/// <summary>
		/// A new StreamWriter wraps LoggFil on each call and is flushed but not closed, since
		/// closing it would also close LoggFil. The listener thread always passes VisIMemo false,
		/// because the memo control belongs to the UI thread.
		/// </summary>
		private void AddToLogg(string Msg, bool VisIMemo)
		{
			if(LoggFilOpen)
			{
				// er det maaned no oss ogsaa?
				if(DateTime.Now.Month!=LoggMnd)
				{
					CloseLogg();
					InitLogg();
				}
				try
				{
					StreamWriter sw=new StreamWriter(LoggFil);
					sw.BaseStream.Seek(0, SeekOrigin.End);
					sw.WriteLine(DateTime.Now+": "+Msg);
					sw.Flush();
				}
				catch
				{ }
			}
			if(VisIMemo)
			{
				memo.AppendText(Msg+"\r\n");
			}
		}

		/// <summary>
		/// A named mutex allows one running instance. A second start only shows a message.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// let's make sure we start only one object of the app...
			bool firstInstance ;
			// firstInstance comes back false when another process already created a mutex with
			// this name.
			System.Threading.Mutex mut = 
				new System.Threading.Mutex(true, "SteriaApp", out firstInstance);
			if (!firstInstance)
			{
				MessageBox.Show ("PointApp ser ut til å kjøre allerede");
				Application.Exit();
			}
			else
			{
				try
				{
					Application.EnableVisualStyles();
					Application.Run(new SteriaApp());
				}
				catch (Exception e)
				{
					// Any exception escaping the form, including config parse errors from the
					// constructor, ends up in this message box.
					if (e.InnerException != null)
						MessageBox.Show ("En feil har oppstått\n\n" + e.ToString() + "\n" + e.StackTrace + "\n\n" + 
							e.InnerException.ToString() + "\n" + e.StackTrace);
					else
						MessageBox.Show ("En feil har oppstått\n\n" + e.ToString() + "\n" + e.StackTrace);
				}
			}
			// mutexen maa leva heile tida programmet koeyrer
			GC.KeepAlive(mut);
		}

		protected override void
			Dispose (bool disposing)
		{
			// Stopping the listener makes the blocked AcceptTcpClient throw, so the listener
			// thread's outer catch ends its loop.
			tcpListener.Stop();
			if(disposing)
			{
				steria.spClose();
				// Mono held ikkje ikonet i components, so det maa fjernast her
				niBankterm.Dispose();
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Asks for confirmation unless Windows is shutting down, with different wording when the
		/// window is minimized. Answering No cancels the close, and the log stays open.
		/// </summary>
		private void
			SteriaApp_Closing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// are we really sure?!
			DialogResult Valg;
			if(e.CloseReason!=CloseReason.WindowsShutDown)
			{
				if(WindowState==FormWindowState.Minimized)
					Valg=MessageBox.Show(this, "Sikker på at du vil avslutte kommunikasjonen med betalingsterminalen?\n"+
						"Dette vil i så fall føre til at du ikkje kan bruke betalingsterminal i Melrefen.\n"+
						"\nLikevel avslutte?", 
						"Obs!",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning);
				else
					Valg=MessageBox.Show(this, "Du er nå i ferd med å stenge av kommunikasjonen med betalingsterminalen.\n"+
						"For å beholde kommunikasjonen, men gå tilbake uten å gjøre noe, kan du bruke\n"+
                        "'Gjem admin'-knappen.\n"+
						"\nVil du stenge av?",
						"Obs!",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning);

				if(Valg==DialogResult.No)
				{
					e.Cancel=true;
					return;
				}
			}
			AddToLogg("--- PointApp avslutter", false);
			CloseLogg();
		}

		/// <summary>
		/// Builds the layout and wires events. The tray icon carries the context menu with the
		/// logging toggle and exit.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SteriaApp));
			this.memo = new System.Windows.Forms.TextBox();
			this.uxDaglOmsetn = new System.Windows.Forms.Button();
			this.uxZrapport = new System.Windows.Forms.Button();
			this.uxAvstemming = new System.Windows.Forms.Button();
			this.uxXrapport = new System.Windows.Forms.Button();
			this.uxAnnuller = new System.Windows.Forms.Button();
			this.uxLukk = new System.Windows.Forms.Button();
			this.bTestComm = new System.Windows.Forms.Button();
			this.uxBettermverktoy = new System.Windows.Forms.GroupBox();
			this.niBankterm = new System.Windows.Forms.NotifyIcon(this.components);
			this.cmContext = new System.Windows.Forms.ContextMenu();
			this.mnuAktiverLogg = new System.Windows.Forms.MenuItem();
			this.mnuAvslutt = new System.Windows.Forms.MenuItem();
			this.uxBettermverktoy.SuspendLayout();
			this.SuspendLayout();
			// 
			// memo
			// 
			this.memo.ForeColor = System.Drawing.SystemColors.WindowText;
			this.memo.HideSelection = false;
			this.memo.Location = new System.Drawing.Point(8, 8);
			this.memo.Multiline = true;
			this.memo.Name = "memo";
			this.memo.ReadOnly = true;
			this.memo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.memo.Size = new System.Drawing.Size(240, 192);
			this.memo.TabIndex = 1;
			this.memo.TabStop = false;
			// 
			// uxDaglOmsetn
			// 
			this.uxDaglOmsetn.Location = new System.Drawing.Point(128, 16);
			this.uxDaglOmsetn.Name = "uxDaglOmsetn";
			this.uxDaglOmsetn.Size = new System.Drawing.Size(104, 32);
			this.uxDaglOmsetn.TabIndex = 3;
			this.uxDaglOmsetn.Text = "Daglig omsetning";
			this.uxDaglOmsetn.Click += new System.EventHandler(this.uxDaglOmsetn_Click);
			// 
			// uxZrapport
			// 
			this.uxZrapport.Location = new System.Drawing.Point(128, 48);
			this.uxZrapport.Name = "uxZrapport";
			this.uxZrapport.Size = new System.Drawing.Size(104, 32);
			this.uxZrapport.TabIndex = 5;
			this.uxZrapport.Text = "Z-rapport";
			this.uxZrapport.Click += new System.EventHandler(this.uxZrapport_Click);
			// 
			// uxAvstemming
			// 
			this.uxAvstemming.Location = new System.Drawing.Point(8, 16);
			this.uxAvstemming.Name = "uxAvstemming";
			this.uxAvstemming.Size = new System.Drawing.Size(104, 32);
			this.uxAvstemming.TabIndex = 2;
			this.uxAvstemming.Text = "Avstemming";
			this.uxAvstemming.Click += new System.EventHandler(this.uxAvstemming_Click);
			// 
			// uxXrapport
			// 
			this.uxXrapport.Location = new System.Drawing.Point(8, 48);
			this.uxXrapport.Name = "uxXrapport";
			this.uxXrapport.Size = new System.Drawing.Size(104, 32);
			this.uxXrapport.TabIndex = 4;
			this.uxXrapport.Text = "X-rapport";
			this.uxXrapport.Click += new System.EventHandler(this.uxXrapport_Click);
			// 
			// uxAnnuller
			// 
			this.uxAnnuller.Enabled = false;
			this.uxAnnuller.Location = new System.Drawing.Point(8, 80);
			this.uxAnnuller.Name = "uxAnnuller";
			this.uxAnnuller.Size = new System.Drawing.Size(104, 32);
			this.uxAnnuller.TabIndex = 6;
			this.uxAnnuller.Text = "Annuller siste";
			this.uxAnnuller.Click += new System.EventHandler(this.uxAnnuller_Click);
			// 
			// uxLukk
			// 
			this.uxLukk.Location = new System.Drawing.Point(72, 208);
			this.uxLukk.Name = "uxLukk";
			this.uxLukk.Size = new System.Drawing.Size(120, 24);
			this.uxLukk.TabIndex = 1;
			this.uxLukk.Text = "&Gjem admin";
			this.uxLukk.Click += new System.EventHandler(this.uxLukk_Click);
			// 
			// bTestComm
			// 
			this.bTestComm.Location = new System.Drawing.Point(128, 80);
			this.bTestComm.Name = "bTestComm";
			this.bTestComm.Size = new System.Drawing.Size(104, 32);
			this.bTestComm.TabIndex = 7;
			this.bTestComm.Text = "Test kommunikasjon";
			this.bTestComm.Click += new System.EventHandler(this.bTestComm_Click);
			// 
			// uxBettermverktoy
			// 
			this.uxBettermverktoy.Controls.Add(this.uxAnnuller);
			this.uxBettermverktoy.Controls.Add(this.uxXrapport);
			this.uxBettermverktoy.Controls.Add(this.uxAvstemming);
			this.uxBettermverktoy.Controls.Add(this.uxDaglOmsetn);
			this.uxBettermverktoy.Controls.Add(this.uxZrapport);
			this.uxBettermverktoy.Controls.Add(this.bTestComm);
			this.uxBettermverktoy.Location = new System.Drawing.Point(8, 240);
			this.uxBettermverktoy.Name = "uxBettermverktoy";
			this.uxBettermverktoy.Size = new System.Drawing.Size(240, 120);
			this.uxBettermverktoy.TabIndex = 10;
			this.uxBettermverktoy.TabStop = false;
			this.uxBettermverktoy.Text = "Betalingsterminalverktøy";
			// 
			// niBankterm
			// 
			this.niBankterm.ContextMenu = this.cmContext;
			this.niBankterm.Icon = ((System.Drawing.Icon)(resources.GetObject("niBankterm.Icon")));
			this.niBankterm.Text = "Bankterminal";
			this.niBankterm.Visible = true;
			// 
			// cmContext
			// 
			this.cmContext.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuAktiverLogg,
																					  this.mnuAvslutt});
			this.cmContext.Popup += new System.EventHandler(this.cmContext_Popup);
			// 
			// mnuAktiverLogg
			// 
			this.mnuAktiverLogg.Index = 0;
			this.mnuAktiverLogg.Text = "Aktiver logging";
			this.mnuAktiverLogg.Click += new System.EventHandler(this.mnuAktiverLogg_Click);
			// 
			// mnuAvslutt
			// 
			this.mnuAvslutt.Index = 1;
			this.mnuAvslutt.Text = "Avslutt";
			this.mnuAvslutt.Click += new System.EventHandler(this.mnuAvslutt_Click);
			// 
			// SteriaApp
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(256, 365);
			this.Controls.Add(this.uxLukk);
			this.Controls.Add(this.memo);
			this.Controls.Add(this.uxBettermverktoy);
			this.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SteriaApp";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PointApp 1.2.5";
			this.Activated += new System.EventHandler(this.SteriaApp_Activated);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SteriaApp_Closing);
			this.Load += new System.EventHandler(this.SteriaApp_Load);
			this.uxBettermverktoy.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Hides the tools before the call. On a nonzero return code the UI is restored here. On
		/// zero the restore is left to steria_OnSteriaReturn.
		/// </summary>
		private void Admin(short code)
		{
			SetInteractiveState(false);

			int retcode=steria.startAdmin(code);
			if (retcode!=0 )
			{
				memo.AppendText("Feil fra steria.startAdmin: \r\n"+retcode+" : "+SECode.Error2Descr(retcode)+"\r\n\r\n");
				SetInteractiveState(true);
			}
		}

		/// <summary>
		/// Only reconciliation sets skjulVedReturn when the admin view was opened by the client, so
		/// the window hides afterwards. The report buttons keep it visible.
		/// </summary>
		private void uxAvstemming_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Manuell avstemming", false);
			if(AdminFraMelrefen)
				skjulVedReturn=true;
			Admin((short)SECode.AdmCode.Avstemming);
		}

		private void uxXrapport_Click(object sender, System.EventArgs e)
		{
			AddToLogg("X-Rapport", false);
			if(AdminFraMelrefen)
				skjulVedReturn=false;
			Admin(12598);
		}

		private void uxZrapport_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Z-Rapport", false);
			if(AdminFraMelrefen)
				skjulVedReturn=false;
			Admin(12599);
		}

		private void uxDaglOmsetn_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Daglig omsetning", false);
			if(AdminFraMelrefen)
				skjulVedReturn=false;
			Admin(12601);
		}

		private void uxAnnuller_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Annuller transaksjon", false);
			steria.startTransaction(
				/* txtype */ TRANS_ANNULER,
				/* Amount */ 100,
				/* CashAmt */ 0,
				/* mode */ MODUS_SIMULER,
				/* appVersion */ "SYS",
				/* MerchantId */ 0,
				/* Date (yymmdd) */ "000000");
		}

		/// <summary>
		/// The return code is decoded with Error2Descr and shown in both the log and the memo.
		/// </summary>
		private void bTestComm_Click(object sender, System.EventArgs e)
		{
			int rc=steria.startTestCom();
			AddToLogg("--- Test : "+rc+" > "+SECode.Error2Descr(rc), true);
		}

		private void uxLukk_Click(object sender, System.EventArgs e)
		{
			if(steria.isInBankMode==1)
			{
				// cancel the action
				memo.AppendText("Ber betalingsterminalen om å avbryte\r\n");
				steria.cancelRequest();
				uxLukk.Enabled=false;
			}
			else
			{
				if(uxLukk.Text=="&Gjem admin")
				{
					sendToMelrefen("0", "");
					Skjul();
				}
			}
		}

		private void mnuAvslutt_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void mnuAktiverLogg_Click(object sender, System.EventArgs e)
		{
			if(LoggingAktivert())
				DeaktiverLogging();
			else
				AktiverLogging();
		}

		/// <summary>
		/// The label is refreshed from the marker file each time the menu opens.
		/// </summary>
		private void cmContext_Popup(object sender, System.EventArgs e)
		{
			if(LoggingAktivert())
				mnuAktiverLogg.Text = "Stopp logging";
			else
				mnuAktiverLogg.Text = "Start logging";
		}

		/// <summary>
		/// Called on the API's thread. BeginInvoke queues the handler on the UI thread without
		/// blocking the callback.
		/// </summary>
		private void SteriaReturn()
		{
			// denne funksjonen vert kalt fraa steria via delegaten under...
			this.BeginInvoke(new SteriaReturnDelegate (steria_OnSteriaReturn));
		}

		private void SteriaStatus()
		{
			// denne funksjonen vert kalt fraa steria via delegaten under...
			this.BeginInvoke(new SteriaReturnDelegate (steria_OnSteriaStatus));
		}

		/// <summary>
		/// A result of 32 replies "0", while 33 or any other value replies "1". Each reply carries
		/// printNormal. The UI is then restored, and the window hides if skjulVedReturn was set.
		/// </summary>
		private void steria_OnSteriaReturn()
		{
			string PrinterText=steria.printNormal;
			
			if(steria.result==33)
			{
				AddToLogg("Transaksjonen ble avvist - "+PrinterText, true);
				sendToMelrefen("1", PrinterText);
			}
			else if(steria.result==32)
			{
				AddToLogg("Transaksjonen ble godkjent", true);
				sendToMelrefen("0", PrinterText);
			}
			else
			{
				AddToLogg("OnSteriaReturn: Ukjent resultat: "+steria.result, true);
				sendToMelrefen("1", PrinterText);
			}
	
			SetInteractiveState(true);
			uxLukk.Enabled=true;
			if(skjulVedReturn)
			{
				skjulVedReturn=false;
				Skjul();
			}
		}

		private void steria_OnSteriaStatus()
		{
			memo.AppendText(steria.display+"\r\n");
		}


		/// <summary>
		/// Handles one connection at a time: accept, a single Read of up to 4096 bytes, then
		/// processCommand on the UI thread through a blocking Invoke. A non-empty reply is written
		/// and the connection closed. An empty reply leaves it open in tcpClient for
		/// sendToMelrefen.
		/// </summary>
		private void ListenForClients()
		{
			this.tcpListener.Start();

			while (true)
			{ 
				try
				{
					//blocks until a client has connected to the server
					tcpClient = this.tcpListener.AcceptTcpClient();

					NetworkStream clientStream = tcpClient.GetStream();

					byte[] message = new byte[4096];
					for(int i=0; i<4096; ++i)
						message[i]=0;

					int bytesRead = 0;
				   
					try
					{
						//blocks until a client sends a message
						bytesRead = clientStream.Read(message, 0, 4096);
					}
					catch (System.Exception e)
					{
						//a socket error has occured
						AddToLogg("En socket error har oppstått", false);						
						AddToLogg(e.Message, false);
						tcpClient.Close();
						continue;
					}

					// Requests are decoded as ASCII, while replies are encoded as UTF-8.
					ASCIIEncoding encoder = new ASCIIEncoding();
					UTF8Encoding encoding = new System.Text.UTF8Encoding();
                    // kommandoen styrer vindauget, so den maa koeyrast paa traaden til vindauget
                    string strResponse = (string)this.Invoke(new Func<string, string>(this.processCommand),
                        encoder.GetString(message, 0, bytesRead));
                    if(strResponse != "")
                    {
                        clientStream.Write
                            (encoding.GetBytes(strResponse), 0, encoding.GetByteCount(strResponse));
                        tcpClient.Close();
                    }
                }
				catch (System.Exception e)
				{
					AddToLogg("Prosessen avbrytes", false);						
					AddToLogg(e.Message, false);
					break;
				}
			}
		}

		/// <summary>
		/// When the file is missing, it is written with the defaults: width 40, the executable
		/// folder and port 9100. LoggPath is derived afterwards so that a COMMAREA from the file
		/// takes effect.
		/// </summary>
		private void SettOpp()
		{
			if(File.Exists(configFile))
			{
				LoadConfig();
			}
			else
			{
				MessageBox.Show(this, "Konfigurasjonsfilen \""+configFile+"\" mangler. Den blir nå laget med standard oppsett.",
					"Mangler fil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				SaveConfig();
			}
			LoggPath=commandArea+@"\Logg\";
			LoggCfg=LoggPath+"Logg.cfg";
		}

		/// <summary>
		/// FileMode.Create truncates any existing file. Each line is a tag, padding, ':' and the
		/// value, which is the layout LoadConfig reads.
		/// </summary>
		private void SaveConfig()
		{
			FileStream fs=new FileStream(configFile, FileMode.Create, FileAccess.Write);
			StreamWriter sw=new StreamWriter(fs);
			sw.BaseStream.Seek(0, SeekOrigin.Begin);

			sw.WriteLine("<PRINT>          :{0}", printerWidth);
			sw.WriteLine("<COMMAREA>       :{0}", commandArea);
			sw.WriteLine("<TCPIPPORT>      :{0}", tcpipport);
			
			sw.Flush();
			fs.Close();
		}

		/// <summary>
		/// The value is everything after the first colon, so "&lt;COMMAREA&gt;       :C:\Data"
		/// yields "C:\Data" with its drive colon intact. Unknown tags are ignored. A non-numeric
		/// PRINT or TCPIPPORT value makes Parse throw out of the constructor.
		/// </summary>
		private void LoadConfig()
		{
			FileStream fs=new FileStream(configFile, FileMode.Open, FileAccess.Read);
			StreamReader sr=new StreamReader(fs);
			sr.BaseStream.Seek(0, SeekOrigin.Begin);

			string Tmp="";
			string LesVerdi="";
			while((Tmp=sr.ReadLine())!=null)
			{
				LesVerdi=Tmp.Substring(Tmp.IndexOf(":")+1);


				if(Tmp.StartsWith("<PRINT>"))
					printerWidth=short.Parse(LesVerdi);
				else if(Tmp.StartsWith("<COMMAREA>"))
					commandArea=LesVerdi;
				else if(Tmp.StartsWith("<TCPIPPORT>"))
					tcpipport=int.Parse(LesVerdi);
			}
			fs.Close();
		}

		/// <summary>
		/// TopMost keeps the window above the client application's window.
		/// </summary>
		private void Presenter()
		{
			this.Show();
			WindowState=FormWindowState.Normal;
			TopMost=true;
			// fokusert vindauge...
			this.BringToFront();
		}

		/// <summary>
		/// Clearing AdminFraMelrefen stops later manual admin actions from changing skjulVedReturn.
		/// </summary>
		private void Skjul()
		{
			this.Hide();
			TopMost=false;
			WindowState=FormWindowState.Minimized;
			AdminFraMelrefen=false;
		}

		
		/// <summary>
		/// Runs on the UI thread and takes ';'-separated fields. An empty return value means the
		/// reply will come later through sendToMelrefen on the open connection. Non-empty values
		/// are immediate error replies.
		/// </summary>
		private string processCommand(string line)
		{
            string sRetVal="";
			string[] segments = line.Split(";".ToCharArray());

			Presenter();

			if(segments[0].Trim() == "OverfBel") 
			{
				// Example: "OverfBel;15000;20000" gives VareKjoep 15000 and Total 20000, which
				// starts TRANS_KJOP_MED_UTTAK with amount 20000 and cash 15000.
				// "OverfBel;20000;20000" starts TRANS_KJOP with 20000. A non-numeric field makes
				// int.Parse throw back through Invoke into ListenForClients.
				if(segments.Length != 3) 
				{
					AddToLogg("Feil i kommando fra Melrefen: "+line, false);
					memo.AppendText("Feil i overførkommando\r\n");
					sRetVal = "1;feil i overfør";
				}
				else
				{
					int VareKjoep=int.Parse(segments[1]);
					int Total=int.Parse(segments[2]);

					int iResult=0;

					skjulVedReturn=true;
					SetInteractiveState(false);

                    string sMemoLog = "Transaksjon fra Melrefen. Totalt: "
                        + Total.ToString() 
                        + "  VareKjøp: " + VareKjoep.ToString();
					AddToLogg(sMemoLog, false);

					// if vareKjøp==total
					if(Total<=VareKjoep)
					{
                        // txtype, amount, cashAmt, mode, appVersion, merchindex, date (yymmdd)
                        iResult = steria.startTransaction(TRANS_KJOP, Total, 0, MODUS_NORMAL, "SYS", 0, "000000"); 
					}
					else
					{
                        // txtype, amount, cashAmt, mode, appVersion, merchindex, date (yymmdd)
                        iResult = steria.startTransaction(TRANS_KJOP_MED_UTTAK, Total, VareKjoep, MODUS_NORMAL, "SYS", 0, "000000"); 
					}

					// Codes 0 and 114 both leave the transaction pending, with no immediate reply.
					// Any other code is answered at once as "1:code:text", with colons, and the UI
					// is restored.
					if(iResult!=0 && iResult!=114)
					{
						// feilmeldt med kode
						AddToLogg(iResult+":"+SECode.Error2Descr(iResult), true);
						SetInteractiveState(true);
						skjulVedReturn=false;
						// --- til melrefen må me også gjere:
						sRetVal = "1:" + iResult + ":" + SECode.Error2Descr(iResult);
					}
				}
			} 
            else if (segments[0].Trim() == "Admin") 
			{
				AddToLogg("Starter admin fra Melrefen", false);
				AdminFraMelrefen=true;
				memo.Clear();
				uxBettermverktoy.Visible=true;
				Presenter();
			}
            else if ((segments[0].Trim() == "Avstemming"))
			{
				AddToLogg("Starter avstemming fra Melrefen", false);
				SetInteractiveState(false);
				skjulVedReturn=true;
				this.Admin((short)SECode.AdmCode.Avstemming);
			}
			else
			{
                // The message box blocks the UI thread, so the listener thread waits inside Invoke
                // until it is dismissed.
                AddToLogg("Ukjent kommandor fra Melrefen: "+line, false);
                MessageBox.Show("Unknown command in command file!");
                sRetVal = "1:ukjent kommando";
			}
            return sRetVal;
        }


		/// <summary>
		/// false marks the busy state: memo cleared, tools hidden, and the close button relabelled
		/// as cancel. uxLukk_Click tests this exact "&amp;Gjem admin" label, so the two must match.
		/// </summary>
		private void SetInteractiveState(bool state)
		{
			if(state==false)
			{
				memo.Clear();
				uxBettermverktoy.Visible=false;
				uxLukk.Text="&Avbryt";
			}
			else
			{
				uxBettermverktoy.Visible=true;
				uxLukk.Text="&Gjem admin";
			}
		}

		/// <summary>
		/// Builds "Result;PrinterText", or just Result when the text is empty, for example
		/// "0;&lt;receipt text&gt;". It then closes the connection, so each connection gets one
		/// such reply. It does nothing when no client is connected.
		/// </summary>
		private void sendToMelrefen(string Result, string PrinterText)
		{
			if(tcpClient!=null)
			{
				if(tcpClient.Connected)
				{
					NetworkStream clientStream = tcpClient.GetStream();

					UTF8Encoding encoding = new System.Text.UTF8Encoding();
					string strResponse = Result;
					if(PrinterText!="")
					{
						strResponse=strResponse+";"+PrinterText;
					}
					if(clientStream.CanWrite)
					{
						clientStream.Write(encoding.GetBytes(strResponse), 0, encoding.GetByteCount(strResponse));
					}
                    tcpClient.Close();
				}
			}
		}
 
		private void SteriaApp_Activated(object sender, System.EventArgs e)
		{
			if (firstActivation)
			{
				// Change something so it'll only be on the first time...
				firstActivation=false;
			}
		}

		/// <summary>
		/// Hiding the tray icon first stops it from lingering in the notification area after exit.
		/// </summary>
		private void Exit()
		{
			niBankterm.Visible=false;
			Application.Exit();
		}

		private void SteriaApp_Load(object sender, System.EventArgs e)
		{
		}
	}

	/// <summary>
	/// Static helpers that turn terminal codes into English descriptions.
	/// </summary>
	public class SECode
	{
		public enum AdmCode
		{
			Avstemming = 12592
		}

        /// <summary>
        /// Indexed by error code modulo 100, as Error2Descr computes it.
        /// </summary>
        static string[] ect = {
                                "Com port not found",                                   //     0
                                "Error during open of com port",                        //     1
                                "Error during setup of com port",                       //     2
                                "Error during setting up config parameters",            //     3
                                "Error during setting config parameters",               //     4
                                "Error during setting event mask to be monitored by communication device",      //     5
                                "Startup of communication thread failed",               //     6
                                "Com port not initialized",                             //     7
                                "Illegal application version (must be 6 characters)",   //     8
                                "Com port initialized before",                          //     9
                                "Close called when in bank mode",                       //    10
                                "Illegal transaction type",                             //    11
                                "Illegal mode value",                                   //    12
                                "Illegal amount",                                       //    13
                                "Trying to start new transaction in bank mode",         //    14
                                "Illegal administration code",                          //    15
                                "Cancel called before for this transaction",            //    16
                                "No response received on previous request",             //    17
                                "Illegal com port",                                     //    18
                                "Protocol is not running",                              //    19
                                "Error during sending of data",                         //    20
                                "Error during receiving of data",                       //    21
                                "Error during reading of data",                         //    22
                                "Communication with payment terminal is lost",          //    23
                                "Timeout waiting for ACK from payment terminal",        //    24
                                "NACK received from terminal, maximum number of retries reached",      //    25
                                "General error",                                        //    26
                                "Communication error(f.ex. parity error, framing error, etc.)",        //    27
                                "Cancel called when not in bank mode"                   //    28
                          };

		/// <summary>
		/// 0 gives the OK text and negative values give an empty string. Otherwise the last two
		/// digits select the entry. For example, 2024 gives 24, "Timeout waiting for ACK from
		/// payment terminal", while 150 gives 50, "Unknown errorcode".
		/// </summary>
		public static string Error2Descr(int val)
		{
			string ret;
			if(val==0)
				return "Returned: OK";
			if(val<0)
				return "";
			int mod=val%100;
			if(mod<0 || mod>28)
				ret="Unknown errorcode";
			else
				ret=ect[mod];
			return ret;
		}

		/// <summary>
		/// Uses the same 32 and 33 result values that steria_OnSteriaReturn tests.
		/// </summary>
		public static string Result2Descr(int val)
		{
			if(val==32)
				return "Transaction approved";

			if(val==33)
				return "Transaction rejected";
			
			return "Incorrect use of a function (Result2Descr)";
		}

		public static string Accum2Descr(int val)
		{
			if(val==32)
				return "Approved online";

			if(val==33)
				return "Approved offline";

			if(val==48)
				return "Rejected for financial transaction, ok for administrative transaction";

			return "Incorrect use of a function (Accum2Descr)";
		}

		// DecodePrintNormal:
		// Retrieve and decode the returncode for merchant's printer output

		public static int DecodePrintNormal(string printNormal)
		{
			// The last three characters are the converted return code,
            // same as SteriaApi. The last of these three is returncode from
			// communication with the host, the two others are host dependent
			string st= printNormal.Substring(printNormal.Length-3, 3);
			// Stays -1 when the last three characters are not an integer. For example, a text
			// ending in "007" gives 7, and one ending in "0A7" gives -1.
			int rc= -1;
			try 
			{
				rc = int.Parse(st);
			}
			catch (Exception)
			{
			}
			return rc;
		}
	}
}
