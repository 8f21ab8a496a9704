/*
 * Tests ApplicationIni and AppControlIni against the AppControl.ini of the product folder, which
 * ProductFiles resets before every test. Most tests write a file through ProductFiles, call one
 * operation and then check either the file's text or what GetApps reads back. The expectations
 * show five shipped applications, with added ones numbered from App6 unless the list is rebuilt
 * from App1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Api.Tests
{
    public class AppControlIniTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from the reset files.
        /// </summary>
        public AppControlIniTests()
        {
            ProductFiles.Reset();
        }

        private static List<string> AppNames()
        {
            return ApplicationIni.GetApps().Select(app => app.appname).ToList();
        }

        [Fact]
        public void GetApps_lists_the_shipped_applications()
        {
            Assert.Equal(new[] { "Desktop", "Taskbar", "Floating Panel", "Application Panel", "Folder" }, AppNames());
        }

        [Fact]
        public void RemoveApps_removes_every_application_and_AddApps_adds_them_from_App1()
        {
            // App6 and App7 give RemoveApps applications beyond the shipped ones to remove as
            // well.
            ProductFiles.WriteAppControlIni("[App6]\nappname=Editor\n[App7]\nappname=Viewer\n");

            ApplicationIni.RemoveApps();
            Assert.DoesNotContain("[App", ProductFiles.ReadAppControlIni());
            Assert.Empty(ApplicationIni.GetApps());

            ApplicationIni.AddApps(new List<ApplicationIni>
            {
                new ApplicationIni { appname = "Editor", path = "/usr/bin/editor", users = "bob" },
                new ApplicationIni { appname = "Viewer", path = "/usr/bin/viewer" },
            });
            var apps = ApplicationIni.GetApps();
            Assert.Equal(new[] { "Editor", "Viewer" }, apps.Select(app => app.appname));
            Assert.Equal("bob", apps[0].users);
            // After the removal, the first added application is written as App1.
            Assert.Contains("[App1]", ProductFiles.ReadAppControlIni());
        }

        [Fact]
        public void Modify_stores_a_quoted_cmdline_doubled_and_reads_it_back_single()
        {
            // The file must hold the quoted value with its quotes doubled, while a new
            // AppControlIni reads it back in the single form.
            AppControlIni.Modify(data => data["App1"]["cmdline"] = "\"/opt/my app/run\"");

            Assert.Contains("cmdline=\"\"/opt/my app/run\"\"", ProductFiles.ReadAppControlIni());
            Assert.Equal("\"/opt/my app/run\"", new AppControlIni().Data["App1"]["cmdline"]);
        }

#pragma warning disable CS0618 // Write is obsolete, but still called by the repository and AddApps
        [Fact]
        public void Write_removes_the_sections_and_keys_removed_in_memory_and_keeps_those_added_to_the_file()
        {
            // The instance reads the file before Modify adds App8, so App8 exists only on disk.
            // Write must keep it while still applying the removal of App7 and of App6's path made
            // in memory.
            ProductFiles.WriteAppControlIni("[App6]\nappname=A\npath=/a\n[App7]\nappname=B\n");
            var ini = new AppControlIni();
            AppControlIni.Modify(data => data.Sections.AddSection("App8"));

            ini.Data.Sections.RemoveSection("App7");
            ini.Data["App6"].RemoveKey("path");
            ini.Write();

            var saved = new AppControlIni().Data;
            Assert.False(saved.Sections.ContainsSection("App7"));
            Assert.False(saved["App6"].ContainsKey("path"));
            Assert.True(saved.Sections.ContainsSection("App8"));
        }

        [Fact]
        public void Write_gives_up_on_an_error_when_no_user_can_answer()
        {
            var ini = new AppControlIni();
            // Deleting the file makes Write hit an error; the test only requires Write to return
            // within ten seconds, as no user is there to answer.
            File.Delete(Product.AppControlIniFilePath);

            Assert.True(Task.Run(() => ini.Write()).Wait(10000));
        }
#pragma warning restore CS0618

        [Fact]
        public void Cmdline_escaping_leaves_unquoted_and_lone_quote_values()
        {
            // A value not wrapped in quotes and a lone quote come back unchanged from escaping,
            // and "x" unescapes to itself.
            Assert.Equal("a \"b\"", AppControlIni.EscapeForAutoItIniRead("a \"b\""));
            Assert.Equal("\"", AppControlIni.EscapeForAutoItIniRead("\""));
            Assert.Equal("\"x\"", AppControlIni.UnescapeForAutoItIniRead("\"x\""));
        }

        [Fact]
        public void Clean_renumbers_and_drops_an_empty_application_with_those_after_it()
        {
            // Clean renumbers Editor from App9 to App6. The empty appname of App12 ends the list,
            // so it and Viewer are dropped, leaving no App7 and Editor as the last name.
            ProductFiles.WriteAppControlIni("[App9]\nappname=Editor\n[App12]\nappname=\n[App15]\nappname=Viewer\n");

            AppControlIni.Clean();

            string ini = ProductFiles.ReadAppControlIni();
            Assert.Contains("[App6]", ini);
            Assert.DoesNotContain("[App7]", ini);
            Assert.Equal("Editor", AppNames().Last());
        }

        [Fact]
        public void Reorder_moves_a_section_up_to_the_reference_position()
        {
            ProductFiles.WriteAppControlIni("[App6]\nappname=A\n[App7]\nappname=B\n[App8]\nappname=C\n");

            // With reference position 6, App8's application moves ahead of A and B; Skip(5) passes
            // over the shipped five.
            AppControlIni.Reorder(new List<string> { "App8" }, 6, -1);

            Assert.Equal(new[] { "C", "A", "B" }, AppNames().Skip(5));
        }

        [Fact]
        public void GetAppsGreaterThan_gives_the_applications_after_the_fixed_ones()
        {
            ProductFiles.WriteAppControlIni("[App6]\nappname=A\n[App7]\nappname=B\n");

            // With 5 as the bound, only App6 and App7 are returned.
            Assert.Equal(new[] { "A", "B" }, AppControlIni.GetAppsGreaterThan(5).Select(app => app.appname));
        }
    }
}
