/*
 * Checks that Startup.exe, copied into a folder next to a fake Mono/bin/mono.exe and run from
 * another working directory, starts that mono in its own folder with HybridShare.exe as the
 * argument. The fake mono is a shell script that records its working directory and arguments in
 * started.txt, which the test waits for and reads back.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

[TestFixture]
public class LauncherTest
{
	[Test]
	public void TheLauncherStartsMonoWithTheProgramInItsOwnFolder()
	{
		// A launcher folder whose Mono/bin/mono.exe writes down where and how it was started
		string dir = Path.Combine(Host.Home, "Launcher");
		Directory.CreateDirectory(Path.Combine(dir, "Mono/bin"));
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Startup.exe"), Path.Combine(dir, "Startup.exe"));
		string mono = Path.Combine(dir, "Mono/bin/mono.exe");
		// The script prints the working directory, then its arguments, so the expected text is the
		// launcher folder, a space and HybridShare.exe.
		File.WriteAllText(mono, "#!/bin/sh\necho \"$PWD $@\" > started.txt\n");
		Process.Start("chmod", "+x " + mono).WaitForExit();

		ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "Startup.exe"));
		start.UseShellExecute = false;
		start.WorkingDirectory = Host.Home;
		Process launcher = Process.Start(start);
		launcher.WaitForExit();
		Assert.AreEqual(0, launcher.ExitCode);
		string started = Path.Combine(dir, "started.txt");
		// The script may write started.txt after the launcher has exited, so the test pumps until
		// the file exists and is non-empty.
		Assert.IsTrue(Host.Pump(delegate { return File.Exists(started) && File.ReadAllText(started).Length > 0; }));
		Assert.AreEqual(dir + " HybridShare.exe", File.ReadAllText(started).Trim());
	}
}
