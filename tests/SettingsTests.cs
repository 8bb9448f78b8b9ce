/*
 * Tests how the client resolves its folder path and integer settings when the configuration leaves
 * them unset or when the settings file holds unusable values. These tests write settings with
 * Harness.WriteSettings and check the resulting files, the exceptions raised and the values read
 * through SettingHelper.
 */
using System;
using System.IO;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FolderPathFallsBackToPlatinumConfig()
        {
            using (var h = new Harness())
            {
                // With FolderPath null, the client is expected to take its folder from this
                // PlatinumFolderPath setting; profile.xml appearing under ApiFolder confirms it.
                Harness.WriteSettings("PlatinumFolderPath=" + h.Folder);
                MessageClientConfiguration configuration = h.Configuration();
                configuration.FolderPath = null;
                h.Connect(configuration).Heartbeat();

                Assert.Single(h.Received());
                Assert.True(File.Exists(Path.Combine(h.ApiFolder, "profile.xml")));
            }
        }

        [Fact]
        public void NoUsableFolderPathRaisesFolderPathException()
        {
            using (var h = new Harness())
            {
                MessageClientConfiguration configuration = h.Configuration();
                configuration.FolderPath = null;
                // No PlatinumFolderPath is written here, so the failure is reported through
                // ExceptionEvent rather than thrown, and nothing is sent.
                h.Connect(configuration).Heartbeat();

                Harness.WaitFor(() => h.Exceptions.Count > 0);
                Assert.IsType<FolderPathException>(h.Exceptions[0]);
                Assert.Empty(h.Received());
            }
        }

        [Fact]
        public void IntegerSettingsFallBackToDefaultsAndBatchSizeIsCapped()
        {
            try
            {
                Harness.WriteSettings("BatchSize=100", "MaxStoredMessages=many");
                // 100 is capped to 30, and the unparsable many falls back to the default of 1000.
                Assert.Equal(30, SettingHelper.GetBatchSize());
                Assert.Equal(1000, SettingHelper.GetMaxStoredMessages());

                Harness.WriteSettings("BatchSize=7");
                // 7 lies under the cap and is kept as written.
                Assert.Equal(7, SettingHelper.GetBatchSize());
            }
            finally
            {
                // Removes the settings file from the working directory so these values cannot
                // affect other tests.
                File.Delete("Platinum.config");
            }
        }
    }
}
