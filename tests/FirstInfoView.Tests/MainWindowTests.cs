/*
 * Checks that the main window opens visible at an 800-pixel client width and that each of its
 * three tab buttons switches the tab control to its own page.
 */
namespace FirstInfoView.Tests;

public class MainWindowTests
{
	[Fact]
	public void Window_is_shown_and_its_three_pages_can_be_selected()
	{
		Ui.Run(() =>
		{
			var form = Ui.OpenMain();
			var pages = Ui.Find<TabControl>(form, "tabControl1");
			Assert.True(form.Visible);
			Assert.Equal(800, form.ClientSize.Width);

			Ui.Find<Button>(form, "tabPcInfoButton").PerformClick();
			Assert.Equal("tab2", pages.SelectedTab.Name);
			Ui.Find<Button>(form, "tabToolsButton").PerformClick();
			Assert.Equal("tab3", pages.SelectedTab.Name);
			// The log button selects tab1, so clicking it last proves a button can switch back to
			// an earlier page.
			Ui.Find<Button>(form, "tabLogButton").PerformClick();
			Assert.Equal("tab1", pages.SelectedTab.Name);
		});
	}
}
