/*
 * Drives the main form through reflection against archive folders under data beside the test
 * binaries. Open creates and shows the non-public MainForm, Get reaches its private controls by
 * field name, and Update fills in path, language and filter, clicks update and returns the listed
 * names. The tests check button enabling, listing per language, filtering and extraction, and one
 * reads StalkerDB and StalkerDBStream directly. Parallel test runs are disabled for the assembly,
 * so the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Stalker_Mod_Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stalker_Mod_Manager.Tests
{
    public class MainFormTests
    {
        static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        static readonly char S = Path.DirectorySeparatorChar;

        /// <summary>
        /// MainForm is found by name in the assembly that holds StalkerDBStream, and the true
        /// argument allows a non-public constructor.
        /// </summary>
        static Form Open()
        {
            Type type = typeof(StalkerDBStream).Assembly.GetType("Stalker_Mod_Manager.MainForm");
            var form = (Form)Activator.CreateInstance(type, true);
            form.Show();
            return form;
        }

        /// <summary>
        /// A wrong field name makes GetField return null, so the call throws.
        /// </summary>
        static T Get<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// All settings are applied before the click, so the listing reflects them. Language index
        /// 0 lists the en data and index 1 the ru data, while en with index 1 lists nothing.
        /// </summary>
        static string[] Update(Form form, string folder, int language, string filter = "")
        {
            Get<TextBox>(form, "_databasePath").Text = Path.Combine(Data, folder);
            Get<ComboBox>(form, "_languageDropdown").SelectedIndex = language;
            Get<TextBox>(form, "_filter").Text = filter;
            Get<Button>(form, "_updateButton").PerformClick();
            return Get<ListBox>(form, "_fileView").Items.Cast<string>().ToArray();
        }

        /// <summary>
        /// Expected names are written with backslashes and converted to the separator that
        /// StalkerDB stores.
        /// </summary>
        static string P(string name)
        {
            return name.Replace('\\', S);
        }

        [Fact]
        public void StartEnablesUpdateOnlyForAnExistingFolder()
        {
            using(Form form = Open())
            {
                var update = Get<Button>(form, "_updateButton");
                Assert.Equal("Stalker Mod Manager", form.Text);
                Assert.False(update.Enabled);
                Get<TextBox>(form, "_databasePath").Text = Path.Combine(Data, "missing");
                Assert.False(update.Enabled);
                Get<TextBox>(form, "_databasePath").Text = Path.Combine(Data, "en");
                Assert.True(update.Enabled);
            }
        }

        [Fact]
        public void UpdateListsTheArchivesReadWithTheChosenLanguage()
        {
            using(Form form = Open())
            {
                // Names appear in the form's listing order, and folder entries end with a
                // separator.
                string[] expected =
                {
                    @"config\", @"config\system.ltx", @"config\weathers\", @"config\weathers\default.ltx", @"scripts\",
                    @"scripts\_g.script", @"..\outside.txt", @"textures\", @"textures\ui\", @"textures\ui\ui_icons.dds"
                };
                Assert.Equal(expected.Select(P), Update(form, "en", 0));
                Assert.Empty(Update(form, "en", 1));

                string[] russian = Update(form, "ru", 1);
                Assert.Equal(403, russian.Length);
                Assert.Contains(P(@"config\localization.ltx"), russian);
                Assert.Equal(400, russian.Count(name => name.StartsWith(P(@"levels\l")) && name.Contains(".part")));
                Assert.Equal(P(@"levels\l00\level.part0399"), russian.Last());
            }
        }

        [Fact]
        public void UpdateWithAFilterListsOnlyMatchingNames()
        {
            using(Form form = Open())
            {
                // A filter in upper case still matches the lower-case .ltx names.
                Assert.Equal(new[] { P(@"config\system.ltx"), P(@"config\weathers\default.ltx") }, Update(form, "en", 0, "LTX"));
            }
        }

        [Fact]
        public void ExtractWritesTheSelectedFilesInsideTheOutputFolder()
        {
            // Out sits inside a fresh temporary root, so any file written beside out would show up
            // too.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            try
            {
                using(Form form = Open())
                {
                    var extract = Get<Button>(form, "_extractButton");
                    var files = Get<ListBox>(form, "_fileView");
                    int count = Update(form, "en", 0).Length;

                    Get<TextBox>(form, "_outputPath").Text = output;
                    // Extract stays disabled until files are selected, even with an output path
                    // set.
                    Assert.False(extract.Enabled);
                    for(int i = 0; i < count; i++) files.SetSelected(i, true);
                    Assert.True(extract.Enabled);
                    extract.PerformClick();
                }

                Assert.Equal("fov = 67.5\n", File.ReadAllText(Path.Combine(output, P(@"config\system.ltx"))));
                byte[] icons = Encoding.ASCII.GetBytes("DDS ").Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();
                Assert.Equal(icons, File.ReadAllBytes(Path.Combine(output, P(@"textures\ui\ui_icons.dds"))));
                // Every file below root, not only below out, is listed relative to root in ordinal
                // order. Only the four stored files appear, so the folder entries and the
                // ..\outside.txt entry write nothing.
                string[] written = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                Assert.Equal(new[] { @"out\config\system.ltx", @"out\config\weathers\default.ltx", @"out\scripts\_g.script", @"out\textures\ui\ui_icons.dds" }.Select(P), written);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The stored file holds 260 bytes, "DDS " followed by the values 0 to 255, so the byte at
        /// position n from 4 on equals n - 4. A read past the end returns 0, and a read 4 bytes
        /// from the end returns 4 even when 10 are asked for. Seeking 4 from Begin and then 2 from
        /// Current lands on position 6, whose byte is 2.
        /// </summary>
        [Fact]
        public void StreamReadsAndSeeksWithinTheStoredFile()
        {
            var db = new StalkerDB(Path.Combine(Data, "en"), "en");
            using(StalkerDBStream stream = db.OpenRead(P(@"textures\ui\ui_icons.dds")))
            {
                var buffer = new byte[1000];
                Assert.Equal(260, stream.Read(buffer, 0, buffer.Length));
                Assert.Equal(0, stream.Read(buffer, 0, buffer.Length));

                stream.Seek(-4, SeekOrigin.End);
                Assert.Equal(4, stream.Read(buffer, 0, 10));
                Assert.Equal(new byte[] { 252, 253, 254, 255 }, buffer.Take(4));

                stream.Seek(4, SeekOrigin.Begin);
                stream.Seek(2, SeekOrigin.Current);
                Assert.Equal(6, stream.Position);
                stream.Read(buffer, 0, 1);
                Assert.Equal(2, buffer[0]);

                stream.Position = 0;
                stream.Read(buffer, 0, 4);
                Assert.Equal("DDS ", Encoding.ASCII.GetString(buffer, 0, 4));
            }
        }
    }
}
