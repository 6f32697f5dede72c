using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace TalvoNor;

internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		// One agent per user: the events are named after the user's SID, so another account
		// signed in on the same machine runs its own. Auto-reset, so each signal fires once.
		var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
		using var show = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\TalvoNor.{user}.show", out var first);
		using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\TalvoNor.{user}.quit");
		if (Array.IndexOf(args, "--quit") >= 0) { quit.Set(); return; }
		// A second start only asks the running agent to open its panel.
		if (!first) { show.Set(); return; }

		// Read before TrayApp runs, which creates the identity.
		var firstRun = !File.Exists(AppPaths.Identity);
		ApplicationConfiguration.Initialize();
		Application.Run(new TrayApp(show, quit, firstRun));
	}
}
