/*
 * Checks the PC info list and the tools page. Programs that the tools start are replaced by
 * scripts placed first on PATH, which record their arguments. The ARP lookup reads a table file
 * named by ARP_TABLE through programs in a stubs folder. Wake-on-LAN and the port scan are checked
 * against sockets on loopback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace FirstInfoView.Tests;

public class ToolsTests
{
	/// <summary>Puts a program of that name first on PATH that writes its arguments to a file.</summary>
	private static string FakeProgram(string name)
	{
		// Each call makes a new folder, so a second call for the same name puts a new script ahead
		// of the earlier one on PATH. The returned path is the file where that script writes its
		// arguments.
		string dir = Path.Combine(Path.GetTempPath(), "fiv-fake-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		string record = Path.Combine(dir, name + ".args");
		string script = Path.Combine(dir, name);
		// The script is a /bin/sh script made executable with chmod, and it writes its arguments
		// separated by spaces.
		File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" > '{record}'\n");
		Process.Start("chmod", $"+x \"{script}\"").WaitForExit();
		Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		return record;
	}

	private static string Recorded(string record)
	{
		// Waits up to 50 pumps of 100 ms, five seconds in all, for the started program to write
		// the file. ReadAllText throws if the file never appears.
		for (int i = 0; i < 50 && !File.Exists(record); i++)
			Ui.Pump(100);
		return File.ReadAllText(record).Trim();
	}

	private static string StubsDir()
	{
		var dir = new DirectoryInfo(Ui.BaseDir);
		// Walks up from the base directory to the first folder holding stubs. If none exists,
		// Parent turns null at the root and the loop throws.
		while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
			dir = dir.Parent;
		return Path.Combine(dir.FullName, "stubs");
	}

	private static Form1 OpenTools()
	{
		var form = Ui.OpenMain();
		Ui.Find<Button>(form, "tabToolsButton").PerformClick();
		return form;
	}

	[Fact]
	public void PC_info_lists_this_computer_and_copies_the_selected_line()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var list = Ui.Find<ListBox>(form, "listBox1");
			var lines = list.Items.Cast<string>().ToList();
			Assert.Contains("Computer name: " + Environment.MachineName, lines);
			Assert.Contains("User: " + Environment.UserName, lines);
			Assert.Contains(lines, l => l.StartsWith("OS: "));
			// Uptime is written as days.hours:minutes:seconds, e.g. 3.04:05:06.
			Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Uptime: \d+\.\d\d:\d\d:\d\d$"));
			Assert.Contains(lines, l => l.Contains(" IPv4 ") && l.Contains(" MAC "));

			// Index 1 is expected to be the User line, which the copy item puts on the clipboard.
			list.SelectedIndex = 1;
			list.ContextMenuStrip.Items["kopiërenToolStripMenuItem"].PerformClick();
			Assert.Equal("User: " + Environment.UserName, Clipboard.GetText());
		});
	}

	[Fact]
	public void Wake_on_LAN_formats_and_keeps_the_MAC_sends_the_magic_packet_and_refuses_a_bad_MAC()
	{
		Ui.Run(() =>
		{
			var form = OpenTools();
			var mac = Ui.Find<TextBox>(form, "wolMacTextBox");
			// Moving focus away reformats the MAC in upper case with colons and stores it in the
			// config.
			mac.Text = "aa-bb-cc-dd-ee-0f";
			mac.Focus();
			Ui.Find<TextBox>(form, "urlTextBox").Focus();
			Ui.Pump();
			Assert.Equal("AA:BB:CC:DD:EE:0F", mac.Text);
			Assert.Contains("\"WolMacAddress\": \"AA:BB:CC:DD:EE:0F\"", File.ReadAllText(AppPaths.ConfigPath));

			Ui.Find<TextBox>(form, "wolBroadcastTextBox").Text = "127.0.0.1";
			using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
			Assert.Contains("Magic packet sent!", Ui.ReadDialogs(() => Ui.Find<Button>(form, "wolButton").PerformClick()));
			IPEndPoint from = null;
			byte[] packet = listener.Receive(ref from);
			// A magic packet is six 0xFF bytes followed by the MAC 16 times, so 6 + 16 × 6 = 102
			// bytes. The last copy starts at byte 96 and must equal the first copy at byte 6.
			Assert.Equal(102, packet.Length);
			Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F }, packet.Take(12));
			Assert.Equal(packet.Skip(6).Take(6), packet.Skip(96));

			// Six hex digits are too short, and z is not a hex digit, so both inputs end in an
			// error box.
			mac.Text = "aabbcc";
			Assert.Contains("Error during WOL: Invalid MAC address", Ui.ReadDialogs(() => Ui.Find<Button>(form, "wolButton").PerformClick()));
			mac.Text = "zzbbccddeeff";
			Assert.Contains("Error during WOL: ", Ui.ReadDialogs(() => Ui.Find<Button>(form, "wolButton").PerformClick()));
		});
	}

	[Fact]
	public void Broadcast_address_sets_every_host_bit()
	{
		var broadcast = typeof(Form1).GetMethod("GetBroadcastAddress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
		Assert.Equal(IPAddress.Parse("192.168.1.255"), broadcast.Invoke(null, new object[] { IPAddress.Parse("192.168.1.10"), IPAddress.Parse("255.255.255.0") }));
		Assert.Equal(IPAddress.Parse("10.1.255.255"), broadcast.Invoke(null, new object[] { IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0") }));
	}

	[Fact]
	public void UP_check_finds_the_MAC_through_arp_and_pings_it()
	{
		Ui.Run(() =>
		{
			string table = Path.GetTempFileName();
			File.WriteAllText(table, "IP address       HW type     Flags       HW address            Mask     Device\n" +
				"127.0.0.1        0x1         0x2         aa:bb:cc:dd:ee:ff     *        lo\n");
			Environment.SetEnvironmentVariable("ARP_TABLE", table);
			Environment.SetEnvironmentVariable("PATH", StubsDir() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			var form = OpenTools();
			var mac = Ui.Find<TextBox>(form, "wolMacTextBox");
			var status = Ui.Find<Label>(form, "upStatusLabel");
			var up = Ui.Find<Button>(form, "upCheckButton");
			string Check(string text)
			{
				mac.Text = text;
				// The label is reset to --- and polled for up to five seconds until the check
				// writes its result.
				status.Text = "---";
				up.PerformClick();
				for (int i = 0; i < 50 && status.Text == "---"; i++)
					Ui.Pump(100);
				return status.Text;
			}

			// A MAC found in the table gives its address. A MAC that is not listed, a blank entry
			// and a short entry give the three other results.
			Assert.Equal("Seems UP (127.0.0.1)", Check("AA:BB:CC:DD:EE:FF"));
			Assert.Equal("IP not found in ARP", Check("AA:BB:CC:DD:EE:00"));
			Assert.Equal("No MAC entered", Check(" "));
			Assert.Equal("Invalid MAC", Check("AA:BB"));
		});
	}

	[Fact]
	public void Port_scan_tells_open_from_closed_and_refuses_bad_input()
	{
		Ui.Run(() =>
		{
			var form = OpenTools();
			var address = Ui.Find<TextBox>(form, "urlTextBox");
			var port = Ui.Find<TextBox>(form, "portTextBox");
			var scan = Ui.Find<Button>(form, "portScanButton");
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int open = ((IPEndPoint)listener.LocalEndpoint).Port;

			address.Text = "127.0.0.1";
			port.Text = open.ToString();
			Assert.Contains($"127.0.0.1:{open} is open.", Ui.ReadDialogs(scan.PerformClick, waitMs: 4000));
			// Once the listener stops, the same port refuses connections, so the scan must report
			// it closed.
			listener.Stop();
			Assert.Contains($"127.0.0.1:{open} is closed or unreachable.", Ui.ReadDialogs(scan.PerformClick, waitMs: 4000));

			// 70000 is above 65535, so it is refused before any connection is tried.
			port.Text = "70000";
			Assert.Contains("Invalid port. Please choose 1–65535.", Ui.ReadDialogs(scan.PerformClick));
			address.Text = "";
			Assert.Contains("Please enter an address.", Ui.ReadDialogs(scan.PerformClick));
		});
	}

	[Fact]
	public void Ping_and_traceroute_run_through_cmd_and_refuse_other_characters()
	{
		Ui.Run(() =>
		{
			var form = OpenTools();
			var address = Ui.Find<TextBox>(form, "urlTextBox");

			string record = FakeProgram("cmd.exe");
			// The scheme and path are cut from the URL, leaving only the host for "ping -t", run
			// through cmd /k.
			address.Text = "https://127.0.0.1/path";
			Ui.Find<Button>(form, "pingButton").PerformClick();
			Assert.Equal("/k ping 127.0.0.1 -t", Recorded(record));

			record = FakeProgram("cmd.exe");
			address.Text = "";
			Ui.Find<Button>(form, "tracerouteButton").PerformClick();
			Assert.Equal("/k tracert -d -w 1000 127.0.0.1", Recorded(record));

			// In cmd, & would chain a second command, so both buttons refuse an address that
			// contains it.
			address.Text = "127.0.0.1 & calc";
			Assert.Contains("Invalid address.", Ui.ReadDialogs(() => Ui.Find<Button>(form, "pingButton").PerformClick()));
			Assert.Contains("Invalid address.", Ui.ReadDialogs(() => Ui.Find<Button>(form, "tracerouteButton").PerformClick()));
			address.Text = "";
			Assert.Contains("Please enter an address.", Ui.ReadDialogs(() => Ui.Find<Button>(form, "pingButton").PerformClick()));
		});
	}

	[Fact]
	public void Network_scan_lists_the_addresses_of_the_24_that_answered()
	{
		// Only loopback is scanned in tests: every 127.0.0.x answers.
		var answered = Form1.ScanSubnetAsync(IPAddress.Parse("127.0.0.1")).Result;
		Assert.Contains(IPAddress.Parse("127.0.0.1"), answered);
		Assert.Contains(IPAddress.Parse("127.0.0.254"), answered);
		Assert.DoesNotContain(IPAddress.Parse("127.0.0.0"), answered);
	}

	[Fact]
	public void Management_console_opens_computer_management_and_about_names_the_version()
	{
		Ui.Run(() =>
		{
			var form = OpenTools();
			string record = FakeProgram("mmc.exe");
			// The button starts mmc with compmgmt.msc as its only argument.
			Ui.Find<Button>(form, "systemMgmtButton").PerformClick();
			Assert.Equal("compmgmt.msc", Recorded(record));

			// The about box names the program and its full version, and includes the text of the
			// started label.
			string about = Ui.ReadDialogs(() => Ui.Click(Ui.Find<Label>(form, "aboutToolLabel")));
			Assert.Contains("FirstInfoView", about);
			Assert.Contains("Version " + AppVersion.FullVersion, about);
			Assert.Contains(Ui.Find<Label>(form, "startedToolLabel").Text, about);
		});
	}
}
