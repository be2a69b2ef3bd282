/*
 * Provides a WPF user control, bound to itself, that holds the settings for building a texture
 * page: output folder, file name, extension, input and output resolution, preview size and UV
 * tolerance. Each bound property setter raises PropertyChanged so the view refreshes, and some
 * setters cascade: setting InputResolution rebuilds the display string and the scaled output list
 * and then resets the resolution choice, while setting PreviewIndex recomputes ThumbnailHeight.
 * The factors array ties together the output list, ResolutionIndex and GetOutputResolution. Button
 * clicks and edits to the name or extension reach the host through the ButtonClicked and
 * PathChanged events, and GetTPagePath joins folder, name and extension into one path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;


namespace TPage
{
    /// <summary>
    /// Interaction logic for TPageToolUI.xaml
    /// </summary>
    public partial class TPagerWindow : UserControl, INotifyPropertyChanged
    {
        #region Data bind properties
        // directory
        private string _Directory;
        public string Directory
        {
            set
            {
                _Directory = value;
                this.RaisePropertyChanged("Directory");
            }
            get
            {
                
                return _Directory;
            }
        }

        // filename
        private string _FileName;
        public string FileName
        {
            set
            {
                _FileName = value;
                this.RaisePropertyChanged("FileName");
                
            }
            get
            {
                return _FileName;
            }
        }

        // info text
        private string _InfoText;
        public string InfoText
        {
            set
            {
                _InfoText = value;
                this.RaisePropertyChanged("InfoText");

            }
            get
            {
                return _InfoText;
            }
        }

        // combo box extensions
        public ObservableCollection<string> Extensions
        {
            // This auto-property raises no PropertyChanged, so the view only sees Add, Remove and
            // Clear on the collection it first bound to, not a replacement collection.
            get;
            set;
        }

        // resolution
        private short[] _InputResolution;
        public short[] InputResolution
        {
            // The order matters: the output list is rebuilt from the new size before
            // ResolutionIndex is set to 2. Index 2 selects factor 1, so the full input size
            // becomes the default output.
            set 
            { 
                _InputResolution = value;
                this.RaisePropertyChanged("InputResolution");
                SetInputResolutionString();
                SetOutputResolutions();
                ResolutionIndex = 2;
                
            }
            get { return _InputResolution; }
            
        }

        private string _InputResolutionString;
        public string InputResolutionString
        {
            set
            {
                _InputResolutionString = value;
                this.RaisePropertyChanged("InputResolutionString");
            }
            get { return _InputResolutionString; }
        }

        // function call
        public void SetInputResolutionString()
        {
            // The display string falls back to "none" when the array is null or either dimension
            // is not positive, for example {0, 512}.
            if (InputResolution != null)
            {
            if ((InputResolution[0] > 0) && (InputResolution[1] > 0))
            {
                // For {1024, 512} this gives "1024 x 512".
                InputResolutionString =  InputResolution[0].ToString() + " x " + InputResolution[1].ToString();
            }
            else
                InputResolutionString = "none";
            }
        
            else
                InputResolutionString = "none";
        }

        //thumbnail texture
        private string _TexturePreview;
        public string TexturePreview
        {
            set
            {
                _TexturePreview = value;
                this.RaisePropertyChanged("TexturePreview");
            }
            get
            {
                return _TexturePreview;
            }
        }

        // preview sizes for combobox
        private ObservableCollection<string> _PreviewSizes;

        public ObservableCollection<string> PreviewSizes
        {
            set
            {
                _PreviewSizes = value;
                this.RaisePropertyChanged("PreviewSizes");
            }
            get
            {
                return _PreviewSizes;
            }
        }

        // preview index (small, medium, large, xl)
        private int _PreviewIndex;
        public int PreviewIndex
        {
            set
            {
                _PreviewIndex = value;
                this.RaisePropertyChanged("PreviewIndex");
                // Every assignment, even of the same value, recomputes ThumbnailHeight from the
                // new index.
                SetThumbnailHeight();
            }
            get
            {
                return _PreviewIndex;
            }
        }

        // function calls
        double [] factors = { .25, .5, 1 };

        public ObservableCollection<string> OutputResolutions
        {
            set
            {
                _OutputResolutions = value;
                this.RaisePropertyChanged("OutputResolutions");
            }
            get
            {
                return _OutputResolutions;
            }
        }

        // resolution formatting
        public void SetOutputResolutions()
        {
            // A new collection is assigned rather than the old one being cleared, so the setter's
            // PropertyChanged rebinds the view to the fresh list.
            OutputResolutions = new ObservableCollection<string>();
            
            foreach(var factor in factors)
            {
                // Each factor scales both dimensions as doubles, one entry per factor in factors
                // order. For {1024, 512} the list is "256 x 128", "512 x 256", "1024 x 512". An
                // odd size such as 1023 gives "255.75" at factor .25.
                OutputResolutions.Add((factor * InputResolution[0]).ToString()
                    + " x " + (factor * InputResolution[1]).ToString());
                    
            }

        }

        private ObservableCollection<string> _OutputResolutions;

        private short _ResolutionIndex;
        /// <summary>
        /// This value is used directly as an index into factors, so only 0, 1 and 2 select a
        /// factor.
        /// </summary>
        public short ResolutionIndex
        {
            set
            {
                _ResolutionIndex = value;
                this.RaisePropertyChanged("ResolutionIndex");
            }
            get
            {
                return _ResolutionIndex;
            }
        }

        // function call
        public Point GetOutputResolution()
        {
            // This uses the same factor as the list entry at ResolutionIndex. Index 1 with {1024,
            // 512} returns X = 512, Y = 256.
            return new Point
            {
                X = factors[ResolutionIndex] * InputResolution[0],
                Y = factors[ResolutionIndex] * InputResolution[1]
             };
        }

        public double GetResolutionFactor()
        {
            return factors[ResolutionIndex];
        }

        //fix uvs
        private double _ToleranceValue;
        /// <summary>
        /// The constructor defaults this to 0.001.
        /// </summary>
        public double ToleranceValue
        {
            set
            {
                _ToleranceValue = value;
                this.RaisePropertyChanged("ToleranceValue");
            }
            get
            {
                return _ToleranceValue;
            }
        }

        /// <summary>
        /// Unlike its neighbours, this auto-property raises no change notification.
        /// </summary>
        public bool FixBorderChecked
        {
            set;
            get;
        }

        // viewmodel
        private bool _ApplyEnabled;
        public bool ApplyEnabled
        {
            set
            {
                _ApplyEnabled = value;
                this.RaisePropertyChanged("ApplyEnabled");
            }
            get
            {
                return _ApplyEnabled;
            }
        }

        private bool _GenerateEnabled;
        public bool GenerateEnabled
        {
            set
            {
                _GenerateEnabled = value;
                this.RaisePropertyChanged("GenerateEnabled");
            }
            get
            {
                return _GenerateEnabled;
            }
        }

        // function call
        public void SetThumbnailHeight()
        {
            // The index selects one of four heights in the same order as PreviewSizes, so "large"
            // (index 2) gives 1024.
            int[] heights = { 256, 512, 1024, 2048 };
            ThumbnailHeight = heights[PreviewIndex];

        }

        private int _ThumbnailHeight;
        public int ThumbnailHeight
        {
            set
        {
            _ThumbnailHeight = value;
            this.RaisePropertyChanged("ThumbnailHeight");
            }
            get
            {
            return _ThumbnailHeight;
            }
        }

        
        #endregion

        #region Interface Methods

        // notify of property change
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string PropertyName)
        {
            // This null check is needed because setters run in the constructor before any binding
            // has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        //button hook
        public event RoutedEventHandler ButtonClicked = delegate {};

        /// <summary>
        /// Generate and Apply both raise this one event. The host tells them apart by the sender.
        /// </summary>
        void Button_ClickEvent(object sender, RoutedEventArgs e)
        {
           ButtonClicked(sender, e);
        }

        /// <summary>
        /// Initialising to an empty delegate lets both PathChanged and ButtonClicked be invoked
        /// without a null check when the host has not subscribed.
        /// </summary>
        public event RoutedEventHandler PathChanged = delegate { };

        #endregion


        #region Constructor

        public TPagerWindow()
        {
            
            // The defaults are assigned before DataContext, and PreviewSizes is set before
            // PreviewIndex, so the cascade from PreviewIndex = 0 leaves ThumbnailHeight at 256
            // from the start.
            InitializeComponent();
            InfoText = "Status: ready";
            ToleranceValue = 0.001;
            Extensions = new ObservableCollection<string>{ ".bmp", ".tif" };
            FileName = "TPage_Filename";
            Directory = @"C:\temp\max\LOD";
            GenerateEnabled = true;
            PreviewSizes = new ObservableCollection<string>{"small","medium","large","xl"};
            PreviewIndex = 0;
            // The control is its own data source, so the XAML bindings resolve against the
            // properties above.
            this.DataContext = this;
        }
        #endregion

        #region Utility Functions

        //directory path
        private void PathButton_Click(object sender, RoutedEventArgs e)
        {
            // This uses the Windows Forms folder picker and opens it at the current Directory.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = Directory;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            // Directory changes only when the user confirms. The new value raises PropertyChanged
            // but not PathChanged.
            if (result == System.Windows.Forms.DialogResult.OK)
                Directory = dialog.SelectedPath;
        }

        private void ExtensionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This forwards the combo's own sender and arguments, so the host sees which control
            // changed.
            PathChanged(sender, e);

        }

        public void PopulateComboBox(ObservableCollection<string> Combo, string[] Data)
        {
            // The collection is emptied before refilling, so it ends up holding exactly the items
            // of Data in their order.
            Combo.Clear();
                foreach (string S in Data)
                    Combo.Add(S);
            
            
        }

        public string[] CollectionToArray(ObservableCollection<string> collection)
        {
            // The LINQ call copies the items into a new array, so later edits to the collection do
            // not touch the result.
            return collection.ToArray();

        }

        private void NameField_TextChanged(object sender, TextChangedEventArgs e)
        {
            PathChanged(sender, e);
        }
        public string[] GetComboBoxItems(object Combo)
        {
            // Only the item count and each item's ToString are read. This works whether items are
            // strings or other objects.
            int length = (Combo as ComboBox).Items.Count;
            var arr = new List<string>();

            for (int i = 0; i < length; i++)
            {
                arr.Add((Combo as ComboBox).Items[i].ToString());
            }
            return arr.ToArray();

        }


        public string GetExtension()
        {
            // Returns null when no extension is selected, as after the list is cleared and
            // refilled, or when there are none. Concatenation treats null as empty, so
            // GetTPagePath then returns a path with no extension.
            if (ExtensionCombo.SelectedItem == null)
            {
                return null;
            }
            return ExtensionCombo.SelectedItem.ToString();
        }

        public string GetTPagePath()
        {
            // A null Directory is treated as empty. The result is then just the file name and
            // extension, with no separator added.
            string directory = Directory ?? string.Empty;
            // A backslash is appended only when the folder does not already end in a slash of
            // either kind. For example, "D:\out" plus "page" and ".tif" gives "D:\out\page.tif".
            if (directory.Length > 0 && !directory.EndsWith("\\") && !directory.EndsWith("/"))
                directory += "\\";
            return directory + FileName + GetExtension();
        }

        private void Mail_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This passes a fixed mailto URI to the shell, which opens the default mail handler.
            Process.Start("mailto:tools-support@studio.example?subject=MySubject");
        }

        private void Help_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This hands a fixed web address to the shell so it opens in the default browser.
            Process.Start("https://wiki.studio.example/wiki/index.php/Texture_Page_Builder");
        }

        #endregion

    }
}
