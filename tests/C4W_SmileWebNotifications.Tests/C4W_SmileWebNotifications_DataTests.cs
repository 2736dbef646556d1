/*
 * Checks that C4W_SmileWebNotifications_Data keeps each user's latest connection timestamp through
 * Save and Load on a temp file, and that Load of an absent file throws FileNotFoundException.
 */
using System.IO;
using Xunit;

namespace C4W_SmileWebNotifications.Tests
{
	public class C4W_SmileWebNotifications_DataTests
	{
		[Fact]
		public void SaveAndLoad_KeepEachUsersLatestConnection()
		{
			string strPath = Path.GetTempFileName();
			C4W_SmileWebNotifications_Data data = new C4W_SmileWebNotifications_Data();
			data.UserNameAndLatestConnection["alice"] = "2026-12-11T09:30:15.1234567Z";
			data.UserNameAndLatestConnection["bob"] = "2026-12-10T08:00:00.0000000Z";
			data.Save(strPath);

			C4W_SmileWebNotifications_Data loaded = C4W_SmileWebNotifications_Data.Load(strPath);
			// The file is deleted before the assertion, so a failed comparison still removes it.
			File.Delete(strPath);

			Assert.Equal(data.UserNameAndLatestConnection, loaded.UserNameAndLatestConnection);
		}

		[Fact]
		public void Load_MissingFileThrows()
		{
			// This test passes only while no file of this name exists in the temp folder.
			Assert.Throws<FileNotFoundException>(() => C4W_SmileWebNotifications_Data.Load(Path.Combine(Path.GetTempPath(), "C4W_missing_Data.json")));
		}
	}
}
