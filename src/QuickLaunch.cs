/*
 * Holds the quick launch button model and everything around it: JSON reading and writing, color
 * and icon cleanup, search filtering, grid layout, an edit dialog, emoji unescaping and
 * command-line splitting. Parse turns a settings array into validated items, capped and with color
 * and icon normalized. ToJson writes them back in a form Parse reads unchanged. The edit dialog
 * builds one new record through ToHex and NormalizeIcon, so its output passes the same checks.
 * UnescapeEmoji turns the serializer's surrogate escapes back into literal emoji, and Split cuts a
 * command into program and arguments.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FirstInfoView;

/// <summary>One user-defined quick launch button: a display name and a command or URL (same forms Win+R takes).
/// Color is an optional "#RRGGBB" override of the button's color; Icon is an optional emoji.</summary>
internal sealed record QuickLaunchItem(string Name, string Command, bool RunAsAdmin, string? Color = null, string? Icon = null,
	bool DoubleClick = false);

internal static class QuickLaunchConfig
{
	public const string Key = "QuickLaunch";
	/// <summary>
	/// Parse stops once this many valid items have been accepted and drops the rest; ToJson applies
	/// no such cap.
	/// </summary>
	public const int MaxItems = 24;

	/// <summary>Columns to lay N buttons out in so the rows end up evenly filled: with 9 buttons and up to 4 columns that
	/// means 3 columns (3 + 3 + 3) instead of 4 + 4 + 1.</summary>
	public static int BalancedColumns(int buttons, int maxColumns)
	{
		// Clamped so a zero or negative maximum cannot cause a division by zero in the row count
		// below.
		maxColumns = Math.Max(1, maxColumns);
		// When everything fits in one row the full column count is returned, not the button count:
		// 3 buttons with up to 4 columns gives 4, leaving one cell empty.
		if (buttons <= maxColumns)
		{
			return maxColumns;
		}

		// Ceiling division for the row count: 9 buttons with 4 columns gives (9 + 3) / 4 = 3 rows.
		int rows = (buttons + maxColumns - 1) / maxColumns;
		// Spreads the buttons over those rows, again rounding up: (9 + 2) / 3 = 3 columns; 10
		// buttons gives 3 rows and 4 columns, so 4 + 4 + 2.
		return (buttons + rows - 1) / rows;
	}

	public static bool Matches(QuickLaunchItem item, string? filter)
	{
		// A null, empty or whitespace-only filter matches every item.
		if (string.IsNullOrWhiteSpace(filter))
		{
			return true;
		}

		// A null separator splits on any whitespace. Every term must occur in the name or the
		// command, ignoring case, so "rdp srv" matches name "RDP" with command "mstsc /v:srv01".
		foreach (string term in filter.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries))
		{
			if (!item.Name.Contains(term, StringComparison.OrdinalIgnoreCase) && !item.Command.Contains(term, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		return true;
	}

	public static List<QuickLaunchItem> Parse(JsonElement array)
	{
		List<QuickLaunchItem> result = new();
		// Any non-array value, including an undefined element, yields an empty list, since
		// EnumerateArray would throw on it.
		if (array.ValueKind != JsonValueKind.Array)
		{
			return result;
		}

		foreach (JsonElement element in array.EnumerateArray())
		{
			// Only accepted items count toward the cap, so skipped entries never use up a slot.
			if (result.Count >= MaxItems)
			{
				break;
			}

			if (element.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			string name = GetString(element, "Name").Trim();
			string command = GetString(element, "Command").Trim();
			// Entries whose name or command is missing, not a string, or blank after trimming are
			// dropped silently.
			if (name.Length == 0 || command.Length == 0)
			{
				continue;
			}

			// Only a JSON true enables these flags; a string "true", the number 1 or a missing
			// property all give false.
			bool runAsAdmin = TryGetProperty(element, "RunAsAdmin", out JsonElement runElement) && runElement.ValueKind == JsonValueKind.True;
			bool doubleClick = TryGetProperty(element, "DoubleClick", out JsonElement dblElement) && dblElement.ValueKind == JsonValueKind.True;
			// Bad color or icon values become null instead of rejecting the whole entry.
			result.Add(new QuickLaunchItem(name, command, runAsAdmin, NormalizeColor(GetString(element, "Color")), NormalizeIcon(GetString(element, "Icon")), doubleClick));
		}

		return result;
	}

	public static JsonArray ToJson(IEnumerable<QuickLaunchItem> items)
	{
		JsonArray result = new();
		foreach (QuickLaunchItem item in items)
		{
			// Null Icon and Color are written as JSON null; on reading, GetString turns those into
			// empty strings, which normalize back to null.
			result.Add(new JsonObject
			{
				["Name"] = item.Name,
				["Icon"] = item.Icon,
				["Color"] = item.Color,
				["Command"] = item.Command,
				["RunAsAdmin"] = item.RunAsAdmin,
				["DoubleClick"] = item.DoubleClick,
			});
		}

		return result;
	}

	/// <summary>Returns the canonical "#RRGGBB" for a color value, or null if it is missing or not in that form.</summary>
	public static string? NormalizeColor(string? value)
	{
		value = value?.Trim();
		// The value is trimmed first. It must be exactly 7 characters, a '#' followed by text that
		// parses as hex; anything else means no color override.
		if (value == null || value.Length != 7 || value[0] != '#' || !int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
		{
			return null;
		}

		// Uppercased so "#ff8800" and "#FF8800" are stored the same way.
		return value.ToUpperInvariant();
	}

	/// <summary>
	/// Alpha is dropped and each channel is written as two uppercase hex digits, so the result
	/// always passes NormalizeColor unchanged.
	/// </summary>
	public static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

	public static Color? ParseColor(string? value)
	{
		string? normal = NormalizeColor(value);
		// Each two-character pair after '#' is one channel. The parses cannot fail because
		// NormalizeColor has already checked the text, and the resulting color is fully opaque.
		return normal == null ? null : Color.FromArgb(
			int.Parse(normal.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
			int.Parse(normal.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
			int.Parse(normal.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
	}

	/// <summary>True when the color is light enough that dark button text reads better on it.</summary>
	public static bool IsLight(Color color) => color.R * 299 + color.G * 587 + color.B * 114 > 150000;

	/// <summary>The first user-perceived character (a whole text element, e.g. an emoji sequence), or null if there is none.
	/// A pasted icon is trimmed to that one element, so a long pasted string cannot blow up the button.</summary>
	public static string? NormalizeIcon(string? value)
	{
		value = value?.Trim();
		// GetNextTextElementLength measures the first grapheme cluster, so "🖥️ Server" keeps only
		// "🖥️" with its variation selector. Whitespace-only input gives null.
		return value is { Length: > 0 } ? value[..StringInfo.GetNextTextElementLength(value)] : null;
	}

	private static string GetString(JsonElement obj, string name)
	{
		// A missing property or a non-string value both come back as an empty string, so callers
		// never handle null.
		return TryGetProperty(obj, name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
	}

	private static bool TryGetProperty(JsonElement obj, string name, out JsonElement value)
	{
		// A case-insensitive linear search, so "name" or "NAME" is accepted, unlike
		// JsonElement.TryGetProperty; with duplicates the first match wins.
		foreach (JsonProperty property in obj.EnumerateObject())
		{
			if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
			{
				value = property.Value;
				return true;
			}
		}

		value = default;
		return false;
	}
}

/// <summary>Dialog for creating or editing one quick launch button.</summary>
internal sealed class QuickLaunchEditDialog : Form
{
	private readonly TextBox _name;
	private readonly TextBox _icon;
	private readonly TextBox _command;
	private readonly CheckBox _runAsAdmin;
	private readonly CheckBox _doubleClick;
	private readonly Panel _colorSwatch;
	private readonly bool _darkMode;
	private Color? _color;

	/// <summary>
	/// Stays null unless OK passes validation; callers should read it only after an OK result.
	/// </summary>
	public QuickLaunchItem? Item { get; private set; }

	public QuickLaunchEditDialog(QuickLaunchItem? item, bool darkMode)
	{
		_darkMode = darkMode;
		// A missing or malformed stored color starts the dialog with no override.
		_color = QuickLaunchConfig.ParseColor(item?.Color);
		Text = item == null ? "Add Quick Launch Button" : "Edit Quick Launch Button";
		TopMost = AppTopMost.Enabled;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;

		TableLayoutPanel layout = new() { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

		_name = new TextBox { Width = 320, Text = item?.Name ?? string.Empty };
		_command = new TextBox { Width = 320, Text = item?.Command ?? string.Empty };
		_runAsAdmin = new CheckBox { Text = "Run as administrator", AutoSize = true, Checked = item?.RunAsAdmin ?? false };
		_doubleClick = new CheckBox { Text = "Double-click to run", AutoSize = true, Checked = item?.DoubleClick ?? false };
		Label hint = new()
		{
			Text = "Like Win+R: a URL, program, folder, share or command,\ne.g. https://intranet, services.msc, mstsc /v:server01, \\\\nas\\it",
			AutoSize = true,
		};

		Font iconFont = EmojiFont(12f);
		// The dialog owns this font and releases it when the dialog itself is disposed.
		Disposed += (_, _) => iconFont.Dispose();
		_icon = new TextBox { Width = 60, Text = item?.Icon ?? string.Empty, Font = iconFont };
		Button pickIcon = new() { Text = "Choose...", AutoSize = true };
		Button iconNone = new() { Text = "None", AutoSize = true };
		FlowLayoutPanel iconRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		iconRow.Controls.Add(_icon);
		iconRow.Controls.Add(pickIcon);
		iconRow.Controls.Add(iconNone);
		Label iconHint = new() { Text = "or press Win+. in the field", AutoSize = true, Anchor = AnchorStyles.Left };
		iconRow.Controls.Add(iconHint);

		_colorSwatch = new Panel { Size = new Size(60, 23), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3) };
		Button chooseColor = new() { Text = "Choose...", AutoSize = true };
		Button colorDefault = new() { Text = "Default", AutoSize = true };
		FlowLayoutPanel colorRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		colorRow.Controls.Add(_colorSwatch);
		colorRow.Controls.Add(chooseColor);
		colorRow.Controls.Add(colorDefault);

		layout.Controls.Add(new Label { Text = "Name:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
		layout.Controls.Add(_name, 1, 0);
		layout.Controls.Add(new Label { Text = "Icon:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
		layout.Controls.Add(iconRow, 1, 1);
		layout.Controls.Add(new Label { Text = "Color:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
		layout.Controls.Add(colorRow, 1, 2);
		layout.Controls.Add(new Label { Text = "Command / URL:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
		layout.Controls.Add(_command, 1, 3);
		layout.Controls.Add(hint, 1, 4);
		layout.Controls.Add(_runAsAdmin, 1, 5);
		layout.Controls.Add(_doubleClick, 1, 6);

		FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
		Button ok = new() { Text = "OK", AutoSize = true };
		// Only Cancel carries a DialogResult; OK has none, so its handler can keep the dialog open
		// when validation fails.
		Button cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
		Button test = new() { Text = "Test", AutoSize = true };
		// With right-to-left flow the order added puts Cancel rightmost, then OK, then Test.
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		buttons.Controls.Add(test);
		layout.Controls.Add(buttons, 0, 7);
		layout.SetColumnSpan(buttons, 2);

		Controls.Add(layout);
		AcceptButton = ok;
		CancelButton = cancel;

		pickIcon.Click += (_, _) => ShowEmojiPicker(pickIcon);
		iconNone.Click += (_, _) => _icon.Clear();
		chooseColor.Click += (_, _) =>
		{
			using ColorDialog dialog = new() { FullOpen = true, Color = _color ?? Color.SteelBlue };
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				_color = dialog.Color;
				UpdateColorSwatch();
			}
		};
		colorDefault.Click += (_, _) =>
		{
			// Null means no override; the swatch falls back to the plain control background.
			_color = null;
			UpdateColorSwatch();
		};
		ok.Click += (_, _) =>
		{
			string name = _name.Text.Trim();
			string command = _command.Text.Trim();
			if (name.Length == 0 || command.Length == 0)
			{
				MessageBox.Show(this, "Enter a name and a command or URL.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				(name.Length == 0 ? _name : _command).Focus();
				return;
			}

			// The color goes through ToHex, so it is always canonical "#RRGGBB", and the icon is
			// cut to its first text element.
			Item = new QuickLaunchItem(name, command, _runAsAdmin.Checked, _color is { } c ? QuickLaunchConfig.ToHex(c) : null, QuickLaunchConfig.NormalizeIcon(_icon.Text), _doubleClick.Checked);
			DialogResult = DialogResult.OK;
			Close();
		};
		test.Click += (_, _) =>
		{
			string command = _command.Text.Trim();
			if (command.Length == 0)
			{
				_command.Focus();
				return;
			}

			// Runs the text as currently typed with the current admin checkbox, without saving. A
			// message appears only when the failure comes back with text.
			if (!RunReferenceLinkHelper.TryRun(command, this, out string? error, _runAsAdmin.Checked, false) && error != null)
			{
				MessageBox.Show(this, error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		};

		if (darkMode)
		{
			ThemeManager.ApplyDarkToForm(this);
			ThemeManager.ApplyDarkToControl(this);
		}

		hint.ForeColor = iconHint.ForeColor = darkMode ? Color.FromArgb(168, 168, 168) : SystemColors.GrayText;
		// Shows the loaded color, or the default background, before the dialog appears.
		UpdateColorSwatch();
	}

	private static Font EmojiFont(float size) => new("Segoe UI Emoji", size);

	private void UpdateColorSwatch()
	{
		// No override shows the same background the theme uses, so "Default" looks empty.
		_colorSwatch.BackColor = _color ?? (_darkMode ? ThemeManager.DarkControlBack : SystemColors.Control);
	}

	private const int EmojiColumns = 7;
	private const int EmojiButtonWidth = 36;
	private const int EmojiButtonMargin = 1;

	// Common symbols offered by the picker; an icon can always be typed or pasted as well.
	private static readonly string[] Emojis = { "🌐", "🖥️", "💻", "🖨️", "📁", "📂", "🗄️", "📧", "💬", "📞", "☎️", "🎫",
		"📝", "📋", "🗓️", "🔧", "🛠️", "⚙️", "🧰", "🔒", "🔑", "🛡️", "🔌", "📊", "📈", "☁️", "📡", "🚀", "⭐", "✅", "⚠️", "❗", "❤️", "🏠", "🏢" };

	/// <summary>A compact grid of common emoji; the chosen one is put into the field and the menu closes.</summary>
	private void ShowEmojiPicker(Control anchor)
	{
		// Each button plus its two margins is 38 pixels; 7 × 38 + 4 for the panel padding gives
		// 270. Equal minimum and maximum widths let AutoSize grow only in height, so the 35
		// symbols wrap into 5 rows.
		int width = EmojiColumns * (EmojiButtonWidth + 2 * EmojiButtonMargin) + 4;
		FlowLayoutPanel panel = new()
		{
			Width = width,
			AutoSize = true,
			MinimumSize = new Size(width, 0),
			MaximumSize = new Size(width, 0),
			Padding = new Padding(2),
		};
		// A new drop-down and font are built on every open; they are released again by the Closed
		// handler.
		ToolStripDropDown dropDown = new() { Padding = Padding.Empty };
		Font emojiFont = EmojiFont(13f);
		dropDown.Closed += (_, _) => BeginInvoke(() =>
		{
			// Dispose only after the drop-down's close has finished, otherwise it keeps drawing with the
			// font (and would otherwise leak handles).
			dropDown.Dispose();
			emojiFont.Dispose();
		});
		foreach (string emoji in Emojis)
		{
			Button b = new()
			{
				Text = emoji,
				Font = emojiFont,
				Size = new Size(EmojiButtonWidth, 34),
				Margin = new Padding(EmojiButtonMargin),
				FlatStyle = FlatStyle.Flat,
				UseCompatibleTextRendering = false,
			};
			b.FlatAppearance.BorderSize = 0;
			b.Click += (_, _) =>
			{
				_icon.Text = emoji;
				// Closing raises Closed, which schedules disposal of the drop-down and font.
				dropDown.Close();
			};
			panel.Controls.Add(b);
		}

		if (_darkMode)
		{
			ThemeManager.ApplyDarkToControl(panel);
		}

		dropDown.Items.Add(new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = true });
		// The point is in the anchor's coordinates, so the grid opens just below the button,
		// aligned to its left edge.
		dropDown.Show(anchor, new Point(0, anchor.Height));
	}
}

/// <summary>Makes serialized JSON easier to read by hand.</summary>
internal static class ReadableJson
{
	// The JSON serializer escapes characters outside the BMP (emoji) as "\uD83D\uDCD3" surrogate pairs. Replacing them
	// with the literal emoji keeps them readable and editable while leaving every other character exactly as the
	// serializer encoded it.
	private static readonly Regex SurrogatePair = new(@"(?<=(?<!\\)(?:\\\\)*)\\u(D[89AB][0-9A-F]{2})\\u(D[C-F][0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	public static string UnescapeEmoji(string json)
	{
		return SurrogatePair.Replace(json, m =>
		{
			// Four hex digits are at most FFFF, so the cast to char cannot overflow.
			char high = (char) int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			char low = (char) int.Parse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return new string(new[] { high, low });
		});
	}
}

/// <summary>Splits a command line the way Win+R / cmd.exe would: optional quotes around the program file name followed by
/// the arguments. URLs, bare commands and folders with spaces are handled as well.</summary>
internal static class RunCommandLine
{
	public static void Split(string command, out string fileName, out string arguments)
	{
		command = command.Trim();
		int end;
		// A leading quote with a closing one makes the quoted text the file name: "\"C:\\Program
		// Files\\app.exe\" /x" gives that path and "/x". Anything after the closing quote, even
		// without a space, becomes the arguments.
		if (command.StartsWith('"'))
		{
			int closingQuote = command.IndexOf('"', 1);
			// With no closing quote this falls through to the whitespace split, and the file name
			// keeps its opening quote.
			if (closingQuote > 0)
			{
				fileName = command[1..closingQuote];
				arguments = command[(closingQuote + 1)..].Trim();
				return;
			}
		}

		// Otherwise the command is split at the first space or tab: "mstsc /v:server01" gives
		// "mstsc" and "/v:server01".
		end = command.IndexOfAny(new[] { ' ', '\t' });
		if (end < 0)
		{
			// Without whitespace the whole command is the file name; an empty command gives an
			// empty file name and no arguments.
			fileName = command;
			arguments = string.Empty;
		}
		else
		{
			fileName = command[..end];
			arguments = command[(end + 1)..].Trim();
		}
	}
}
