/*
 * Backs the form's network and PC-info tools: wake-on-LAN, checking whether the machine with a
 * given MAC answers, a single-port TCP probe, ping and tracert in a console window, a ping sweep
 * of the local /24, and a list of facts about this PC. FindLocalIPv4Address serves both the
 * broadcast-address default and the subnet sweep, so both start from the same first active IPv4
 * interface. The MAC text box is normalized when focus leaves it. The WOL sender and the up-check
 * still strip separators themselves before parsing. Results reach the user through message boxes,
 * a status label, or the owner-drawn list box.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace FirstInfoView
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Keeps only hex digits, drops a trailing odd digit, and rewrites the rest as uppercase
		/// colon-separated pairs before saving, so "aa-bb-cc-dd-ee-f" becomes "aabbccddeef" (11
		/// digits), then "aabbccddee", then "AA:BB:CC:DD:EE"; the number of pairs is not checked
		/// here.
		/// </summary>
		private void WolMacTextBox_Leave(object sender, EventArgs e)
		{
			string hex = System.Text.RegularExpressions.Regex.Replace(wolMacTextBox.Text, @"[^0-9A-Fa-f]", "");
			if (hex.Length % 2 == 1) hex = hex.Substring(0, hex.Length - 1);
			var pairs = Enumerable.Range(0, hex.Length / 2)
				.Select(i => hex.Substring(i * 2, 2).ToUpper());
			wolMacTextBox.Text = string.Join(":", pairs);
			SaveAppData();
		}

		/// <summary>
		/// Leaves the broadcast box as it was when no active interface has an IPv4 address.
		/// </summary>
		private void InitializeWolDefaults()
		{
			var addr = FindLocalIPv4Address();
			if (addr == null) return;
			wolBroadcastTextBox.Text = GetBroadcastAddress(addr.Address, addr.IPv4Mask).ToString();
		}

		/// <summary>The first IPv4 address of the first active interface that has one.</summary>
		private static System.Net.NetworkInformation.UnicastIPAddressInformation FindLocalIPv4Address()
		{
			// The filter requires an Up interface with at least one IPv4 unicast address, so the
			// First call below cannot throw once an interface is found; when none matches, the
			// null-conditional returns null.
			var netInterface = System.Net.NetworkInformation.NetworkInterface
				.GetAllNetworkInterfaces()
				.FirstOrDefault(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
					n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
			return netInterface?.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
		}

		static System.Net.IPAddress GetBroadcastAddress(System.Net.IPAddress address, System.Net.IPAddress mask)
		{
			byte[] ipBytes = address.GetAddressBytes();
			byte[] maskBytes = mask.GetAddressBytes();
			byte[] broadcast = new byte[ipBytes.Length];
			for (int i = 0; i < ipBytes.Length; i++)
				broadcast[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
			return new System.Net.IPAddress(broadcast);
		}

		/// <summary>
		/// Throws ArgumentException unless exactly 12 characters remain after removing ':' and '-';
		/// Convert.ToByte and IPAddress.Parse throw FormatException on non-hex pairs or a malformed
		/// broadcast text, and wolButton_Click reports all of these.
		/// </summary>
		void SendWakeOnLan(string macAddress, string broadcastIP)
		{
			string mac = macAddress.Replace(":", "").Replace("-", "").Trim();
			if (mac.Length != 12) throw new ArgumentException("Invalid MAC address");
			var macBytes = new byte[6];
			for (int i = 0; i < 6; i++)
				macBytes[i] = Convert.ToByte(mac.Substring(i * 2, 2), 16);
			// A magic packet is six 0xFF bytes followed by the MAC repeated 16 times: 6 + 16 * 6 =
			// 102 bytes.
			byte[] packet = new byte[6 + 16 * macBytes.Length];
			for (int i = 0; i < 6; i++) packet[i] = 0xFF;
			for (int i = 0; i < 16; i++)
				Buffer.BlockCopy(macBytes, 0, packet, 6 + i * macBytes.Length, macBytes.Length);
			using (var udpClient = new System.Net.Sockets.UdpClient())
			{
				// Without broadcast enabled, the socket refuses a broadcast destination; port 9 is
				// the usual wake-on-LAN discard port.
				udpClient.EnableBroadcast = true;
				udpClient.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Parse(broadcastIP), 9));
			}
		}

		private void wolButton_Click(object sender, EventArgs e)
		{
			try
			{
				SendWakeOnLan(wolMacTextBox.Text, wolBroadcastTextBox.Text);
				MessageBox.Show("Magic packet sent!", "WOL", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error during WOL: " + ex.Message, "WOL Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Finds the IP for the MAC in the system ARP cache and pings it, so only machines already
		/// present in that cache can be reported.
		/// </summary>
		private async void upCheckButton_Click(object sender, EventArgs e)
		{
			var mac = wolMacTextBox.Text.Trim();
			if (string.IsNullOrWhiteSpace(mac))
			{
				upStatusLabel.Text = "No MAC entered";
				return;
			}

			// Only '-' and ':' are removed here, so input with any other separator fails the
			// length check and shows "Invalid MAC".
			string hex = mac
				.Replace("-", "")
				.Replace(":", "")
				.ToLowerInvariant();
			if (hex.Length != 12)
			{
				upStatusLabel.Text = "Invalid MAC";
				return;
			}
			// Rebuilds the MAC in lowercase dashed form, "AA:BB:CC:DD:EE:FF" becoming
			// "aa-bb-cc-dd-ee-ff", which is the form compared against the arp output.
			string macDash = string.Join("-", Enumerable.Range(0, 6)
				.Select(i => hex.Substring(i * 2, 2))).ToLowerInvariant();

			string arpOut;
			try
			{
				var psi = new System.Diagnostics.ProcessStartInfo("arp", "-a")
				{
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};
				using (var p = System.Diagnostics.Process.Start(psi))
				{
					// Output is read to the end before waiting, so the child cannot block on a
					// full pipe while this side waits for it to exit.
					arpOut = p.StandardOutput.ReadToEnd();
					p.WaitForExit();
				}
			}
			catch
			{
				upStatusLabel.Text = "ARP failed";
				return;
			}

			string foundIp = null;
			var lines = arpOut.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var line in lines)
			{
				// The first whitespace field is taken as the IP and the second as the physical
				// address; header and interface lines never equal a dashed MAC, and the first
				// matching line wins.
				var parts = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s+");
				if (parts.Length >= 2)
				{
					string ip = parts[0];
					string arpMac = parts[1].ToLowerInvariant();
					if (arpMac == macDash)
					{
						foundIp = ip;
						break;
					}
				}
			}
			if (foundIp == null)
			{
				upStatusLabel.Text = "IP not found in ARP";
				return;
			}

			try
			{
				using (var ping = new System.Net.NetworkInformation.Ping())
				{
					// Waits 1000 ms; any status other than Success counts as no response, and an
					// exception shows "Err".
					var reply = await ping.SendPingAsync(foundIp, 1000);
					upStatusLabel.Text = reply.Status == System.Net.NetworkInformation.IPStatus.Success
						? $"Seems UP ({foundIp})"
						: $"NO RESPONSE ({foundIp})";
				}
			}
			catch
			{
				upStatusLabel.Text = $"Err ({foundIp})";
			}
		}

		/// <summary>
		/// Makes one TCP connect to the host and port with a 3-second limit. The host text is
		/// passed as typed, without the scheme and path stripping that the ping and tracert
		/// handlers do.
		/// </summary>
		private async void portScanButton_Click(object sender, EventArgs e)
		{
			string host = urlTextBox.Text.Trim();
			if (string.IsNullOrEmpty(host))
			{
				MessageBox.Show("Please enter an address.", "Port Scanner",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			if (!int.TryParse(portTextBox.Text.Trim(), out int port) ||
				port < 1 || port > 65535)
			{
				MessageBox.Show("Invalid port. Please choose 1–65535.", "Port Scanner",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			using var client = new System.Net.Sockets.TcpClient();
			var connectTask = client.ConnectAsync(host, port);
			var timeoutTask = System.Threading.Tasks.Task.Delay(3000);

			// WhenAny returns whichever task finishes first. A connect that fails quickly still
			// wins the race but leaves Connected false, so it is reported as closed. When the
			// delay wins, the pending connect is ended by disposing the client as the method
			// returns.
			if ((await System.Threading.Tasks.Task.WhenAny(connectTask, timeoutTask)) == connectTask
				&& client.Connected)
			{
				MessageBox.Show($"{host}:{port} is open.", "Port Scanner",
								MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				MessageBox.Show($"{host}:{port} is closed or unreachable.", "Port Scanner",
								MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void pingButton_Click(object sender, EventArgs e)
		{
			string host = urlTextBox.Text.Trim();
			if (string.IsNullOrEmpty(host))
			{
				MessageBox.Show("Please enter an address.", "Ping",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// Strip protocol (http:// or https://) if present, then strip any trailing path
			if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
				host = host.Substring(7);
			else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				host = host.Substring(8);

			int slashIndex = host.IndexOf('/');
			if (slashIndex >= 0)
				host = host.Substring(0, slashIndex);

			// Only plain host names and IP addresses may reach the command line
			if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[A-Za-z0-9:\[][A-Za-z0-9.:\-\[\]]*$"))
			{
				// The pattern allows only letters, digits, '.', '-', ':' and brackets, with a
				// first character that is a letter, digit, ':' or '['. This lets IPv6 literals
				// through while spaces, quotes and shell characters such as '&' never reach
				// cmd.exe.
				MessageBox.Show("Invalid address.", "Ping",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// Build the ping command (continuous, Ctrl+C to stop)
			string pingCmd = $"/k ping {host} -t";

			// The Process object is not kept; the console window runs on its own.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = pingCmd,
				UseShellExecute = true,
				CreateNoWindow = false
			});
		}

		/// <summary>
		/// Follows the same steps as the ping handler, except that blank input falls back to
		/// loopback, and tracert runs with -d (no reverse name lookup) and a 1000 ms wait per hop.
		/// </summary>
		private void tracerouteButton_Click(object sender, EventArgs e)
		{
			// Default to localhost if target blank
			string host = urlTextBox.Text.Trim();
			if (string.IsNullOrEmpty(host))
				host = "127.0.0.1";

			// Strip protocol (http:// or https://) if present, then strip any trailing path
			if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
				host = host.Substring(7);
			else if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				host = host.Substring(8);

			int slashIndex = host.IndexOf('/');
			if (slashIndex >= 0)
				host = host.Substring(0, slashIndex);

			// Only plain host names and IP addresses may reach the command line
			if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[A-Za-z0-9:\[][A-Za-z0-9.:\-\[\]]*$"))
			{
				MessageBox.Show("Invalid address.", "Traceroute",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// Build the traceroute (tracert) command, with 1s timeout
			string tracertCmd = $"/k tracert -d -w 1000 {host}";

			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = tracertCmd,
				UseShellExecute = true,
				CreateNoWindow = false
			});
		}

		/// <summary>
		/// Pings every address of the local IPv4 /24 (the interface InitializeWolDefaults uses) and
		/// lists the ones that answered.
		/// </summary>
		private async void netScanButton_Click(object sender, EventArgs e)
		{
			var addr = FindLocalIPv4Address();
			if (addr == null)
			{
				MessageBox.Show("No active IPv4 network interface found.", "Network Scan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// The label and the sweep always use the first three bytes, that is a /24, whatever
			// mask the interface actually has.
			byte[] b = addr.Address.GetAddressBytes();
			string subnet = $"{b[0]}.{b[1]}.{b[2]}.0/24";
			// Disabling the button prevents an overlapping second sweep; the finally block
			// re-enables it even if the scan throws.
			netScanButton.Enabled = false;
			try
			{
				var answered = await ScanSubnetAsync(addr.Address);
				MessageBox.Show(answered.Count == 0
						? $"No address answered in {subnet}."
						: $"Addresses that answered in {subnet}:{Environment.NewLine}" + string.Join(Environment.NewLine, answered),
					"Network Scan", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			finally
			{
				netScanButton.Enabled = true;
			}
		}

		/// <summary>Pings .1 to .254 of the address's /24 at once, with a short timeout.</summary>
		internal static async System.Threading.Tasks.Task<List<System.Net.IPAddress>> ScanSubnetAsync(System.Net.IPAddress address)
		{
			byte[] b = address.GetAddressBytes();
			var pings = Enumerable.Range(1, 254).Select(async i =>
			{
				var ip = new System.Net.IPAddress(new byte[] { b[0], b[1], b[2], (byte)i });
				try
				{
					using var ping = new System.Net.NetworkInformation.Ping();
					var reply = await ping.SendPingAsync(ip, 500);
					return reply.Status == System.Net.NetworkInformation.IPStatus.Success ? ip : null;
				}
				catch
				{
					return null;
				}
			});
			return (await System.Threading.Tasks.Task.WhenAll(pings)).Where(ip => ip != null).ToList();
		}

		private void systemMgmtButton_Click(object sender, EventArgs e)
		{
			try
			{
				// Any failure to start the Computer Management console is shown in a message box
				// rather than thrown.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mmc.exe", "compmgmt.msc") { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				MessageBox.Show("Could not open Computer Management: " + ex.Message, "Management Console", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void aboutToolLabel_Click(object sender, EventArgs e)
		{
			MessageBox.Show($"FirstInfoView{Environment.NewLine}Version {AppVersion.FullVersion}{Environment.NewLine}{startedToolLabel.Text}",
				"About", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Fills the PC Info page with facts about this computer, read now.</summary>
		private void FillPcInfo()
		{
			// The list is cleared first so that filling it again does not duplicate entries.
			listBox1.Items.Clear();
			listBox1.Items.Add("Computer name: " + Environment.MachineName);
			listBox1.Items.Add("User: " + Environment.UserName);
			listBox1.Items.Add("Domain: " + Environment.UserDomainName);
			listBox1.Items.Add("OS: " + Environment.OSVersion);
			// TickCount64 is the number of milliseconds since the system started; 90061000 ms is
			// formatted as "1.01:01:01".
			listBox1.Items.Add("Uptime: " + TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss"));
			foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
			{
				var ipv4 = n.GetIPProperties().UnicastAddresses
					.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
					.Select(a => a.Address.ToString());
				// Interfaces without a physical address, such as loopback, yield no bytes and are
				// shown with "-"; interfaces without IPv4 addresses show an empty address list.
				string mac = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2")));
				listBox1.Items.Add($"{n.Name}: IPv4 {string.Join(", ", ipv4)}  MAC {(mac.Length == 0 ? "-" : mac)}");
			}
		}

		/// <summary>
		/// Index is -1 when there is no item to draw. Selected rows use the system highlight
		/// colors; other rows use the dark-theme colors or the list's own colors.
		/// </summary>
		private void ListBox1_DrawItem(object sender, DrawItemEventArgs e)
		{
			if (e.Index < 0) return;
			bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
			Color back = selected ? SystemColors.Highlight : _darkMode ? ThemeManager.DarkControlBack : listBox1.BackColor;
			Color fore = selected ? SystemColors.HighlightText : _darkMode ? ThemeManager.DarkText : listBox1.ForeColor;
			using (var brush = new SolidBrush(back))
				e.Graphics.FillRectangle(brush, e.Bounds);
			TextRenderer.DrawText(e.Graphics, listBox1.Items[e.Index].ToString(), e.Font, e.Bounds, fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
		}

		/// <summary>
		/// Does nothing when no line is selected.
		/// </summary>
		private void kopiërenToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (listBox1.SelectedItem != null)
				SafeClipboard.SetText(listBox1.SelectedItem.ToString());
		}
	}
}
