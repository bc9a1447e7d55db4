/*
 * Runs a Windows Forms window that lists the files of a StalkerDB and extracts selected ones to
 * disk. The user enters a database directory and picks a language, then Update opens the database
 * into _db and refills the list. The Filter box narrows the list by case-insensitive substring.
 * Extract writes each selected entry under the output directory. Update and Extract are enabled
 * only while their directories exist, and Extract also needs a selection.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Stalker_Mod_Manager
{
    static class IEnumerableExtension
    {
        /// <summary>
        /// Calls f on each element with the running accumulator, in enumeration order, and returns
        /// the final accumulator. An empty sequence returns acc unchanged; for example, widths 30
        /// then 50 folded with Max from 0 give 50.
        /// </summary>
        public static T Fold<T>(this IEnumerable e, T acc, Func<object, T, T> f)
        {
            IEnumerator it = e.GetEnumerator();
            while(it.MoveNext()) acc = f(it.Current, acc);
            return acc;
        }
    }
    
    internal class MainForm : Form
    {
        /// <summary>
        /// The open database that OnUpdate lists and OnExtract reads. It is null when nothing has
        /// been opened or the last open threw.
        /// </summary>
        private StalkerDB _db;
        private string _dbPath;

        #region Windows Code

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.SetCompatibleTextRenderingDefault(false);
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        private TableLayoutPanel _bottomPanel;
        private TableLayoutPanel _controlsPanel;
        private Label _databaseLabel;
        private TextBox _databasePath;
        private Button _extractButton;
        private ListBox _fileView;
        private TextBox _filter;
        private Label _filterLabel;
        private TableLayoutPanel _filterPanel;
        private ComboBox _languageDropdown;
        private Label _outputLabel;
        private TextBox _outputPath;
        private TableLayoutPanel _parameterPanel;
        private Button _updateButton;

        private MainForm()
        {
            _db = null;
            _dbPath = null;
            
            InitializeComponent();
            // Must follow InitializeComponent, because it measures the language items added there.
            StretchComboBox(_languageDropdown);
        }

        #endregion Windows Code
        
        private void OnUpdate()
        {
            // Any failure while opening, including having no selected language, sets _db to null,
            // which leaves the list empty.
            try
            {
                Language language = (Language)_languageDropdown.Items[_languageDropdown.SelectedIndex];
                string path = _databasePath.Text;
                if (_dbPath == null || !string.Equals(_dbPath, path, StringComparison.OrdinalIgnoreCase)) 
                    _db = new StalkerDB(path, language.Code);
            }   
            catch(Exception)
            {
                _db = null;
            }

            // Suppresses repainting while the list is cleared and refilled.
            _fileView.BeginUpdate();
            _fileView.Items.Clear();

            if(_db != null)
            {
                // Both sides are upper-cased, so "cfg" matches "GAME.CFG". An empty filter lists
                // every file.
                string subset = _filter.Text.ToUpper();
                if(0 == subset.Length) 
                    foreach(string name in _db.GetFiles()) _fileView.Items.Add(name);
                else 
                    foreach (string name in _db.GetFiles()) 
                        if (name.ToUpper().Contains(subset))
                            _fileView.Items.Add(name);
            }

            _fileView.EndUpdate();
        }

        private void OnExtract()
        {
            // Each selected item's text is the in-database name passed to ExtractFile.
            if(_db != null) 
                foreach(object obj in _fileView.SelectedItems)
                    ExtractFile(_db, obj.ToString(), _outputPath.Text);
        }

        private void OnDatabasePathChanged()
        {
            // Update is enabled only while the typed path names an existing directory.
            _updateButton.Enabled = Directory.Exists(_databasePath.Text);
        }

        private void OnOutputPathChanged()
        {
            // Also runs on list selection changes, so Extract tracks both an existing output
            // directory and at least one selected file.
            _extractButton.Enabled = Directory.Exists(_outputPath.Text) && 0 < _fileView.SelectedItems.Count;
        }

        void InitializeComponent()
        {
            _bottomPanel = new TableLayoutPanel();
            _controlsPanel = new TableLayoutPanel();
            _databaseLabel = new Label();
            _databasePath = new TextBox();
            _extractButton = new Button();
            _fileView = new ListBox();
            _filter = new TextBox();
            _filterLabel = new Label();
            _filterPanel = new TableLayoutPanel();
            _languageDropdown = new ComboBox();
            _outputPath = new TextBox();
            _outputLabel = new Label();
            _parameterPanel = new TableLayoutPanel();
            _updateButton = new Button();
            _controlsPanel.SuspendLayout();
            _parameterPanel.SuspendLayout();
            SuspendLayout();

            _bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1F));
            _bottomPanel.RowStyles.Add(new RowStyle());
            _bottomPanel.RowStyles.Add(new RowStyle());
            _bottomPanel.Controls.Add(_filterPanel, 0, 0);
            _bottomPanel.Controls.Add(_controlsPanel, 0, 1);
            _bottomPanel.AutoSize = true;
            _bottomPanel.Dock = DockStyle.Bottom;

            _controlsPanel.ColumnStyles.Add(new ColumnStyle());
            _controlsPanel.ColumnStyles.Add(new ColumnStyle());
            _controlsPanel.RowStyles.Add(new RowStyle());
            _controlsPanel.Controls.Add(_updateButton, 0, 0);
            _controlsPanel.Controls.Add(_extractButton, 1, 0);
            _controlsPanel.AutoSize = true;

            _databaseLabel.AutoSize = true;
            _databaseLabel.Text = "Database";
            _databaseLabel.Anchor = AnchorStyles.Left;

            _databasePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _databasePath.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            _databasePath.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _databasePath.TextChanged += (s, r) => OnDatabasePathChanged();

            _extractButton.AutoSize = true;
            _extractButton.Enabled = false;
            _extractButton.Text = "Extract selected";
            _extractButton.Click += (s, r) => OnExtract();

            _fileView.Dock = DockStyle.Fill;
            _fileView.IntegralHeight = false;
            _fileView.SelectionMode = SelectionMode.MultiExtended;
            _fileView.Sorted = false;
            _fileView.SelectedValueChanged += (s, r) => OnOutputPathChanged();

            _filter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _filterLabel.Anchor = AnchorStyles.Left;
            _filterLabel.AutoSize = true;
            _filterLabel.Text = "Filter";

            _filterPanel.ColumnStyles.Add(new ColumnStyle());
            _filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1F));
            _filterPanel.RowStyles.Add(new RowStyle());
            _filterPanel.Controls.Add(_filterLabel, 0, 0);
            _filterPanel.Controls.Add(_filter, 1, 0);
            _filterPanel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _filterPanel.AutoSize = true;

            _languageDropdown.Items.Add(new Language("en", "English"));
            _languageDropdown.Items.Add(new Language("ru", "Russian"));
            _languageDropdown.Anchor = AnchorStyles.Left;
            _languageDropdown.DropDownStyle = ComboBoxStyle.DropDownList;
            _languageDropdown.SelectedIndex = 0;

            _outputLabel.Anchor = AnchorStyles.Left;
            _outputLabel.AutoSize = true;
            _outputLabel.Text = "Output";

            _outputPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _outputPath.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            _outputPath.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _outputPath.TextChanged += (s, r) => OnOutputPathChanged();

            _parameterPanel.Dock = DockStyle.Top;
            _parameterPanel.AutoSize = true;
            _parameterPanel.ColumnStyles.Add(new ColumnStyle());
            _parameterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1F));
            _parameterPanel.ColumnStyles.Add(new ColumnStyle());
            _parameterPanel.RowStyles.Add(new RowStyle());
            _parameterPanel.RowStyles.Add(new RowStyle());
            _parameterPanel.Controls.Add(_databaseLabel, 0, 0);
            _parameterPanel.Controls.Add(_databasePath, 1, 0);
            _parameterPanel.Controls.Add(_languageDropdown, 2, 0);
            _parameterPanel.Controls.Add(_outputLabel, 0, 1);
            _parameterPanel.Controls.Add(_outputPath, 1, 1);

            _updateButton.AutoSize = true;
            _updateButton.Enabled = false;
            _updateButton.Text = "Update";
            _updateButton.Click += (s, r) => OnUpdate();

            Controls.Add(_fileView);
            Controls.Add(_parameterPanel);
            Controls.Add(_bottomPanel);
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 396);
            Padding = new Padding(12);
            Text = Application.ProductName;

            _controlsPanel.ResumeLayout(false);
            _controlsPanel.PerformLayout();
            _parameterPanel.ResumeLayout(false);
            _parameterPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Sets the width to the widest item's measured text width, rounded up, plus a fixed 20
        /// pixels; for example, 41.2 and 47.6 give 48 + 20 = 68.
        /// </summary>
        void StretchComboBox(ComboBox box)
        {
            using(var g = CreateGraphics())
            {
                Font font = box.Font;
                int padding = 20;

                box.Width = padding + box.Items.Fold(0, (item, width) => Math.Max(width, ItemWidth(item)));

                int ItemWidth(object item)
                {
                    return (int) Math.Ceiling(g.MeasureString(item.ToString(), font).Width);
                }
            }
        }

        static void ExtractFile(StalkerDB db, string file, string outputDir)
        {
            // Reads once into a buffer sized to the entry length and writes only the count
            // actually returned.
            void StreamCopy(StalkerDBStream inStream, FileStream outStream)
            {
                var content = new byte[inStream.Length];
                int actual = inStream.Read(content, 0, content.Length);
                outStream.Write(content, 0, actual);
            }

            // Errors are swallowed here; if the directory is still missing, File.Create throws
            // instead.
            void CreateParentDirectory(string path)
            {
                try
                {
                    DirectoryInfo directory = Directory.GetParent(path);
                    Directory.CreateDirectory(directory.FullName);
                }
                catch (Exception)
                { }
            }

            // An empty output directory means the current directory. An entry whose normalized
            // path leaves the base is skipped silently; for example, base C:\out with "..\x.txt"
            // resolves to C:\x.txt and returns.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(outputDir) ? "." : outputDir);
            string outPath = Path.GetFullPath(Path.Combine(basePath, file));
            // The trailing separator stops a sibling such as C:\out2 from passing as inside
            // C:\out.
            string basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? basePath
                : basePath + Path.DirectorySeparatorChar;
            if (!outPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                return;

            using(StalkerDBStream input = db.OpenRead(file))
            {
                // Zero-length entries create neither a file nor a directory.
                if(0 != input.Length)
                {
                    CreateParentDirectory(outPath);
                    
                    using(FileStream output = File.Create(outPath))
                    {
                        StreamCopy(input, output);
                    }
                }
            }
        }
    }
}
