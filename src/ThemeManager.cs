/*
 * Recolours a Windows Forms control tree for a dark or light look and switches the native title
 * bar between dark and light. ApplyDarkToForm sets the form's colours and walks every child
 * through ApplyToControl, which picks colours by control type and recurses; it then asks the
 * window manager for a dark frame through UseImmersiveDarkMode. In dark mode, buttons, check boxes
 * and drop-down lists get extra paint or owner-draw handlers. Each control is registered once in a
 * static set and leaves it when disposed. DarkModeChanged fires only when some caller invokes
 * NotifyDarkModeChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FirstInfoView
{
    /// <summary>
    /// All state lives in plain static collections with no locking, and both setup calls and
    /// control event handlers read and change it.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Nothing in this class raises this when colours are applied, so code that changes the
        /// dark setting must call NotifyDarkModeChanged itself.
        /// </summary>
        public static event Action? DarkModeChanged;

        /// <summary>
        /// With no subscribers the null-conditional call does nothing; otherwise every handler runs
        /// synchronously on the calling thread.
        /// </summary>
        public static void NotifyDarkModeChanged()
        {
            DarkModeChanged?.Invoke();
        }
        /// <summary>
        /// Buttons that already carry the disabled-paint handler; membership stops a second Paint
        /// handler when a form is themed again, and Disposed removes the entry.
        /// </summary>
        private static readonly HashSet<Button> _darkDisabledButtonHooks = new();
        /// <summary>
        /// Same role as the button set, for check boxes that have the disabled-paint handler.
        /// </summary>
        private static readonly HashSet<CheckBox> _darkDisabledCheckBoxHooks = new();
        /// <summary>
        /// Combo boxes currently owner-drawn in dark colours; membership makes attach and detach
        /// idempotent.
        /// </summary>
        private static readonly HashSet<ComboBox> _darkComboBoxHooks = new();
        /// <summary>
        /// Keeps the exact delegate instances, because a lambda can only be unsubscribed with the
        /// same instance that was subscribed.
        /// </summary>
        private static readonly Dictionary<ComboBox, (DrawItemEventHandler Draw, EventHandler DropDown)> _darkComboBoxHandlers = new();
        /// <summary>
        /// Forms whose ControlAdded, Load, Shown and Disposed handlers ApplyDarkToForm has already
        /// wired.
        /// </summary>
        private static readonly HashSet<Form> _darkFormHooks = new();
        /// <summary>
        /// Kept apart from _darkFormHooks, so a form reached by both ApplyDarkToForm and
        /// EnsureImmersiveDarkTitleBar gets both sets of Load and Shown handlers.
        /// </summary>
        private static readonly HashSet<Form> _immersiveTitleBarFollowUpForms = new();

        /// <summary>
        /// Panels tagged with this string are painted in the border colour instead of the
        /// background colour by ApplyToControl.
        /// </summary>
        public const string DataGridViewBorderPanelTag = "DataGridViewBorder";

        /// <summary>
        /// DarkFormBack and DarkControlBack hold the same value, so a check against either one
        /// matches a control that either dark path has coloured.
        /// </summary>
        public static Color DarkFormBack => Color.FromArgb(30, 30, 30);
        public static Color DarkControlBack => Color.FromArgb(30, 30, 30);
        public static Color DarkControlBackAlt => Color.FromArgb(48, 48, 48);
        public static Color DarkText => Color.FromArgb(230, 230, 230);
        public static Color DarkBorder => Color.FromArgb(80, 80, 80);
        /// <summary>
        /// The disabled greys sit between the background (30) and the enabled text (230), for
        /// example 178 for button text, so disabled captions stay readable but look different.
        /// </summary>
        public static Color DarkDisabledButtonBack => Color.FromArgb(42, 42, 42);
        public static Color DarkDisabledButtonText => Color.FromArgb(178, 178, 178);
        public static Color DarkDisabledCheckBoxText => Color.FromArgb(186, 186, 186);
        public static Color DarkDisabledCheckBoxBorder => Color.FromArgb(170, 170, 170);
        public static Color DarkDisabledCheckBoxMark => Color.FromArgb(210, 210, 210);
        public static Color DarkHeaderLine => Color.FromArgb(60, 60, 60);
        public static Color DarkComboDropDownBack => Color.FromArgb(37, 37, 37);
        public static Color DarkComboSelectionBack => Color.FromArgb(58, 58, 58);
        public static Color DarkLinkColor => Color.FromArgb(110, 180, 255);

        /// <summary>
        /// Used together, these keep position, size and z-order and only make the window recompute
        /// its frame, so a changed title-bar colour is redrawn.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        /// <summary>
        /// DwmSetWindowAttribute returns an HRESULT, where zero means success.
        /// </summary>
        private const int DWM_SUCCESS = 0;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// Older attribute id for the same dark-title-bar switch, tried only when the current id is
        /// rejected.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;

        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so failures arrive as a
        /// nonzero result.
        /// </summary>
        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Sets or clears the dark frame on a form's native window; if no handle exists yet, the
        /// call runs once the handle is created.
        /// </summary>
        public static void UseImmersiveDarkMode(Form form, bool useDark)
        {
            if (form == null) return;

            // Without a handle there is no window to set the attribute on, so the work waits for
            // HandleCreated.
            if (!form.IsHandleCreated)
            {
                // Declared as null first so the lambda can refer to itself and unsubscribe, which
                // makes it run only once per deferral.
                EventHandler? applyWhenHandleCreated = null;
                applyWhenHandleCreated = (_, __) =>
                {
                    try
                    {
                        if (applyWhenHandleCreated != null)
                            form.HandleCreated -= applyWhenHandleCreated;
                    }
                    catch { }

                    // Runs again now that the handle exists, so it takes the normal path below.
                    UseImmersiveDarkMode(form, useDark);
                };

                form.HandleCreated += applyWhenHandleCreated;
                return;
            }

            try
            {
                // The attribute is a 32-bit BOOL: 1 asks for dark, 0 for light.
                int attrValue = useDark ? 1 : 0;
                int result = DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref attrValue, sizeof(int));

                // If id 20 returns any nonzero HRESULT, the same value is sent with id 19; the
                // result of that second call is ignored.
                if (result != DWM_SUCCESS)
                {
                    DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref attrValue, sizeof(int));
                }

                // Forces a repaint of the frame so the new title-bar colour shows at once.
                SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the dark frame now and again on every Load and Shown, wiring those handlers only
        /// once per form; each call goes through UseImmersiveDarkMode, which waits again if no
        /// handle exists.
        /// </summary>
        public static void EnsureImmersiveDarkTitleBar(Form? form)
        {
            if (form == null)
                return;

            UseImmersiveDarkMode(form, true);

            // A form already in the set only gets the immediate call above, so repeated calls add
            // no handlers.
            if (_immersiveTitleBarFollowUpForms.Contains(form))
                return;

            _immersiveTitleBarFollowUpForms.Add(form);

            // Kept in a variable so the Disposed handler can unsubscribe the same delegate
            // instance.
            EventHandler applyImmersiveTitleBar = (_, __) => UseImmersiveDarkMode(form, true);

            form.Load += applyImmersiveTitleBar;
            form.Shown += applyImmersiveTitleBar;
            // On dispose, the handlers are removed and the form leaves the set, so the static set
            // stops referencing it.
            form.Disposed += (_, __) =>
            {
                try
                {
                    form.Load -= applyImmersiveTitleBar;
                    form.Shown -= applyImmersiveTitleBar;
                }
                catch
                {
                }

                _immersiveTitleBarFollowUpForms.Remove(form);
            };
        }

        /// <summary>
        /// Fills in four tab-header colours. In dark mode, three of them are fixed greys and
        /// inactiveBack is the panel colour raised by 4 on each channel, capped at 45: a panel of
        /// (30,30,30) gives (34,34,34), and one of (48,48,48) gives (45,45,45).
        /// </summary>
        public static void GetTabHeaderColors(bool darkMode, Color panelBack,
            out Color active,
            out Color activeBorder,
            out Color inactiveBorder,
            out Color inactiveBack)
        {
            if (darkMode)
            {
                active = Color.FromArgb(72, 72, 72);
                activeBorder = Color.FromArgb(220, 220, 220);
                inactiveBorder = Color.FromArgb(70, 70, 70);
                inactiveBack = Color.FromArgb(
                    Math.Min(panelBack.R + 4, 45),
                    Math.Min(panelBack.G + 4, 45),
                    Math.Min(panelBack.B + 4, 45)
                );
            }
            else
            {
                // In light mode the colours derive from the panel: Light with 0.55 clearly lifts
                // the active tab, while 0.05 barely changes the inactive one.
                active = ControlPaint.Light(panelBack, 0.55f);
                activeBorder = SystemColors.ControlDarkDark;
                inactiveBorder = SystemColors.ControlDark;
                inactiveBack = ControlPaint.Light(panelBack, 0.05f);
            }
        }

        public static Color GetHeaderLineColor(bool darkMode)
        {
            return darkMode ? DarkHeaderLine : SystemColors.ControlDark;
        }

        public static Color LightButtonBorder => SystemColors.ControlDark;

        /// <summary>
        /// Passes forceBackColorOnDefault as false, so in the fallback branch only controls still
        /// on a system or white background are recoloured.
        /// </summary>
        public static void ApplyDarkToControl(Control control, Color? borderColor = null)
        {
            ApplyToControl(control, DarkControlBack, DarkControlBackAlt, DarkText, borderColor ?? DarkBorder, false);
        }

        /// <summary>
        /// Forces the back colour on every fallback control, because a dark background does not
        /// match the system-colour test and would otherwise stay dark.
        /// </summary>
        public static void ApplyLightToControl(Control control, Color? borderColor = null)
        {
            ApplyToControl(control, SystemColors.Control, SystemColors.ControlLight, SystemColors.ControlText, borderColor ?? LightButtonBorder, forceBackColorOnDefault: true);
        }

        /// <summary>
        /// Darkens a form and its whole tree, wires the follow-up handlers once, and requests the
        /// dark title bar.
        /// </summary>
        public static void ApplyDarkToForm(Form form)
        {
            if (form == null)
                return;

            form.BackColor = DarkFormBack;
            form.ForeColor = DarkText;
            form.Padding = Padding.Empty;

            // The form matches no specific branch of ApplyToControl. It falls to the fallback
            // branch, which leaves its new back colour alone and recurses into all children.
            ApplyDarkToControl(form);

            // The handlers are added only once per form, so a later call just recolours.
            if (!_darkFormHooks.Contains(form))
            {
                _darkFormHooks.Add(form);

                form.ControlAdded += (_, e) =>
                {
                    // ControlAdded fires for direct children only. New controls are darkened only
                    // while the form still has the dark back colour, so once a form is recoloured
                    // light, new controls stay untouched.
                    if (e.Control != null && form.BackColor == DarkFormBack)
                        ApplyDarkToControl(e.Control);
                };

                form.Load += (_, __) => UseImmersiveDarkMode(form, true);
                form.Shown += (_, __) => UseImmersiveDarkMode(form, true);
                form.Disposed += (_, __) => _darkFormHooks.Remove(form);
            }

            UseImmersiveDarkMode(form, true);
        }

        /// <summary>
        /// Chooses colours by the control's runtime type and then recurses into its children. The
        /// order of tests matters: LinkLabel must come before Label, and the two layout panels
        /// before Panel, because each derives from the later type.
        /// </summary>
        public static void ApplyToControl(Control control, Color primaryBack, Color secondaryBack, Color textColor, Color? borderColor = null, bool forceBackColorOnDefault = false)
        {
            // Tab pages are handled here, and the general recursion at the end skips TabControl,
            // so each page's children are visited once.
            if (control is TabControl tabControl)
            {
                tabControl.BackColor = primaryBack;
                tabControl.ForeColor = textColor;

                foreach (TabPage tabPage in tabControl.TabPages)
                {
                    // A tab page that uses the visual-style background ignores BackColor, so this
                    // must be off for the colour to show.
                    tabPage.UseVisualStyleBackColor = false;
                    tabPage.BackColor = primaryBack;
                    tabPage.ForeColor = textColor;

                    foreach (Control child in tabPage.Controls)
                    {
                        ApplyToControl(child, primaryBack, secondaryBack, textColor, borderColor, forceBackColorOnDefault);
                    }
                }
            }
            else if (control is RichTextBox rtb)
            {
                rtb.BackColor = primaryBack;
                // A ColorPreservingRichTextBox keeps its own ForeColor; only its background
                // changes.
                if (rtb is not ColorPreservingRichTextBox)
                    rtb.ForeColor = textColor;
            }
            else if (control is ListBox listBox)
            {
                listBox.BackColor = primaryBack;
                listBox.ForeColor = textColor;
            }
            else if (control is Button button)
            {
                // Both themes route buttons here. With light arguments the button is still made
                // flat and gets the disabled-paint hook, which draws only while its form has the
                // dark back colour.
                ApplyDarkButtonStyle(button, primaryBack, secondaryBack, textColor, borderColor ?? DarkBorder);
            }
            else if (control is ComboBox comboBox)
            {
                comboBox.BackColor = primaryBack;
                comboBox.ForeColor = textColor;
                comboBox.FlatStyle = FlatStyle.Flat;

                // Owner drawing is turned on only for the dark background colour. Any other
                // primaryBack, such as SystemColors.Control from the light path, removes it.
                if (primaryBack == DarkControlBack || primaryBack == DarkFormBack)
                    AttachDarkComboBoxDraw(comboBox);
                else
                    DetachDarkComboBoxDraw(comboBox);
            }
            else if (control is DateTimePicker dateTimePicker)
            {
                dateTimePicker.CalendarMonthBackground = primaryBack;
                dateTimePicker.CalendarTitleBackColor = secondaryBack;
                dateTimePicker.CalendarTitleForeColor = textColor;
                dateTimePicker.CalendarForeColor = textColor;
                dateTimePicker.BackColor = primaryBack;
                dateTimePicker.ForeColor = textColor;
            }
            else if (control is CheckBox checkBox)
            {
                ApplyDarkCheckBoxStyle(checkBox, primaryBack, textColor);
            }
            else if (control is TextBox textBox)
            {
                textBox.BackColor = primaryBack;
                textBox.ForeColor = textColor;
            }
            else if (control is LinkLabel linkLabel)
            {
                // Transparent link labels stay transparent so the parent shows through.
                if (linkLabel.BackColor != Color.Transparent)
                    linkLabel.BackColor = primaryBack;

                linkLabel.ForeColor = textColor;
                linkLabel.LinkColor = DarkLinkColor;
                linkLabel.ActiveLinkColor = Color.FromArgb(150, 205, 255);
                linkLabel.VisitedLinkColor = Color.FromArgb(145, 190, 245);
            }
            else if (control is Label label)
            {
                // Transparent labels keep their transparency; only the text colour changes.
                if (label.BackColor != Color.Transparent)
                    label.BackColor = primaryBack;

                label.ForeColor = textColor;
            }
            else if (control is GroupBox groupBox)
            {
                groupBox.BackColor = primaryBack;
                groupBox.ForeColor = textColor;
            }
            else if (control is NumericUpDown numericUpDown)
            {
                numericUpDown.BackColor = primaryBack;
                numericUpDown.ForeColor = textColor;
                numericUpDown.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (control is TableLayoutPanel tableLayoutPanel)
            {
                tableLayoutPanel.BackColor = primaryBack;
                tableLayoutPanel.ForeColor = textColor;
            }
            else if (control is FlowLayoutPanel flowLayoutPanel)
            {
                flowLayoutPanel.BackColor = primaryBack;
                flowLayoutPanel.ForeColor = textColor;
            }
            else if (control is Panel panel)
            {
                // A panel tagged with the constant gets the border colour as its whole background
                // instead of the normal back colour.
                if (panel.Tag?.ToString() == DataGridViewBorderPanelTag)
                    panel.BackColor = borderColor ?? DarkBorder;
                else if (panel.BackColor != Color.Transparent)
                    panel.BackColor = primaryBack;

                panel.ForeColor = textColor;
            }
            else if (control is DataGridView dataGridView)
            {
                dataGridView.BackgroundColor = primaryBack;
                dataGridView.BorderStyle = BorderStyle.FixedSingle;
                // The header styles set below take effect only when EnableHeadersVisualStyles is
                // off.
                dataGridView.EnableHeadersVisualStyles = false;

                dataGridView.DefaultCellStyle.BackColor = primaryBack;
                dataGridView.DefaultCellStyle.ForeColor = textColor;
                dataGridView.DefaultCellStyle.SelectionBackColor = secondaryBack;
                dataGridView.DefaultCellStyle.SelectionForeColor = textColor;

                // Alternating rows use the same colours as ordinary rows, so no row banding
                // appears in either theme.
                dataGridView.AlternatingRowsDefaultCellStyle.BackColor = primaryBack;
                dataGridView.AlternatingRowsDefaultCellStyle.ForeColor = textColor;
                dataGridView.AlternatingRowsDefaultCellStyle.SelectionBackColor = secondaryBack;
                dataGridView.AlternatingRowsDefaultCellStyle.SelectionForeColor = textColor;

                dataGridView.ColumnHeadersDefaultCellStyle.BackColor = secondaryBack;
                dataGridView.ColumnHeadersDefaultCellStyle.ForeColor = textColor;
                dataGridView.ColumnHeadersDefaultCellStyle.SelectionBackColor = secondaryBack;
                dataGridView.ColumnHeadersDefaultCellStyle.SelectionForeColor = textColor;

                dataGridView.RowHeadersDefaultCellStyle.BackColor = secondaryBack;
                dataGridView.RowHeadersDefaultCellStyle.ForeColor = textColor;
                dataGridView.RowHeadersDefaultCellStyle.SelectionBackColor = secondaryBack;
                dataGridView.RowHeadersDefaultCellStyle.SelectionForeColor = textColor;

                dataGridView.GridColor = borderColor ?? DarkBorder;
            }
            else
            {
                // Unless forced, only backgrounds that still look like defaults are replaced. In
                // dark mode a control on SystemColors.Control becomes (30,30,30), while one set to
                // a custom colour keeps it.
                if (forceBackColorOnDefault ||
                    control.BackColor == SystemColors.Control ||
                    control.BackColor == SystemColors.Window ||
                    control.BackColor == Color.White)
                {
                    control.BackColor = primaryBack;
                }

                control.ForeColor = textColor;
            }

            // A TabControl's children were already visited through its pages, so they are skipped
            // here to avoid a second pass.
            if (control is not TabControl && control.HasChildren)
            {
                foreach (Control child in control.Controls)
                {
                    ApplyToControl(child, primaryBack, secondaryBack, textColor, borderColor, forceBackColorOnDefault);
                }
            }
        }

        /// <summary>
        /// Standalone light style. Unlike the dark style, it attaches no paint hook.
        /// </summary>
        public static void ApplyLightButtonStyle(Button button)
        {
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = SystemColors.Control;
            button.ForeColor = SystemColors.ControlText;
            button.FlatAppearance.MouseOverBackColor = SystemColors.ControlLight;
            button.FlatAppearance.MouseDownBackColor = SystemColors.ControlLight;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = LightButtonBorder;
        }

        public static void ApplyDarkButtonStyle(Button button, Color primaryBack, Color secondaryBack, Color textColor, Color borderColor)
        {
            // BackColor and the FlatAppearance colours are used only when UseVisualStyleBackColor
            // is off and FlatStyle is Flat.
            button.UseVisualStyleBackColor = false;
            button.BackColor = primaryBack;
            button.ForeColor = textColor;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.MouseOverBackColor = secondaryBack;
            button.FlatAppearance.MouseDownBackColor = secondaryBack;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = borderColor;

            // The hook is added once per button; the border colour passed on this first call is
            // the one the paint handler keeps.
            AttachReadableDisabledPaint(button, borderColor);
        }

        public static Color GetHeaderHoverColor(bool darkMode)
        {
            return darkMode ? DarkControlBackAlt : SystemColors.ControlLight;
        }

        /// <summary>
        /// Reads the theme again on every MouseEnter, so the hover colours follow the current mode
        /// even if the button was styled under the other one. Each call adds another handler, and
        /// none is removed.
        /// </summary>
        public static void AttachHoverColorFailsafe(Button button, Func<bool> isDarkMode)
        {
            button.MouseEnter += (s, _) =>
            {
                if (s is not Button btn) return;
                var hover = GetHeaderHoverColor(isDarkMode());
                btn.FlatAppearance.MouseOverBackColor = hover;
                btn.FlatAppearance.MouseDownBackColor = hover;
            };
        }

        /// <summary>
        /// Replaces the system's disabled rendering with readable greys. The form and Enabled
        /// checks run on every paint, so one handler serves both themes.
        /// </summary>
        private static void AttachReadableDisabledPaint(Button button, Color borderColor)
        {
            if (_darkDisabledButtonHooks.Contains(button))
                return;

            _darkDisabledButtonHooks.Add(button);

            button.Paint += (_, e) =>
            {
                var form = button.FindForm();
                // A button on no form yields null here, which never equals DarkFormBack, so
                // nothing extra is drawn.
                if (form?.BackColor != DarkFormBack)
                    return;

                if (button.Enabled)
                    return;

                var rect = new Rectangle(0, 0, button.Width, button.Height);
                using (var fill = new SolidBrush(DarkDisabledButtonBack))
                    e.Graphics.FillRectangle(fill, rect);

                // DrawRectangle covers one extra pixel in each direction, so Width - 1 and Height
                // - 1 keep the border inside the control.
                using (var pen = new Pen(borderColor))
                    e.Graphics.DrawRectangle(pen, 0, 0, button.Width - 1, button.Height - 1);

                // NoPrefix draws an ampersand as itself instead of turning it into a mnemonic
                // underline.
                TextRenderer.DrawText(
                    e.Graphics,
                    button.Text,
                    button.Font,
                    rect,
                    DarkDisabledButtonText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                );
            };

            button.Disposed += (_, __) => _darkDisabledButtonHooks.Remove(button);
        }

        public static void ApplyDarkCheckBoxStyle(CheckBox checkBox, Color primaryBack, Color textColor)
        {
            checkBox.UseVisualStyleBackColor = false;
            checkBox.BackColor = primaryBack;
            checkBox.ForeColor = textColor;
            AttachReadableDisabledCheckBoxPaint(checkBox);
        }

        /// <summary>
        /// Draws a disabled check box by hand (background, 14-pixel box, mark and text) while its
        /// form is dark, and is attached once per check box.
        /// </summary>
        private static void AttachReadableDisabledCheckBoxPaint(CheckBox checkBox)
        {
            if (_darkDisabledCheckBoxHooks.Contains(checkBox))
                return;

            _darkDisabledCheckBoxHooks.Add(checkBox);

            checkBox.Paint += (_, e) =>
            {
                var form = checkBox.FindForm();
                if (form?.BackColor != DarkFormBack)
                    return;

                if (checkBox.Enabled)
                    return;

                var clientRect = checkBox.ClientRectangle;
                using (var background = new SolidBrush(checkBox.BackColor))
                    e.Graphics.FillRectangle(background, clientRect);

                const int boxSize = 14;
                // The box is centred vertically: a client height of 24 gives boxY (24 - 14) / 2 =
                // 5, and a height under 14 clamps to 0.
                var boxY = Math.Max(0, (clientRect.Height - boxSize) / 2);
                var boxRect = new Rectangle(1, boxY, boxSize, boxSize);

                using (var borderPen = new Pen(DarkDisabledCheckBoxBorder))
                    e.Graphics.DrawRectangle(borderPen, boxRect);

                if (checkBox.CheckState == CheckState.Indeterminate || checkBox.CheckState == CheckState.Checked)
                {
                    if (checkBox.CheckState == CheckState.Indeterminate)
                    {
                        // The indeterminate mark is a 3-pixel bar, 9 pixels wide for the 14-pixel
                        // box, starting 3 pixels in and 5 down.
                        var markRect = new Rectangle(boxRect.Left + 3, boxRect.Top + 5, boxRect.Width - 5, 3);
                        using (var markBrush = new SolidBrush(DarkDisabledCheckBoxMark))
                            e.Graphics.FillRectangle(markBrush, markRect);
                    }
                    else
                    {
                        using (var pen = new Pen(DarkDisabledCheckBoxMark, 2))
                        {
                            // Relative to the box corner, the tick runs from (3,7) down to (6,10)
                            // and then up to (11,3); Right - 3 is 12 in absolute terms for a box
                            // at x 1.
                            e.Graphics.DrawLines(pen, new[]
                            {
                                new Point(boxRect.Left + 3, boxRect.Top + 7),
                                new Point(boxRect.Left + 6, boxRect.Top + 10),
                                new Point(boxRect.Right - 3, boxRect.Top + 3)
                            });
                        }
                    }
                }

                // The text starts 6 pixels after the box, at x 21, and its width is clamped at 0
                // for very narrow controls.
                var textRect = new Rectangle(boxRect.Right + 6, 0, Math.Max(0, clientRect.Width - boxRect.Right - 6), clientRect.Height);
                TextRenderer.DrawText(
                    e.Graphics,
                    checkBox.Text,
                    checkBox.Font,
                    textRect,
                    DarkDisabledCheckBoxText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                );
            };

            checkBox.Disposed += (_, __) => _darkDisabledCheckBoxHooks.Remove(checkBox);
        }

        /// <summary>
        /// Switches a combo box to owner drawing with dark item colours and records the delegates
        /// so DetachDarkComboBoxDraw can remove them.
        /// </summary>
        private static void AttachDarkComboBoxDraw(ComboBox comboBox)
        {
            if (_darkComboBoxHooks.Contains(comboBox))
                return;

            _darkComboBoxHooks.Add(comboBox);
            // OwnerDrawFixed makes DrawItem fire for every item and uses ItemHeight for all rows.
            comboBox.DrawMode = DrawMode.OwnerDrawFixed;
            comboBox.FlatStyle = FlatStyle.Flat;
            // DropDownList is kept; any other style, including Simple, becomes DropDown.
            comboBox.DropDownStyle = comboBox.DropDownStyle == ComboBoxStyle.DropDownList
                ? ComboBoxStyle.DropDownList
                : ComboBoxStyle.DropDown;
            // Rows grow to fit the font but never shrink: if the sample text measures 15 pixels
            // high, ItemHeight becomes at least 17.
            comboBox.ItemHeight = Math.Max(comboBox.ItemHeight, TextRenderer.MeasureText("Ag", comboBox.Font).Height + 2);

            DrawItemEventHandler drawHandler = (_, e) =>
            {
                // The background is cleared first, so an index of -1 (no selection) still leaves a
                // clean area before returning.
                e.DrawBackground();
                if (e.Index < 0 || e.Index >= comboBox.Items.Count)
                    return;

                var isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                var backColor = isSelected ? DarkComboSelectionBack : DarkComboDropDownBack;
                // Disabled combo text reuses the disabled button grey.
                var foreColor = comboBox.Enabled ? DarkText : DarkDisabledButtonText;

                using (var background = new SolidBrush(backColor))
                    e.Graphics.FillRectangle(background, e.Bounds);

                // GetItemText applies the combo's DisplayMember and formatting, so the drawn text
                // matches what an unowned combo would show.
                var text = comboBox.GetItemText(comboBox.Items[e.Index]) ?? string.Empty;
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    comboBox.Font,
                    e.Bounds,
                    foreColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                );
                e.DrawFocusRectangle();
            };

            // Resets the dark colours every time the list opens.
            EventHandler dropDownHandler = (_, __) =>
            {
                comboBox.BackColor = DarkControlBack;
                comboBox.ForeColor = DarkText;
            };

            comboBox.DrawItem += drawHandler;
            comboBox.DropDown += dropDownHandler;
            // The indexer overwrites any earlier entry for this combo instead of throwing on a
            // duplicate key.
            _darkComboBoxHandlers[comboBox] = (drawHandler, dropDownHandler);

            // Removing keys that are already gone does nothing, so this handler is harmless after
            // a detach.
            comboBox.Disposed += (_, __) =>
            {
                _darkComboBoxHooks.Remove(comboBox);
                _darkComboBoxHandlers.Remove(comboBox);
            };
        }

        /// <summary>
        /// Undoes only the handlers and DrawMode. FlatStyle, DropDownStyle and ItemHeight stay as
        /// the attach left them, and ApplyToControl has already set the new colours.
        /// </summary>
        private static void DetachDarkComboBoxDraw(ComboBox comboBox)
        {
            if (!_darkComboBoxHooks.Contains(comboBox))
                return;

            if (_darkComboBoxHandlers.TryGetValue(comboBox, out var handlers))
            {
                comboBox.DrawItem -= handlers.Draw;
                comboBox.DropDown -= handlers.DropDown;
                _darkComboBoxHandlers.Remove(comboBox);
            }

            comboBox.DrawMode = DrawMode.Normal;
            _darkComboBoxHooks.Remove(comboBox);
        }

        /// <summary>
        /// Each call builds a new renderer from the dark background, alternate background and text
        /// colours.
        /// </summary>
        public static ToolStripRenderer CreateDarkMenuRenderer()
        {
            return new DarkToolStripRenderer(DarkControlBack, DarkControlBackAlt, DarkText);
        }

    }
}
