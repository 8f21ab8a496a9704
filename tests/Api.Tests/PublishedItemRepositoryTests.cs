/*
 * Tests the published item repository against AppControl.ini. The constructor restores the shipped
 * files, appends App6 to App8 and reloads the shared singleton, so each test starts from the same
 * layout. Most tests change the repository, then check both its in-memory index and the file as
 * read afresh by IniValue. Because the singleton and the files are shared, these tests depend on
 * test parallelization being off.
 */
using System.Collections.Generic;
using System.Linq;
using Api.Applications.Repository;
using Xunit;

namespace Api.Tests
{
    public class PublishedItemRepositoryTests
    {
        /// <summary>
        /// The instance is the shared singleton, so only the Reload in the constructor clears what
        /// an earlier test changed.
        /// </summary>
        private readonly PublishedItemRepository repository = PublishedItemRepository.Instance;

        public PublishedItemRepositoryTests()
        {
            ProductFiles.Reset();
            // App6 and App7 sit in folder Tools and share user bob and group g1; only App6 has
            // server s1; App8 is top-level with all_users=yes.
            ProductFiles.WriteAppControlIni(
                "[App6]\nappname=Editor\npath=/usr/bin/editor\nfolder=Tools\nusers=bob\ngroups=g1\nservers=s1\nall_users=no\n" +
                "[App7]\nappname=Viewer\npath=/usr/bin/viewer\nfolder=Tools\nusers=bob\ngroups=g1\nall_users=no\n" +
                "[App8]\nappname=Calc\npath=/usr/bin/calc\nusers=alice\nall_users=yes\n");
            repository.Reload();
        }

        private static string IniValue(int n, string key)
        {
            // Parses the file on every call, so the checks see what was saved to disk and not the
            // repository's memory.
            return new AppControlIni().Data["App" + n][key];
        }

        [Fact]
        public void GetAll_gives_the_top_level_items_or_the_items_of_a_folder()
        {
            // Top-level keys keep file order, and Tools takes the place of its first application,
            // App6; App6 and App7 appear only inside the folder.
            Assert.Equal(new[] { "App1", "App2", "App3", "App4", "App5", "Tools", "App8" }, repository.GetAll(null).Keys);
            Assert.Equal(new[] { "Parent", "App6", "App7" }, repository.GetAll("Tools").Keys);
            // A folder listing always starts with "Parent", so an unknown folder still gives that
            // one entry.
            Assert.Equal(new[] { "Parent" }, repository.GetAll("Unknown").Keys);
            Assert.Contains("App8", repository.AllUserApplications);
        }

        [Fact]
        public void GetAllAssignedTo_gives_the_applications_of_a_user_a_group_or_a_server()
        {
            Assert.Equal(new[] { "Editor", "Viewer" }, repository.GetAllAssignedTo(new Assignment { Name = "bob", Type = AssignmentType.User }).Select(item => item.Name));
            Assert.Equal(new[] { "Editor" }, repository.GetAllAssignedTo(new Assignment { Name = "s1", Type = AssignmentType.Server }).Select(item => item.Name));
            // bob is assigned as a user, so looking him up as a group finds nothing.
            Assert.Empty(repository.GetAllAssignedTo(new Assignment { Name = "bob", Type = AssignmentType.Group }));
        }

        [Fact]
        public void Add_into_a_folder_takes_the_folder_users_and_groups()
        {
            // Notes has no users or groups of its own and becomes App9, the next free number; it
            // inherits bob and g1 from Tools.
            repository.Add(new PublishedApplication { Name = "Notes", Path = "/usr/bin/notes", Folder = "Tools" });

            Assert.Equal("bob", IniValue(9, "users"));
            Assert.Equal("g1", IniValue(9, "groups"));
            Assert.Contains("App9", repository.GetAll("Tools").Keys);
            Assert.Empty(repository.GetAssignementsOfFolder("Unknown"));
        }

        [Fact]
        public void TrySetIniValue_keeps_a_quoted_cmdline_as_set_through_later_writes()
        {
            // The value is quoted because it contains a space; the later write to another key of
            // App6 must leave those quotes intact in memory and on disk.
            Assert.True(repository.TrySetIniValue("App6", "cmdline", "\"/opt/my app/run\""));
            Assert.True(repository.TrySetIniValue("App6", "startup", "/opt"));

            Assert.True(repository.TryGetIniValue("App6", "cmdline", out string cmdline));
            Assert.Equal("\"/opt/my app/run\"", cmdline);
            Assert.Equal("\"/opt/my app/run\"", IniValue(6, "cmdline"));
        }

        [Fact]
        public void Update_of_an_application_writes_it_and_reindexes_its_users()
        {
            var calc = new PublishedApplication((PublishedApplication)repository.Items["App8"]) { Name = "Calculator" };
            calc.Users = new HashSet<string> { "bob" };

            // The update rewrites the App8 section and moves App8 from alice's index to bob's.
            repository.Update(calc);

            Assert.Equal("Calculator", IniValue(8, "appname"));
            Assert.Equal("bob", IniValue(8, "users"));
            Assert.Contains("App8", repository.AssignedUsers["bob"].AssociatedApplicationNames);
            Assert.DoesNotContain("App8", repository.AssignedUsers["alice"].AssociatedApplicationNames);
        }

        [Fact]
        public void Update_of_a_folder_with_a_new_name_renames_it()
        {
            // Folders are stored under the key from GetFolderKey, not under their bare name.
            var tools = (PublishedFolder)repository.Items[PublishedItemRepository.GetFolderKey("Tools")];
            tools.NewName = "Utilities";

            repository.Update(tools);

            // Renaming rewrites the folder= value of each contained application, so App6 now names
            // the new folder.
            Assert.Equal("Utilities", IniValue(6, "folder"));
            Assert.Equal(new[] { "Parent", "App6", "App7" }, repository.GetAll("Utilities").Keys);
            Assert.DoesNotContain("Tools", repository.FolderNames);
        }

        [Fact]
        public void Remove_deletes_the_section_and_renumbers_those_after_it()
        {
            // After the removal App7 becomes App6 and App8 becomes App7, in the file and in the
            // keys of Items.
            repository.Remove("App6");

            Assert.Equal("Viewer", IniValue(6, "appname"));
            Assert.Equal("Calc", IniValue(7, "appname"));
            Assert.False(new AppControlIni().Data.Sections.ContainsSection("App8"));
            Assert.Equal("Viewer", repository.Items["App6"].Name);
        }

        [Fact]
        public void RemoveEmptyFolder_removes_only_an_empty_folder()
        {
            // Updating a folder that does not exist creates it as an empty virtual folder with no
            // application.
            repository.Update(new PublishedFolder { Name = "Empty" });
            Assert.Contains("Empty", repository.EmptyVirtualFolderNames);

            repository.RemoveEmptyFolder("Empty");
            // Tools still holds App6 and App7, so this call leaves it in place.
            repository.RemoveEmptyFolder("Tools");

            Assert.DoesNotContain("Empty", repository.FolderNames);
            Assert.Contains("Tools", repository.FolderNames);
        }

        [Fact]
        public void Reorder_moves_an_application_above_a_folder_and_renumbers()
        {
            // The -1 position places App8 above Tools; Calc then takes number 6 and the two Tools
            // applications move down to 7 and 8.
            repository.Reorder(new List<SectionObject> { new SectionObject { Name = "App8", Type = SectionObjectType.Application } },
                               new SectionObject { Name = "Tools", Type = SectionObjectType.Folder }, -1);

            Assert.Equal("Calc", IniValue(6, "appname"));
            Assert.Equal("Editor", IniValue(7, "appname"));
            Assert.Equal("Viewer", IniValue(8, "appname"));
        }

        [Fact]
        public void Reorder_above_a_folder_takes_its_lowest_application_number()
        {
            // Replaces the appended sections: Calc (App6) is top-level, Editor (App7) is in Tools,
            // and Notes (App8) is top-level.
            ProductFiles.WriteAppControlIni("[App6]\nappname=Calc\n[App7]\nappname=Editor\nfolder=Tools\n[App8]\nappname=Notes\n");
            repository.Reload();
            var tools = (PublishedFolder)repository.Items[PublishedItemRepository.GetFolderKey("Tools")];
            // Adding App6 and updating moves Calc into Tools, so the folder's lowest number
            // becomes 6 instead of 7.
            tools.ContainedApplicationSectionNames.Add("App6");
            repository.Update(tools);

            repository.Reorder(new List<SectionObject> { new SectionObject { Name = "App8", Type = SectionObjectType.Application } },
                               new SectionObject { Name = "Tools", Type = SectionObjectType.Folder }, -1);

            // Notes takes 6, the folder's lowest number, not 7, and Calc moves down to 7.
            Assert.Equal("Notes", IniValue(6, "appname"));
            Assert.Equal("Calc", IniValue(7, "appname"));
        }
    }
}
