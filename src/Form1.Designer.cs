namespace FirstInfoView;

public partial class Form1 : Form
{
	/// <summary>
	/// Inits all Winforms elements
	/// </summary>
	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new(typeof(Form1));
		tabControl1 = new DarkTabControl();
		tabHeaderPanel = new Panel();
		tabLogButton = new Button();
		tabPcInfoButton = new Button();
		tabToolsButton = new Button();
		tab1 = new TabPage();
		richTextBox1 = new RichTextBox();
		cmsLog = new ContextMenuStrip(components);
		miCutLog = new ToolStripMenuItem();
		miCopyLog = new ToolStripMenuItem();
		miPasteLog = new ToolStripMenuItem();
		shareWithQRToolStripMenuItem = new ToolStripMenuItem();
		toolStripSeparator1 = new ToolStripSeparator();
		addNoteToolStripMenuItem = new ToolStripMenuItem();
		reminderToolStripMenuItem = new ToolStripMenuItem();
		toolStripSeparator2 = new ToolStripSeparator();
		findToolStripMenuItem = new ToolStripMenuItem();
		searchOnInternetToolStripMenuItem = new ToolStripMenuItem();
		viewToolStripMenuItem = new ToolStripMenuItem();
		openDirToolStripMenuItem = new ToolStripMenuItem();
		viewNotesToolStripMenuItem = new ToolStripMenuItem();
		templatesToolStripMenuItem = new ToolStripMenuItem();
		tab2 = new TabPage();
		listBox1 = new ListBox();
		contextMenuStrip = new ContextMenuStrip(components);
		kopiërenToolStripMenuItem = new ToolStripMenuItem();
		tab3 = new TabPage();
		systemMgmtButton = new Button();
		toolsStatusBarPanel = new Panel();
		startedToolLabel = new Label();
		aboutToolLabel = new Label();
		netScanButton = new Button();
		macLabel = new Label();
		wolMacTextBox = new TextBox();
		ipLabel = new Label();
		wolBroadcastTextBox = new TextBox();
		wolButton = new Button();
		urlLabel = new Label();
		urlTextBox = new TextBox();
		portLabel = new Label();
		portTextBox = new TextBox();
		botSep = new Label();
		midSep = new Label();
		topSep = new Label();
		upCheckButton = new Button();
		upStatusLabel = new Label();
		portToolLabel = new Label();
		toolTitleLabel = new Label();
		portScanButton = new Button();
		tracerouteButton = new Button();
		pingButton = new Button();
		fontSizeComboBox = new ComboBox();
		lastEditedLabel = new Label();
		timestampButton = new Button();
		dataInfoButton = new Button();
		tabControl1.SuspendLayout();
		tab1.SuspendLayout();
		cmsLog.SuspendLayout();
		tab2.SuspendLayout();
		contextMenuStrip.SuspendLayout();
		tab3.SuspendLayout();
		SuspendLayout();

		// tabControl1
		tabControl1.Controls.Add(tab1);
		tabControl1.Controls.Add(tab2);
		tabControl1.Controls.Add(tab3);
		tabControl1.Dock = DockStyle.Fill;
		tabControl1.Location = new Point(0, 0);
		tabControl1.Name = "tabControl1";
		tabControl1.SelectedIndex = 0;
		tabControl1.Size = new Size(DEFAULT_WINDOW_WIDTH, 559);
		tabControl1.TabIndex = 1;
		tabControl1.MouseClick += tabControl1_MouseClick;

		tabControl1.Appearance = TabAppearance.FlatButtons;
		tabControl1.ItemSize = new Size(0, 1);
		tabControl1.SizeMode = TabSizeMode.Fixed;

		tabHeaderPanel.Dock = DockStyle.Top;
		tabHeaderPanel.Height = 28; // btn height + padding
		tabHeaderPanel.Name = "tabHeaderPanel";
		tabHeaderPanel.TabIndex = 0;
		tabHeaderPanel.BackColor = SystemColors.ControlDarkDark;
		tabHeaderPanel.Controls.Add(tabToolsButton);
		tabHeaderPanel.Controls.Add(tabPcInfoButton);
		tabHeaderPanel.Controls.Add(tabLogButton);
		tabHeaderPanel.Controls.Add(fontSizeComboBox);
		tabHeaderPanel.Controls.Add(lastEditedLabel);
		tabHeaderPanel.Controls.Add(timestampButton);
		tabHeaderPanel.Controls.Add(dataInfoButton);

		// Log Tab
		tabLogButton.FlatStyle = FlatStyle.Flat;
		tabLogButton.Location = new Point(0, 1);
		tabLogButton.Name = "tabLogButton";
		tabLogButton.Size = new Size(80, 26);
		tabLogButton.Text = "Log";
		tabLogButton.UseVisualStyleBackColor = true;
		tabLogButton.Click += tabLogButton_Click;

		// PC Info Tab
		tabPcInfoButton.FlatStyle = FlatStyle.Flat;
		tabPcInfoButton.Location = new Point(80, 1);
		tabPcInfoButton.Name = "tabPcInfoButton";
		tabPcInfoButton.Size = new Size(80, 26);
		tabPcInfoButton.Text = "PC Info";
		tabPcInfoButton.UseVisualStyleBackColor = true;
		tabPcInfoButton.Click += tabPcInfoButton_Click;

		// Tools Tab
		tabToolsButton.FlatStyle = FlatStyle.Flat;
		tabToolsButton.Location = new Point(160, 1);
		tabToolsButton.Name = "tabToolsButton";
		tabToolsButton.Size = new Size(80, 26);
		tabToolsButton.Text = "Tools";
		tabToolsButton.UseVisualStyleBackColor = true;
		tabToolsButton.Click += tabToolsButton_Click;

		// tab1
		tab1.Controls.Add(richTextBox1);
		tab1.Location = new Point(4, 24);
		tab1.Name = "tab1";
		tab1.Padding = new Padding(3);
		tab1.Size = new Size(792, 531);
		tab1.TabIndex = 1;
		tab1.Text = "Log";
		tab1.UseVisualStyleBackColor = true;

		// richTextBox1
		richTextBox1.ContextMenuStrip = cmsLog;
		richTextBox1.Dock = DockStyle.Fill;
		richTextBox1.Font = new Font("Segoe UI", DEFAULT_LOG_FONT_SIZE);
		richTextBox1.ImeMode = ImeMode.NoControl;
		richTextBox1.Location = new Point(3, 3);
		richTextBox1.Name = "richTextBox1";
		richTextBox1.Size = new Size(786, 525);
		richTextBox1.TabIndex = 0;
		richTextBox1.Text = "";
		richTextBox1.TextChanged += richTextBox1_TextChanged;

		// cmsLog
		cmsLog.Items.AddRange(new ToolStripItem[] { miCutLog, miCopyLog, miPasteLog, shareWithQRToolStripMenuItem,
			toolStripSeparator1, addNoteToolStripMenuItem, reminderToolStripMenuItem, toolStripSeparator2,
			findToolStripMenuItem, searchOnInternetToolStripMenuItem, viewToolStripMenuItem });
		cmsLog.Name = "cmsLog";
		cmsLog.Size = new Size(171, 214);
		cmsLog.Opening += LogMenuStrip1_Opening;

		// miCutLog
		miCutLog.Name = "miCutLog";
		miCutLog.Size = new Size(170, 22);
		miCutLog.Text = "Cut";
		miCutLog.Click += miCutLog_Click;

		// miCopyLog
		miCopyLog.Name = "miCopyLog";
		miCopyLog.Size = new Size(170, 22);
		miCopyLog.Text = "Copy";
		miCopyLog.Click += miCopyLog_Click;

		// miPasteLog
		miPasteLog.Name = "miPasteLog";
		miPasteLog.Size = new Size(170, 22);
		miPasteLog.Text = "Paste";
		miPasteLog.Click += miPasteLog_Click;

		// shareWithQRToolStripMenuItem
		shareWithQRToolStripMenuItem.Name = "shareWithQRToolStripMenuItem";
		shareWithQRToolStripMenuItem.Size = new Size(170, 22);
		shareWithQRToolStripMenuItem.Text = "Share text with QR";
		shareWithQRToolStripMenuItem.Click += shareWithQRToolStripMenuItem_Click;

		// toolStripSeparator1
		toolStripSeparator1.Name = "toolStripSeparator1";
		toolStripSeparator1.Size = new Size(167, 6);

		// addNoteToolStripMenuItem
		addNoteToolStripMenuItem.Name = "addNoteToolStripMenuItem";
		addNoteToolStripMenuItem.Size = new Size(170, 22);
		addNoteToolStripMenuItem.Text = "Add note";

		// reminderToolStripMenuItem
		reminderToolStripMenuItem.Name = "reminderToolStripMenuItem";
		reminderToolStripMenuItem.Size = new Size(170, 22);
		reminderToolStripMenuItem.Text = "Reminder";

		// toolStripSeparator2
		toolStripSeparator2.Name = "toolStripSeparator2";
		toolStripSeparator2.Size = new Size(167, 6);

		// findToolStripMenuItem
		findToolStripMenuItem.Name = "findToolStripMenuItem";
		findToolStripMenuItem.Size = new Size(170, 22);
		findToolStripMenuItem.Text = "Find in Log";
		findToolStripMenuItem.Click += findToolStripMenuItem_Click;

		// searchOnInternetToolStripMenuItem
		searchOnInternetToolStripMenuItem.Name = "searchOnInternetToolStripMenuItem";
		searchOnInternetToolStripMenuItem.Size = new Size(170, 22);
		searchOnInternetToolStripMenuItem.Text = "Search on Internet";
		searchOnInternetToolStripMenuItem.Click += searchOnInternetToolStripMenuItem_Click;

		// viewToolStripMenuItem
		viewToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { openDirToolStripMenuItem, viewNotesToolStripMenuItem, templatesToolStripMenuItem });
		viewToolStripMenuItem.Name = "viewToolStripMenuItem";
		viewToolStripMenuItem.Size = new Size(170, 22);
		viewToolStripMenuItem.Text = "Open";
		viewToolStripMenuItem.Click += viewToolStripMenuItem_Click;

		// openDirToolStripMenuItem
		openDirToolStripMenuItem.Name = "openDirToolStripMenuItem";
		openDirToolStripMenuItem.Size = new Size(175, 22);
		openDirToolStripMenuItem.Text = "📁 images folder";
		openDirToolStripMenuItem.Click += openDirToolStripMenuItem_Click;

		// viewNotesToolStripMenuItem
		viewNotesToolStripMenuItem.Name = "viewNotesToolStripMenuItem";
		viewNotesToolStripMenuItem.Size = new Size(175, 22);
		viewNotesToolStripMenuItem.Text = "📁 notes folder";
		viewNotesToolStripMenuItem.Click += viewNotesToolStripMenuItem_Click;

		// templatesToolStripMenuItem
		templatesToolStripMenuItem.Name = "templatesToolStripMenuItem";
		templatesToolStripMenuItem.Size = new Size(175, 22);
		templatesToolStripMenuItem.Text = "📁 templates folder";
		templatesToolStripMenuItem.Click += TemplatesToolStripMenuItem_Click;

		// tab2
		tab2.Controls.Add(listBox1);
		tab2.Location = new Point(4, 24);
		tab2.Name = "tab2";
		tab2.Padding = new Padding(3);
		tab2.Size = new Size(792, 531);
		tab2.TabIndex = 0;
		tab2.Text = "PC Info";
		tab2.UseVisualStyleBackColor = true;

		// listBox1
		listBox1.ContextMenuStrip = contextMenuStrip;
		listBox1.Dock = DockStyle.Fill;
		listBox1.DrawMode = DrawMode.OwnerDrawFixed;
		listBox1.Font = new Font("Segoe UI", 9F);
		listBox1.FormattingEnabled = true;
		listBox1.ItemHeight = 15;
		listBox1.Location = new Point(3, 3);
		listBox1.Name = "listBox1";
		listBox1.Size = new Size(786, 525);
		listBox1.TabIndex = 1;
		listBox1.DrawItem += ListBox1_DrawItem;
		listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;

		// contextMenuStrip
		contextMenuStrip.ImageScalingSize = new Size(24, 24);
		contextMenuStrip.Items.AddRange(new ToolStripItem[] { kopiërenToolStripMenuItem });
		contextMenuStrip.Name = "contextMenuStrip";
		contextMenuStrip.Size = new Size(103, 26);

		// kopiërenToolStripMenuItem
		kopiërenToolStripMenuItem.Name = "kopiërenToolStripMenuItem";
		kopiërenToolStripMenuItem.Size = new Size(102, 22);
		kopiërenToolStripMenuItem.Text = "Copy";
		kopiërenToolStripMenuItem.Click += kopiërenToolStripMenuItem_Click;

		// tab3
		tab3.AutoScroll = true;
		tab3.Controls.Add(systemMgmtButton);
		tab3.Controls.Add(netScanButton);
		tab3.Controls.Add(macLabel);
		tab3.Controls.Add(wolMacTextBox);
		tab3.Controls.Add(ipLabel);
		tab3.Controls.Add(wolBroadcastTextBox);
		tab3.Controls.Add(wolButton);
		tab3.Controls.Add(urlLabel);
		tab3.Controls.Add(urlTextBox);
		tab3.Controls.Add(portLabel);
		tab3.Controls.Add(portTextBox);
		tab3.Controls.Add(botSep);
		tab3.Controls.Add(midSep);
		tab3.Controls.Add(topSep);
		tab3.Controls.Add(upCheckButton);
		tab3.Controls.Add(upStatusLabel);
		tab3.Controls.Add(portToolLabel);
		tab3.Controls.Add(toolTitleLabel);
		tab3.Controls.Add(portScanButton);
		tab3.Controls.Add(tracerouteButton);
		tab3.Controls.Add(pingButton);
		tab3.Controls.Add(toolsStatusBarPanel);
		tab3.Location = new Point(4, 24);
		tab3.Margin = new Padding(2);
		tab3.Name = "tab3";
		tab3.Size = new Size(792, 531);
		tab3.TabIndex = 2;
		tab3.Text = "Tools";

		// network scan, wake-on-lan, website up check (non-modular tools)
		tab3.Click += tab3_Click;

		// systemMgmtButton 
		systemMgmtButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		systemMgmtButton.Location = new Point(618, 0);
		systemMgmtButton.Name = "systemMgmtButton";
		systemMgmtButton.Size = new Size(170, 31);
		systemMgmtButton.TabIndex = 15;
		systemMgmtButton.Text = "Management Console";
		systemMgmtButton.Click += systemMgmtButton_Click;

		// toolsStatusBarPanel
		toolsStatusBarPanel.Controls.Add(aboutToolLabel);
		toolsStatusBarPanel.Controls.Add(startedToolLabel);
		toolsStatusBarPanel.Dock = DockStyle.Bottom;
		toolsStatusBarPanel.Height = 22;
		toolsStatusBarPanel.Name = "toolsStatusBarPanel";
		toolsStatusBarPanel.Size = new Size(792, 22);
		toolsStatusBarPanel.TabIndex = 19;

		// startedToolLabel
		startedToolLabel.Dock = DockStyle.Right;
		startedToolLabel.Location = new Point(0, 0);
		startedToolLabel.Margin = new Padding(2, 0, 2, 0);
		startedToolLabel.Name = "startedToolLabel";
		startedToolLabel.Size = new Size(792, 22);
		startedToolLabel.TabIndex = 10;
		startedToolLabel.Text = "App started: 0000-00-00 00:00:00";
		startedToolLabel.TextAlign = ContentAlignment.MiddleRight;

		// aboutToolLabel
		aboutToolLabel.Cursor = Cursors.Hand;
		aboutToolLabel.Dock = DockStyle.Left;
		aboutToolLabel.Location = new Point(0, 0);
		aboutToolLabel.Margin = new Padding(2, 0, 2, 0);
		aboutToolLabel.Name = "aboutToolLabel";
		aboutToolLabel.Size = new Size(50, 22);
		aboutToolLabel.TabIndex = 9;
		aboutToolLabel.Text = "About";
		aboutToolLabel.TextAlign = ContentAlignment.MiddleLeft;
		aboutToolLabel.Visible = true;
		aboutToolLabel.Click += aboutToolLabel_Click;

		// netScanButton
		netScanButton.BackColor = SystemColors.Control;
		netScanButton.FlatStyle = FlatStyle.System;
		netScanButton.Font = new Font("Segoe UI", 9F);
		netScanButton.ForeColor = SystemColors.ControlText;
		netScanButton.Location = new Point(0, 0);
		netScanButton.Margin = new Padding(2, 0, 2, 2);
		netScanButton.Name = "netScanButton";
		netScanButton.Size = new Size(155, 31);
		netScanButton.TabIndex = 0;
		netScanButton.Text = "Network Scan";
		netScanButton.UseVisualStyleBackColor = true;
		netScanButton.Click += netScanButton_Click;

		// macLabel
		macLabel.AutoSize = true;
		macLabel.Location = new Point(7, 59);
		macLabel.Margin = new Padding(2, 0, 2, 0);
		macLabel.Name = "macLabel";
		macLabel.Size = new Size(204, 15);
		macLabel.TabIndex = 3;
		macLabel.Text = "MAC-address (AA-BB-CC-DD-EE-FF):";

		// wolMacTextBox
		wolMacTextBox.Location = new Point(7, 76);
		wolMacTextBox.Margin = new Padding(2);
		wolMacTextBox.Name = "wolMacTextBox";
		wolMacTextBox.Size = new Size(140, 23);
		wolMacTextBox.TabIndex = 4;

		// ipLabel
		ipLabel.AutoSize = true;
		ipLabel.Location = new Point(7, 101);
		ipLabel.Margin = new Padding(2, 0, 2, 0);
		ipLabel.Name = "ipLabel";
		ipLabel.Size = new Size(169, 15);
		ipLabel.TabIndex = 5;
		ipLabel.Text = "Broadcast-IP (255.255.255.255):";

		// wolBroadcastTextBox
		wolBroadcastTextBox.Location = new Point(7, 118);
		wolBroadcastTextBox.Margin = new Padding(2);
		wolBroadcastTextBox.Name = "wolBroadcastTextBox";
		wolBroadcastTextBox.Size = new Size(140, 23);
		wolBroadcastTextBox.TabIndex = 6;
		wolBroadcastTextBox.Text = "255.255.255.255";

		// wolButton
		wolButton.BackColor = SystemColors.Control;
		wolButton.FlatStyle = FlatStyle.System;
		wolButton.Font = new Font("Segoe UI", 9F);
		wolButton.ForeColor = SystemColors.ControlText;
		wolButton.Location = new Point(7, 145);
		wolButton.Margin = new Padding(2);
		wolButton.Name = "wolButton";
		wolButton.Size = new Size(90, 25);
		wolButton.TabIndex = 7;
		wolButton.Text = "Send WOL";
		wolButton.UseVisualStyleBackColor = true;
		wolButton.Click += wolButton_Click;

		// urlLabel
		urlLabel.AutoSize = true;
		urlLabel.Location = new Point(7, 197);
		urlLabel.Name = "urlLabel";
		urlLabel.Size = new Size(52, 15);
		urlLabel.TabIndex = 8;
		urlLabel.Text = "Address:";

		// urlTextBox
		urlTextBox.Location = new Point(7, 212);
		urlTextBox.Name = "urlTextBox";
		urlTextBox.Size = new Size(140, 23);
		urlTextBox.TabIndex = 9;

		// portLabel
		portLabel.AutoSize = true;
		portLabel.Location = new Point(154, 197);
		portLabel.Name = "portLabel";
		portLabel.Size = new Size(32, 15);
		portLabel.TabIndex = 10;
		portLabel.Text = "Port:";

		// portTextBox
		portTextBox.Location = new Point(154, 212);
		portTextBox.Name = "portTextBox";
		portTextBox.Size = new Size(75, 23);
		portTextBox.TabIndex = 11;

		// botSep
		botSep.BorderStyle = BorderStyle.Fixed3D;
		botSep.Dock = DockStyle.Bottom;
		botSep.Location = new Point(0, 515);
		botSep.Margin = new Padding(2, 0, 2, 0);
		botSep.Name = "botSep";
		botSep.Size = new Size(792, 1);
		botSep.TabIndex = 16;

		// midSep
		midSep.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		midSep.BorderStyle = BorderStyle.Fixed3D;
		midSep.Location = new Point(-4, 171);
		midSep.Margin = new Padding(2, 0, 2, 0);
		midSep.Name = "midSep";
		midSep.Size = new Size(796, 1);
		midSep.TabIndex = 17;

		// topSep
		topSep.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		topSep.BorderStyle = BorderStyle.Fixed3D;
		topSep.Location = new Point(-4, -24);
		topSep.Margin = new Padding(2, 0, 2, 0);
		topSep.Name = "topSep";
		topSep.Size = new Size(796, 59);
		topSep.TabIndex = 18;

		// upCheckButton
		upCheckButton.Location = new Point(102, 145);
		upCheckButton.Name = "upCheckButton";
		upCheckButton.Size = new Size(45, 25);
		upCheckButton.TabIndex = 8;
		upCheckButton.Text = "UP?";
		upCheckButton.Click += upCheckButton_Click;

		// upStatusLabel
		upStatusLabel.AutoSize = true;
		upStatusLabel.Location = new Point(154, 148);
		upStatusLabel.Name = "upStatusLabel";
		upStatusLabel.Size = new Size(22, 15);
		upStatusLabel.TabIndex = 16;
		upStatusLabel.Text = "---";

		// portToolLabel
		portToolLabel.AutoSize = true;
		portToolLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
		portToolLabel.Location = new Point(1, 175);
		portToolLabel.Name = "portToolLabel";
		portToolLabel.Size = new Size(212, 21);
		portToolLabel.TabIndex = 10;
		portToolLabel.Text = "Ping / Trace / Port Scanner";

		// toolTitleLabel
		toolTitleLabel.AutoSize = true;
		toolTitleLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
		toolTitleLabel.Location = new Point(2, 38);
		toolTitleLabel.Margin = new Padding(2, 0, 2, 0);
		toolTitleLabel.Name = "toolTitleLabel";
		toolTitleLabel.Size = new Size(166, 21);
		toolTitleLabel.TabIndex = 2;
		toolTitleLabel.Text = "Wake On LAN (WOL)";

		// portScanButton
		portScanButton.Location = new Point(154, 241);
		portScanButton.Name = "portScanButton";
		portScanButton.Size = new Size(75, 25);
		portScanButton.TabIndex = 12;
		portScanButton.Text = "Scan Port";
		portScanButton.UseVisualStyleBackColor = true;

		// tracerouteButton
		tracerouteButton.Location = new Point(66, 241);
		tracerouteButton.Name = "tracerouteButton";
		tracerouteButton.Size = new Size(81, 25);
		tracerouteButton.TabIndex = 13;
		tracerouteButton.Text = "Traceroute";
		tracerouteButton.UseVisualStyleBackColor = true;
		tracerouteButton.Click += tracerouteButton_Click;

		// pingButton
		pingButton.Location = new Point(7, 241);
		pingButton.Name = "pingButton";
		pingButton.Size = new Size(53, 25);
		pingButton.TabIndex = 14;
		pingButton.Text = "Ping";
		pingButton.UseVisualStyleBackColor = true;
		pingButton.Click += pingButton_Click;

		// fontSizeComboBox
		fontSizeComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		fontSizeComboBox.DropDownStyle = ComboBoxStyle.DropDown;
		fontSizeComboBox.DrawMode = DrawMode.OwnerDrawFixed;
		fontSizeComboBox.ItemHeight = 20;
		fontSizeComboBox.Font = new Font("Segoe UI", 9F);
		fontSizeComboBox.Items.AddRange(["8", "12", "16", "24", "36", "48", "72"]);
		fontSizeComboBox.Location = new Point(725, 1);
		fontSizeComboBox.Name = "fontSizeComboBox";
		fontSizeComboBox.Size = new Size(40, 26);
		fontSizeComboBox.TabIndex = 3;
		fontSizeComboBox.DrawItem += fontSizeComboBox_DrawItem;
		fontSizeComboBox.KeyDown += fontSizeComboBox_KeyDown;
		fontSizeComboBox.Leave += fontSizeComboBox_Leave; // for tab focus
		fontSizeComboBox.SelectedIndexChanged += fontSizeComboBox_SelectedIndexChanged;

		// lastEditedLabel
		lastEditedLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		lastEditedLabel.AutoSize = true;
		lastEditedLabel.Location = new Point(562, 4);
		lastEditedLabel.Name = "lastEditedLabel";
		lastEditedLabel.Size = new Size(75, 15);
		lastEditedLabel.TabIndex = 1;
		lastEditedLabel.Text = "Edited: never";

		// timestampButton
		timestampButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		timestampButton.Location = new Point(620, 1);
		timestampButton.Name = "timestampButton";
		timestampButton.Size = new Size(105, 26);
		timestampButton.TabIndex = 2;
		timestampButton.Text = "Timestamp (F9)";
		timestampButton.UseVisualStyleBackColor = true;
		timestampButton.Click += timestampButton_Click;

		// dataInfoButton
		dataInfoButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		dataInfoButton.Location = new Point(770, 1);
		dataInfoButton.Name = "dataInfoButton";
		dataInfoButton.Size = new Size(30, 26);
		dataInfoButton.TabIndex = 4;
		dataInfoButton.Text = "≡";
		dataInfoButton.UseVisualStyleBackColor = true;
		dataInfoButton.Click += dataInfoButton_Click;

		// Form1
		AutoScaleDimensions = new SizeF(7F, 15F);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(DEFAULT_WINDOW_WIDTH, 559);
		Controls.Add(tabControl1);
		Controls.Add(tabHeaderPanel);
		Icon = (Icon)resources.GetObject("$this.Icon");
		MinimumSize = new Size(435, 70);
		Name = "Form1";
		Opacity = 0.8D;
		Text = "FirstInfoView";
		TopMost = AppTopMost.Enabled;
		Load += Form1_Load;
		Resize += Form1_Resize;

		tabControl1.ResumeLayout(false);
		tab1.ResumeLayout(false);
		cmsLog.ResumeLayout(false);
		tab2.ResumeLayout(false);
		contextMenuStrip.ResumeLayout(false);
		tab3.ResumeLayout(false);
		tab3.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Disposes the designer's components together with the form.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
			components?.Dispose();
		base.Dispose(disposing);
	}

	private DarkTabControl tabControl1;
	private Panel tabHeaderPanel;
	private Button tabLogButton;
	private Button tabPcInfoButton;
	private Button tabToolsButton;
	private TabPage tab1;
	private RichTextBox richTextBox1;
	private ContextMenuStrip cmsLog;
	private ToolStripMenuItem miCutLog;
	private ToolStripMenuItem miCopyLog;
	private ToolStripMenuItem miPasteLog;
	private ToolStripMenuItem shareWithQRToolStripMenuItem;
	private ToolStripSeparator toolStripSeparator1;
	private ToolStripMenuItem addNoteToolStripMenuItem;
	private ToolStripMenuItem reminderToolStripMenuItem;
	private ToolStripSeparator toolStripSeparator2;
	private ToolStripMenuItem findToolStripMenuItem;
	private ToolStripMenuItem searchOnInternetToolStripMenuItem;
	private ToolStripMenuItem viewToolStripMenuItem;
	private ToolStripMenuItem openDirToolStripMenuItem;
	private ToolStripMenuItem viewNotesToolStripMenuItem;
	private ToolStripMenuItem templatesToolStripMenuItem;
	private TabPage tab2;
	private ListBox listBox1;
	private ContextMenuStrip contextMenuStrip;
	private ToolStripMenuItem kopiërenToolStripMenuItem;
	private TabPage tab3;
	private Button systemMgmtButton;
	private Panel toolsStatusBarPanel;
	private Label startedToolLabel;
	private Label aboutToolLabel;
	private Button netScanButton;
	private Label macLabel;
	private TextBox wolMacTextBox;
	private Label ipLabel;
	private TextBox wolBroadcastTextBox;
	private Button wolButton;
	private Label urlLabel;
	private TextBox urlTextBox;
	private Label portLabel;
	private TextBox portTextBox;
	private Label botSep;
	private Label midSep;
	private Label topSep;
	private Button upCheckButton;
	private Label upStatusLabel;
	private Label portToolLabel;
	private Label toolTitleLabel;
	private Button portScanButton;
	private Button tracerouteButton;
	private Button pingButton;
	private ComboBox fontSizeComboBox;
	private Label lastEditedLabel;
	private Button timestampButton;
	private Button dataInfoButton;
}
