/*
 * Runs the program as a notification-area icon with no main window. Main takes a named system
 * mutex so that only one instance runs. run builds the tray context menu, wires its items to a
 * shared CardTerminalController, starts that controller and then blocks in the message loop.
 * setMenuStatus and the Show…Message methods are public and static so other code can update the
 * menu or end the process. setMenuStatus depends on run having created the static menu items
 * first.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace SolneNix
{
	class MainClass
	{
		public enum MenuStatus
		{
			Stopped,
			Running,
			Starting,
			Error
		}

		public static NotifyIcon notificationIcon;
		private static MenuItem mnuStop;
		private static MenuItem mnuStart;
		private static MenuItem mnuStatus;

		[STAThread]
		public static void Main (string[] args)
		{
			// Check that no instance is running
			bool createdNew = true;
			// run blocks inside this using block until the message loop ends, so the mutex stays
			// held for the whole life of the program; createdNew is false when another process
			// already created it.
			using (Mutex mutex = new Mutex(true, "SolneNixMaksupaate", out createdNew)) {
				if (createdNew) {
					// No other instances running
					run();
				} else {
					// Another instance is running, quit
					MessageBox.Show (@"SolneNix -maksupääteohjelma on jo käynnissä. Voit tarkistaa sen tilan Windowsin ilmoitusalueen kuvakkeesta.", "SolneNix -maksupääte", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					Application.Exit ();
					// Environment.Exit ends the process at once with exit code 1, whether or not a
					// message loop is running.
					Environment.Exit (1);
				}
			}
		}

		private static void run()
		{
			// Create the card terminal controller
			CardTerminalController controller = new CardTerminalController();

			// Assign to OS specific actions
			IOSSpecificActions osActions = new WindowsSpecificActions();

			ContextMenu mnu = new ContextMenu();

			MenuItem mnuExit = new MenuItem ("Sulje");
			mnuStop = new MenuItem ("Pysäytä maksupääte");
			mnuStart = new MenuItem ("Käynnistä maksupääte");
            
			MenuItem mnuConfReload = new MenuItem("Lue asetukset uudelleen");
			MenuItem mnuVersion = new MenuItem("SolneNix v" + Globals.CONTROLLER_VERSION);

			mnuExit.Checked = false;
			// Starting text only; setMenuStatus rewrites it, and it stays disabled as a label,
			// like the version item.
			mnuStatus = new MenuItem("Tila: Pysäytetty");

			mnuVersion.Enabled = false;
			mnuStatus.Enabled = false;

			MenuItem mnuAutostart = new MenuItem("Käynnistä automaattiseti");
			mnuAutostart.Checked = false;

			MenuItem mnuValvonta = new MenuItem("Toiminnan valvonta");
            
			MenuItem mnuHallinta = new MenuItem("Hallintatoiminnot");
			MenuItem mnuHallintaClearReceipts = new MenuItem("Tyhjennä tulostusmuisti");
			mnuHallinta.MenuItems.Add(mnuHallintaClearReceipts);

			mnu.MenuItems.Add (mnuVersion);
			mnu.MenuItems.Add (mnuStatus);
			// A MenuItem whose text is "-" is shown by WinForms as a separator line.
			mnu.MenuItems.Add ("-");

			// Only add autostart if available
			if (osActions.ApplicationAutoStartupSupported())
			{
				// The check mark reflects the operating system's autostart state at the moment the
				// menu is built.
				mnuAutostart.Checked = osActions.ApplicationAutoStartupEnabled();
				mnu.MenuItems.Add(mnuAutostart);
			}

			mnu.MenuItems.Add(mnuValvonta);
			mnu.MenuItems.Add(mnuHallinta);
			mnu.MenuItems.Add(mnuConfReload);

			mnu.MenuItems.Add ("-");
			mnu.MenuItems.Add (mnuStop);
			mnu.MenuItems.Add (mnuStart);
			mnu.MenuItems.Add ("-");
			mnu.MenuItems.Add (mnuExit);

			// Taskbar menu
			notificationIcon = new NotifyIcon()
			{
				ContextMenu = mnu,
				Text = "SolneNix maksupääte"
			};
			// The icon file is read from the executable's folder; if constructing the Icon fails,
			// run stops here, before any handler is attached or the controller is started.
			notificationIcon.Icon = new System.Drawing.Icon(Globals.GetBinaryBaseDir() + Path.DirectorySeparatorChar + "brivavik.ico");

			// Event handlers
			mnuExit.Click += delegate {
				notificationIcon.Dispose();
				controller.closeController();
				Application.Exit();
				Environment.Exit(1);
			};
			mnuStop.Click += delegate {
				controller.closeController();

				setMenuStatus(MenuStatus.Stopped);
			};
			// Only Starting is set here; Running and Error are never set in this file and must
			// come from other callers of the public setMenuStatus.
			mnuStart.Click += delegate {
				controller.startController();
				setMenuStatus(MenuStatus.Starting);
			};
			mnuValvonta.Click += delegate {
				LogViewer f = new LogViewer();
				f.Show();
			};
			// The toggle queries the operating system rather than the check mark, so a click
			// always flips the real autostart state.
			mnuAutostart.Click += delegate {
				if (osActions.ApplicationAutoStartupEnabled())
				{
					// Disable startup
					osActions.RemoveApplicationFromStartup();
					mnuAutostart.Checked = false;
				}
				else
				{
					// Enable startup
					osActions.AddApplicationToStartup();
					mnuAutostart.Checked = true;
				}
			};
			// All handlers capture the same local variable, so after this reassignment Stop, Exit
			// and the receipt-clearing item act on the new controller instance.
			mnuConfReload.Click += delegate
			{
				controller.closeController();
				controller = new CardTerminalController();
				controller.startController();
				setMenuStatus(MenuStatus.Starting);
			};
			mnuHallintaClearReceipts.Click += delegate
			{
				controller.clearTerminalReceiptBuffer();
				MessageBox.Show("Kassan tulostusjono tyhjennetty", "Tulostusjono", MessageBoxButtons.OK, MessageBoxIcon.Information);
			};

			notificationIcon.Visible = true;

			controller.startController();
			setMenuStatus(MenuStatus.Starting);

			// Application.Run with no form pumps messages until Application.Exit; the menu
			// handlers above run on this thread.
			Application.Run();
		}

		/// <summary>
		/// Stopped is the only state that shows Start and hides Stop; Running, Starting and Error
		/// all leave Stop visible. The static menu fields are null until run has built the menu.
		/// </summary>
		public static void setMenuStatus(MenuStatus status)
		{
			if(status == MenuStatus.Running)
			{
				mnuStop.Visible = true;
				mnuStart.Visible = false;
				mnuStatus.Text = "Tila: Käynnissä";
			}
			else if (status == MenuStatus.Stopped)
			{
				mnuStop.Visible = false;
				mnuStart.Visible = true;
				mnuStatus.Text = "Tila: Pysäytetty";
			}
			else if (status == MenuStatus.Starting)
			{
				mnuStop.Visible = true;
				mnuStart.Visible = false;
				mnuStatus.Text = "Tila: Käynnistyy...";
			}
			else if (status == MenuStatus.Error)
			{
				mnuStop.Visible = true;
				mnuStart.Visible = false;
				mnuStatus.Text = "Tila: Yhteysvirhe";
			}
		}

		/// <summary>
		/// Makes ShowUpgradeRequiredMessage act only once per process run.
		/// </summary>
		private static bool UpdateMessageShown = false;

		/// <summary>
		/// The flag is set before anything is shown, so later calls return even if the user
		/// declined. With a non-empty URL and autoDownload 1, a download form takes over. With a
		/// URL otherwise, a Yes/No prompt is shown; with required 0, either answer lets the program
		/// keep running. With no URL, OK ends the process.
		/// </summary>
		public static void ShowUpgradeRequiredMessage(string upgradeUrl, int required, int autoDownload, int autoInstall)
		{
			if (UpdateMessageShown)
			{
				return;
			}

			UpdateMessageShown = true;
			if(upgradeUrl != null && upgradeUrl.Length > 0 && autoDownload == 1)
			{
				UpdateDownloadForm form = new UpdateDownloadForm();
				form.StartDownload(upgradeUrl, autoInstall);
			}
			else if (upgradeUrl != null && upgradeUrl.Length > 0)
			{
				var result = MessageBox.Show ("SolneNix on päivitettävä. Lataa ja asenna uusin maksupääteohjelmiston versio." + Environment.NewLine + "Uusin versio on saatavilla osoitteesta: " + upgradeUrl + Environment.NewLine + "Haluatko ladata sen nyt?", "Päivitys vaaditaan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (result == DialogResult.No) {
					if (required == 1)
					{
						Application.Exit ();
						Environment.Exit (1);
					}
				} else if (result == DialogResult.Yes) {
					// The address is passed to the shell only when it parses as an absolute http
					// or https URI.
					if (IsWebAddress(upgradeUrl))
					{
						System.Diagnostics.Process.Start(upgradeUrl);
					}

					if (required == 1)
					{
						Application.Exit ();
						Environment.Exit (1);
					}
				}
			}
			else
			{
				var result = MessageBox.Show ("SolneNix on päivitettävä. Lataa ja asenna uusin maksupääteohjelmiston versio.", "Päivitys vaaditaan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if (result == DialogResult.OK) {
					Application.Exit ();
					Environment.Exit (1);
				}
			}
		}

		private static bool IsWebAddress(string address)
		{
			Uri uri;
			return Uri.TryCreate(address, UriKind.Absolute, out uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}

		/// <summary>
		/// This method and ShowAuthRequiredMessage both end the process with code 1 once OK is
		/// pressed.
		/// </summary>
		public static void ShowConfigRequiredMessage()
		{
			var result = MessageBox.Show ("SolneNix maksupäätteen asetuksia puuttuu. Suorita asetustyökalu ja varmista, että kaikki tiedot on syötetty.", "Puutteelliset asetukset", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			if (result == DialogResult.OK) {
				Application.Exit ();
				Environment.Exit (1);
			}
		}

		public static void ShowAuthRequiredMessage ()
		{
			var result = MessageBox.Show ("SolneNix maksupäätteen yhteysvarmennetiedosto puuttuu. Varmista, että tiedosto on määritelty asetustyökalun avulla tai kopioitu tallennuskansioon.", "Puutteelliset asetukset", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			if (result == DialogResult.OK) {
				Application.Exit ();
				Environment.Exit (1);
			}
		}

	}
}
