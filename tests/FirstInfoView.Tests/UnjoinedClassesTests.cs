using System.Text.Json;

namespace FirstInfoView.Tests;

/// <summary>Classes that compile but that nothing in this version calls yet.</summary>
public class UnjoinedClassesTests
{
	[Fact]
	public void Lap_display_string_parses_back_to_the_same_lap()
	{
		var lap = new LapInfo(new DateTime(2025, 1, 2, 12, 0, 5), new TimeSpan(1, 2, 3), "call back");
		var parsed = LapInfo.FromString(lap.ToDisplayString());
		Assert.Equal((lap.Time.TimeOfDay, lap.Elapsed, "call back"), (parsed.Time.TimeOfDay, parsed.Elapsed, parsed.Description));

		parsed = LapInfo.FromString(new LapInfo(DateTime.Now, TimeSpan.FromHours(101)).ToDisplayString());
		Assert.Equal((TimeSpan.FromHours(101), ""), (parsed.Elapsed, parsed.Description));
	}

	/// <summary>
	/// Settings that another handle holds open without read sharing cannot be read, but can be
	/// written: such a file keeps its settings.
	/// </summary>
	[Fact]
	public void Privacy_switches_write_their_own_key_and_keep_a_settings_file_they_cannot_read()
	{
		Ui.Run(() =>
		{
			string path = Ui.DataFile("config.json");
			const string settings = "{\"tracker\": true, \"Theme\": \"dark\"}";
			File.WriteAllText(path, settings);
			using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Write))
			{
				Assert.Throws<IOException>(() => TrackerPrivacy.ForceDisableTracker(path));
				using (var doc = JsonDocument.Parse("{}"))
					TimeInfoPrivacy.UpdateFromJson(doc.RootElement, path);
			}
			Assert.Equal(settings, File.ReadAllText(path));

			TrackerPrivacy.ForceDisableTracker(path);
			using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
			{
				Assert.Equal(new[] { "tracker:False", "Theme:dark" }, doc.RootElement.EnumerateObject().Select(p => p.Name + ":" + p.Value));
				TrackerPrivacy.UpdateFromJson(doc.RootElement);
			}
			Assert.False(TrackerPrivacy.IsTrackerEnabled);
		});
	}
}
