using System;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Extra;
using Xunit;

namespace Goldfish.Tests
{
    public class CoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "GoldfishCoreTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FormStateStore_KeepsValuesBetweenRunsPerWindow()
        {
            FormStateStore main = new FormStateStore("NoiseTools_Main", folder);
            main.Load();
            Assert.Empty(main.State);
            main.State["Left"] = "120";
            main.State["Types"] = "[\"a\", \"<b>&\"]";
            main.Save();

            FormStateStore again = new FormStateStore("NoiseTools_Main", folder);
            again.State["Stale"] = "x";
            again.Load();
            Assert.Equal(2, again.State.Count);
            Assert.Equal("120", again.State["Left"]);
            Assert.Equal("[\"a\", \"<b>&\"]", again.State["Types"]);

            FormStateStore other = new FormStateStore("AdvancedExport", folder);
            other.Load();
            Assert.Empty(other.State);
        }

        [Fact]
        public void CommonTasks_ListsSpecialThenMostUsedAndKeepsCounts()
        {
            CommonTasks tasks = new CommonTasks(folder);
            tasks.Load();
            CommonTasks.AddDefaultTask("Databases", "mainWindow", "Manage database", "", "database", 2);
            CommonTasks.AddDefaultTask("Download", "", "Download", "", "download", 6);
            CommonTasks.AddUpdateTask("Download", "", "Download", "", "download");
            CommonTasks.AddSpecialTask("TaskClockChange", null, "Check clock", null, "warning");
            Assert.Equal(new[] { "TaskClockChange", "Download", "Databases" }, tasks.TopList.Select(t => t.Name).ToArray());

            CommonTasks.RemoveTask(tasks.TopList[0]);
            tasks.Save();

            CommonTasks next = new CommonTasks(folder);
            next.Load();
            Assert.Equal(new[] { "Download", "Databases" }, next.TopList.Select(t => t.Name).ToArray());
            Assert.Equal(1, next.TopList[0].Count);
            Assert.Equal("mainWindow", next.TopList[1].Extra);
        }
    }
}
